/*
 * Tracks whether each workplace address answers, keeping one State per address in a
 * case-insensitive table that listeners re-read through Get after each Changed event. Watch
 * replaces the watched list, checks each address at once and starts the single 30-second timer
 * that rechecks the list. The first Watch also subscribes to network availability changes.
 */
using System.Net.NetworkInformation;
using System.Windows.Threading;

namespace VdiClient.Core;

/// <summary>
/// Connection checks. One shared timer for the whole app, so ten workplaces
/// cost ten requests every thirty seconds and not a request per open window.
/// </summary>
public static class Reachability
{
    public enum Kind
    {
        Unchecked,
        Checking,
        Online,
        Offline
    }

    public static event Action? Changed;

    /// <summary>
    /// An address never checked, or since forgotten, yields a fresh Unchecked state that is not
    /// stored.
    /// </summary>
    public static State Get(string address) =>
        States.TryGetValue(address, out var state) ? state : new(Kind.Unchecked);

    public static void Watch(IEnumerable<string> addresses)
    {
        Start();
        _watched = addresses.ToList();
        _watched.ForEach(Check);
        // Created once. Each tick reads _watched at that moment, so a later Watch changes what is
        // checked without a new timer.
        _timer ??= new(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            (_, _) => _watched.ForEach(Check), Dispatcher.CurrentDispatcher);
        _timer.Start();
    }

    public static void StopWatching() => _timer?.Stop();

    public static void Forget(string address) => States.Remove(address);

    public static async void Check(string address)
    {
        // If a check for this address is already running, in any letter case, the call returns at
        // once.
        if (!Running.Add(address))
        {
            return;
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            Running.Remove(address);
            Set(address, new(Kind.Offline));
            return;
        }

        // An address already online keeps that state during the recheck instead of showing
        // Checking.
        var wasOnline = Get(address).Kind == Kind.Online;
        if (!wasOnline)
        {
            Set(address, new(Kind.Checking));
        }

        int? ms = null;
        try
        {
            using var broker = new Broker(address);
            ms = await broker.LatencyAsync(wasOnline);
        }
        catch (Exception)
        {
        }

        // Cleared before Set so that a Changed handler can start a new check of the same address.
        Running.Remove(address);
        Set(address, ms is null ? new(Kind.Offline) : new(Kind.Online, ms.Value));
    }

    private static void Set(string address, State state)
    {
        States[address] = state;
        Changed?.Invoke();
    }

    private static void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        var dispatcher = Dispatcher.CurrentDispatcher;
        // The availability event is queued onto the dispatcher of the first Watch caller, so state
        // changes run on that thread.
        NetworkChange.NetworkAvailabilityChanged += (_, e) => dispatcher.BeginInvoke(() =>
        {
            if (e.IsAvailable)
            {
                _watched.ForEach(Check);
                return;
            }

            // Network loss marks every known address Offline and raises Changed once for all of
            // them.
            foreach (var address in States.Keys.ToList())
            {
                States[address] = new(Kind.Offline);
            }

            Changed?.Invoke();
        });
    }

    private static readonly Dictionary<string, State> States = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Running = new(StringComparer.OrdinalIgnoreCase);

    private static List<string> _watched = [];
    private static DispatcherTimer? _timer;
    private static bool _started;

    public sealed record State(Kind Kind, int Ms = 0)
    {
        public string Title => Kind switch
        {
            Kind.Checking => "Проверяем…",
            Kind.Online => "На связи",
            Kind.Offline => "Нет связи",
            _ => "Не проверен"
        };

        public string Latency => Kind is Kind.Online ? $"{Ms} мс" : "— мс";
    }
}

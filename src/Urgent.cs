using System.Windows.Threading;
using VdiClient.Core;

namespace VdiClient;

/// Срочные сообщения: пока открыто рабочее место — подтягиваем список и держим наготове первое
/// срочное; UrgentBubble показывает его на любом экране, где появится (Changed), а «Понятно»
/// уносится на сервер.
internal static class Urgent
{
    /// <summary>
    /// A DispatcherTimer runs Tick on the dispatcher of the thread that first touches this class,
    /// so polls and the events they raise run there too.
    /// </summary>
    static readonly DispatcherTimer Timer = new() { Interval = TimeSpan.FromSeconds(30) };
    static Broker? _broker;
    static List<ServerMessage> _messages = [];
    public static ServerMessage? Current { get; private set; }
    /// Остальные срочные, которые за ним встанут по порядку.
    public static int More { get; private set; }
    /// Свёрнутые пузыри — id живут за всю сессию приложения.
    public static HashSet<long> Collapsed { get; } = [];
    public static event Action? Changed;
    public static event Action<List<ServerMessage>>? Updated;

    /// <summary>
    /// Subscribed once in the static constructor, so repeated Start calls never stack handlers.
    /// </summary>
    static Urgent() => Timer.Tick += async (_, _) => await PollAsync();

    /// Сервер ответил 401 — опрос остановлен.
    public static event Action? Expired;

    public static void Start(Broker broker)
    {
        // Stop first so switching brokers clears the old list; the first poll after Start comes
        // only after one full interval.
        Stop();
        _broker = broker;
        Timer.Start();
    }

    public static void Stop()
    {
        Timer.Stop();
        _broker = null;
        Update([]);
    }

    static async Task PollAsync()
    {
        // Keep the broker that made the request, so a reply from before a Stop or Start can be
        // recognised and dropped.
        var broker = _broker;
        if (broker == null) return;
        try
        {
            var list = await broker.MessagesAsync();
            if (broker != _broker) return;             // пока шёл запрос, вышли или поменяли
            Update(list);
            Updated?.Invoke(list);
        }
        catch (BrokerException exc) when (exc.Status == 401)
        {
            // Only the timer stops: the broker and the shown list stay until Stop or Start.
            Timer.Stop();
            Expired?.Invoke();
        }
        catch (BrokerException) { }                            // тихо; покажем при следующем обходе
    }

    public static void Update(List<ServerMessage> list)
    {
        _messages = list;
        var unread = list.Where(m => m.Urgent).ToList();
        Current = unread.FirstOrDefault();
        // Three urgent messages give More = 2; none gives Current = null and More = 0.
        More = Math.Max(0, unread.Count - 1);
        Changed?.Invoke();
    }

    /// «Понятно»: сразу убираем из текущего и помечаем на сервере.
    public static void MarkRead()
    {
        var current = Current;
        if (current == null) return;
        Update(_messages.Select(x => x.Id == current.Id ? x with { Read = true } : x).ToList());
        // The server call is not awaited, so its result and failure are never seen here.
        _ = _broker?.MarkReadAsync(current.Id);
    }

    /// Свернуть/развернуть пузырь: сообщение прочитанным НЕ считается.
    public static void ToggleCollapsed()
    {
        var current = Current;
        if (current == null) return;
        // Remove returns false when the id is absent, so one call toggles it.
        if (!Collapsed.Remove(current.Id)) Collapsed.Add(current.Id);
        Changed?.Invoke();
    }
}

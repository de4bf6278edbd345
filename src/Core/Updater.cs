/*
 * Checks a site for a newer build on a four-hour timer, then downloads the installer, verifies it
 * and launches it. SiteConfirmed stores the site, starts the timer and runs a first check;
 * CheckAsync lets callers share one in-flight RunCheck. RunCheck fetches update.json and its
 * signature from the site's /downloads/ folder with size caps and passes them to
 * UpdateManifest.Parse. A signed result updates Offer and _offerBase, and a newer offer raises
 * Found. DownloadAsync needs that _offerBase, and its returned Installer carries the verified open
 * stream that Launch keeps.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Threading;

namespace VdiClient.Core;

/// <summary>
/// Проверяет площадку раз в несколько часов: есть ли на ней подписанный ключом
/// выпуска манифест с более новой сборкой. Скачивает установщик, сверяет размер
/// и сумму SHA-256 и запускает именно ту открытую копию, которую сверял.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Открытый ключ Ed25519, которым подписан манифест выпуска
    /// </summary>
    private const string ReleaseKey = "4sXWMc0yJztNYqxYMdQBLIsG3KR3L+hz568vIaRv2Bk=";

    /// <summary>
    /// Set by SiteConfirmed and read once at the start of each RunCheck.
    /// </summary>
    private static Uri? _site;
    /// <summary>
    /// Manifest root of the last signed offer, null when there is none. DownloadAsync resolves
    /// offer.File against it.
    /// </summary>
    private static Uri? _offerBase;
    /// <summary>
    /// Non-null means checks are already scheduled, so a later SiteConfirmed only replaces _site.
    /// </summary>
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Last check task, handed out again by CheckAsync while it is still running.
    /// </summary>
    private static Task<UpdateOffer?>? _running;
    /// <summary>
    /// Keeps the launched installer's stream referenced and undisposed, so the file stays open for
    /// reading only.
    /// </summary>
    private static FileStream? _launched;

    /// <summary>
    /// Сколько ждать данных, прежде чем считать загрузку остановившейся
    /// </summary>
    private static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

    public static event Action? Found;

    /// <summary>Номер этой сборки из версии в сборке</summary>
    public static int OwnBuild
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version;
            return v != null && v.Revision > 0 ? v.Revision : 0;
        }
    }

    public static string OwnVersion => typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>
    /// Downloads land here, and Cleanup empties the folder.
    /// </summary>
    private static string Folder => Path.Combine(Log.Folder, "update");

    /// <summary>
    /// Последнее решение площадки; пусто, если более новой сборки нет
    /// </summary>
    public static UpdateOffer? Offer { get; private set; }

    public static bool Postponed { get; private set; }

    /// <summary>
    /// Вызывается, когда площадка подтверждена; запускает проверку сразу и по таймеру
    /// </summary>
    public static void SiteConfirmed(Uri site)
    {
        // Builds without a revision never schedule checks.
        if (OwnBuild == 0)
        {
            return;
        }
        // The site is replaced even when the timer already runs, so later checks use the newest
        // one.
        _site = site;
        if (_timer != null)
        {
            return;
        }
        // The timer binds to the calling thread's dispatcher, so this must run on a thread that
        // has one. The tick discards the returned task.
        _timer = new DispatcherTimer(Every, DispatcherPriority.Background, (_, _) => CheckAsync(),
            Dispatcher.CurrentDispatcher);
        _timer.Start();
        // Runs once, before the first check, to remove installers and .part files left from
        // earlier runs.
        Cleanup();
        _ = CheckAsync();
    }

    public static void Postpone()
    {
        // Stays set until a later check finds an offer.
        Postponed = true;
    }

    /// <summary>
    /// Одна проверка в полете, вторая такая же попытка видит ту же задачу
    /// </summary>
    public static Task<UpdateOffer?> CheckAsync()
    {
        // A tick during a running check gets the same task. Once that task completes, the next
        // call starts a fresh RunCheck.
        return _running is { IsCompleted: false } ? _running : _running = RunCheck();
    }

    private static async Task<UpdateOffer?> RunCheck()
    {
        // The site is copied once, so the whole check uses one site even if SiteConfirmed changes
        // it.
        var site = _site;
        if (site == null || OwnBuild == 0)
        {
            return null;
        }
        try
        {
            // The relative reference starts with a slash, so the site's own path is replaced by
            // /downloads/.
            var root = ManifestBase(site);
            var http = Broker.ClientFor(root);
            var manifest = await GetAsync(http, new Uri(root, "update.json"), UpdateManifest.MaxManifestBytes);
            var sign = await GetAsync(http, new Uri(root, "update.json.sig"), UpdateManifest.MaxSignatureBytes);
            // The signature file is read as ASCII text. The verifier delegate passes the data
            // length to the native Ed25519 check.
            var offer = UpdateManifest.Parse(manifest, System.Text.Encoding.ASCII.GetString(sign),
                PublicKey, OwnBuild,
                (key, data, signature) => Native.VerifyEd25519(key, data, (nuint)data.Length, signature),
                out var signed, out var detail);
            // Only a result that Parse reports as signed replaces Offer. Any other reply leaves
            // the previous offer in place.
            if (signed)
            {
                Offer = offer;
                // Clearing the base together with the offer makes DownloadAsync refuse to start.
                _offerBase = offer == null ? null : root;
            }
            if (offer == null)
            {
                Log.Info("обновление: " + detail);
                return null;
            }
            Log.Info($"обновление: есть {offer.Version} (сборка {offer.Build}), у нас {OwnVersion} ({OwnBuild})");
            // Finding any newer offer clears an earlier postponement.
            Postponed = false;
            Found?.Invoke();
            return offer;
        }
        catch (Exception ex)
        {
            // Failures are logged and give null. They never reach the timer, and Offer is left
            // unchanged.
            Log.Info("обновление: проверка не удалась: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private static async Task<byte[]> GetAsync(HttpClient http, Uri url, int max)
    {
        // One 30-second limit covers the headers and the whole body.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        CheckResponse(response, url);
        // A declared length over the cap fails before any body is read. A missing length is caught
        // by the read loop instead.
        if (response.Content.Headers.ContentLength > max)
        {
            throw new UpdateException($"{url.AbsolutePath}: больше {max} байт");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int n;
        while ((n = await stream.ReadAsync(chunk, cts.Token)) > 0)
        {
            // With max 4096, 4000 bytes already buffered and a 200-byte chunk, this throws before
            // writing.
            if (buffer.Length + n > max)
            {
                throw new UpdateException($"{url.AbsolutePath}: больше {max} байт");
            }
            buffer.Write(chunk, 0, n);
        }
        return buffer.ToArray();
    }

    private static void CheckResponse(HttpResponseMessage response, Uri url)
    {
        // перенаправление ускользнуло бы без этого, HttpClient идет по нему сам
        // и оно могло привезти тех же файлов, но уже с чужого адреса
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new UpdateException($"{url.AbsolutePath}: перенаправление запрещено (HTTP {(int)response.StatusCode})");
        }
        // After redirects that HttpClient followed itself, RequestUri is the last address.
        // Comparing only scheme, host and port catches a move to another server.
        var final = response.RequestMessage?.RequestUri;
        if (final == null || Uri.Compare(final, url, UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new UpdateException(url.AbsolutePath + ": перенаправление на другой адрес");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new UpdateException($"{url.AbsolutePath}: HTTP {(int)response.StatusCode}");
        }
    }

    /// <summary>
    /// Скачивает во временный файл, после сверяет размер и сумму
    /// и возвращает открытую копию, которая сошлась, ее и запустят
    /// </summary>
    public static async Task<Installer> DownloadAsync(UpdateOffer offer, IProgress<long> progress, CancellationToken cancel)
    {
        // Requires a signed offer recorded earlier by RunCheck.
        var site = _offerBase ?? throw new UpdateException("нет площадки");
        var url = new Uri(site, offer.File);
        Directory.CreateDirectory(Folder);
        // The random suffix keeps names distinct across downloads, because CreateNew fails if the
        // .part file already exists.
        var path = Path.Combine(Folder, $"pribenex-{offer.Build}-{Guid.NewGuid():N}.exe");
        var part = path + ".part";
        try
        {
            using (var response = await Broker.ClientFor(site).GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                CheckResponse(response, url);
                if (response.Content.Headers.ContentLength is { } length && length != offer.Size)
                {
                    throw new UpdateException($"размер {length} вместо {offer.Size}", corrupt: true);
                }
                await using (var stream = await response.Content.ReadAsStreamAsync(cancel))
                await using (var file = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Cancelling through the caller's token ends the read with
                    // OperationCanceledException. Only the stall timeout becomes an
                    // UpdateException.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    var buffer = new byte[128 * 1024];
                    long done = 0;
                    while (true)
                    {
                        // The timer is re-armed before each read, so every read gets its own 60
                        // seconds.
                        stall.CancelAfter(Stall);
                        int n;
                        try
                        {
                            n = await stream.ReadAsync(buffer, stall.Token);
                        }
                        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                        {
                            throw new UpdateException("загрузка остановилась");
                        }
                        if (n == 0)
                        {
                            break;
                        }
                        done += n;
                        // The overshoot is rejected before the extra bytes are written.
                        if (done > offer.Size)
                        {
                            throw new UpdateException($"файл больше {offer.Size} байт", corrupt: true);
                        }
                        await file.WriteAsync(buffer.AsMemory(0, n), cancel);
                        progress.Report(done);
                    }
                    // A stream that ends short is not marked corrupt, unlike a wrong size or hash.
                    if (done != offer.Size)
                    {
                        throw new UpdateException($"получено {done} из {offer.Size} байт");
                    }
                }
            }
            // The rename happens only after the full size has arrived, so a .part file is never
            // taken as an installer.
            File.Move(part, path);

            // Открытый файл уже не отдадут на замену, поэтому сверка сумм идет по
            // тому же потоку, что уйдет в запуск, а не по пути на диске заново.
            var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!UpdateManifest.Matches(handle, offer))
            {
                handle.Dispose();
                throw new UpdateException("сумма SHA-256 не сошлась", corrupt: true);
            }

            Log.Info($"обновление: скачано и проверено {offer.Size} байт");
            // The Installer now owns the handle.
            return new Installer(path, handle);
        }
        catch (Exception ex)
        {
            // Both names are tried because the failure may come before or after the rename. The
            // exception is then rethrown unchanged.
            TryDelete(part);
            TryDelete(path);
            Log.Info(cancel.IsCancellationRequested ? "обновление: загрузка отменена"
                : "обновление: загрузка не удалась: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Запускает сверенный установщик с ключами /S /launch и держит его файл открытым
    /// </summary>
    public static void Launch(Installer installer)
    {
        var info = new ProcessStartInfo(installer.Path, "/S /launch")
        {
            UseShellExecute = false,
            WorkingDirectory = Folder,
        };
        // Only the Process object is disposed. The installer is not waited for.
        Process.Start(info)?.Dispose();
        // Calling Dispose on this Installer afterwards would close the handle and try to delete
        // the file.
        _launched = installer.Handle;
        Log.Info("обновление: установщик запущен");
    }

    /// <summary>
    /// Errors are swallowed. A file still held open, such as a launched installer, just fails to
    /// delete.
    /// </summary>
    private static void Cleanup()
    {
        try
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            foreach (var file in Directory.EnumerateFiles(Folder))
            {
                TryDelete(file);
            }
        }
        catch (Exception)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A missing file does not throw here. Other failures, such as a locked file, are
            // ignored.
            File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    private static Uri ManifestBase(Uri site) => new(site, "/downloads/");

    /// <summary>
    /// The key is decoded again on every check.
    /// </summary>
    private static byte[] PublicKey => Convert.FromBase64String(ReleaseKey);

    private static TimeSpan Every => TimeSpan.FromHours(4);

    /// <summary>
    /// Pairs the installer's path with its verified open stream. Dispose closes the stream and then
    /// deletes the file, for use when the installer is not launched.
    /// </summary>
    public sealed class Installer : IDisposable
    {
        public Installer(string path, FileStream handle)
        {
            Path = path;
            Handle = handle;
        }

        public string Path { get; }

        /// <summary>Открытый поток сверенного файла</summary>
        internal FileStream Handle { get; }

        public void Dispose()
        {
            Handle.Dispose();
            Updater.TryDelete(Path);
        }
    }
}

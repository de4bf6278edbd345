using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VdiClient.Core;

/// <summary>
/// Talks to the broker. All of its answers are plain HTTP/JSON.
/// </summary>
public sealed class Broker : IDisposable
{
    private readonly HttpClient _http;
    private string? _token;

    /// <summary>
    /// Where the broker lives — and therefore the gateway, which sits on the
    /// same host.
    /// </summary>
    public Uri BaseUrl { get; }

    /// <summary>
    /// Whether the broker allows the password it now uses to be stored.
    /// </summary>
    public bool SavePasswordAllowed { get; private set; }

    public bool ChangePasswordAllowed { get; private set; }

    public bool MustChangePassword { get; private set; }

    /// <param name="address">
    /// A bare host (the broker is on the standard port, 443) or a full URL for
    /// anything else.
    /// </param>
    public Broker(string address)
    {
        var normalized = address.Trim().Trim('/');
        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "https://" + normalized;
        }
        if (!Uri.TryCreate(normalized + "/", UriKind.Absolute, out var url) || string.IsNullOrEmpty(url.Host))
        {
            throw new BrokerException("Неверный адрес сервера: " + address);
        }
        BaseUrl = url;
        _http = SharedClient(url);
    }

    /// <summary>
    /// Keyed by the full base address, so every Broker for the same address shares one client.
    /// Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HttpClient> Clients = new();

    private static HttpClient SharedClient(Uri url) =>
        Clients.GetOrAdd(url.AbsoluteUri, _ =>
        {
            var client = new HttpClient(new SocketsHttpHandler
            {
                // An HttpClientHandler is disposable and its connections die with
                // it; the shared client must outlive every page the user switches.
                UseCookies = false,
                MaxConnectionsPerServer = 2,
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            })
            {
                BaseAddress = url,
                Timeout = TimeSpan.FromSeconds(20),
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Pribenex-Client", ClientHeader);
            return client;
        });

    /// <summary>Shared clients for update hosts, one per authority.</summary>
    private static readonly ConcurrentDictionary<string, HttpClient> UpdateClients = new();

    /// <summary>
    /// Keyed by scheme, host and port only; any path in the given URL is ignored, and requests
    /// resolve against the authority root.
    /// </summary>
    internal static HttpClient ClientFor(Uri url) =>
        UpdateClients.GetOrAdd(url.GetLeftPart(UriPartial.Authority), authority =>
        {
            var client = new HttpClient(new SocketsHttpHandler
            {
                UseCookies = false,
                // Redirects are left to the caller.
                AllowAutoRedirect = false,
                MaxConnectionsPerServer = 1,
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            })
            {
                BaseAddress = new Uri(authority + "/"),
                Timeout = TimeSpan.FromSeconds(20),
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Pribenex-Client", ClientHeader);
            return client;
        });

    /// <summary>
    /// What this build announces on every request: which client, which
    /// release, and which build of it.
    /// </summary>
    internal static string ClientHeader
    {
        get
        {
            var version = typeof(Broker).Assembly.GetName().Version;
            if (version is null)
                return "windows";
            return version.Revision > 0
                ? $"windows {version.ToString(3)} ({version.Revision})"
                : "windows " + version.ToString(3);
        }
    }

    /// <summary>The gateway's address: <c>wss://</c> beside <c>https://</c>,
    /// on the same port.</summary>
    public string GatewayUrl(string path)
    {
        var builder = new UriBuilder(BaseUrl)
        {
            Scheme = BaseUrl.Scheme == "http" ? "ws" : "wss",
            Path = path,
        };
        if (builder.Uri.IsDefaultPort)
            builder.Port = -1;
        return builder.Uri.ToString().TrimEnd('/');
    }

    /// <param name="Unreachable">Why the server could not be reached, to show the
    /// person looking at a screen that has nothing else to go on. Null when it
    /// answered at all.</param>
    /// <param name="Key">The server's verification key, or null if it has none /
    /// could not be verified.</param>
    public sealed record Hello(string? Unreachable, string? Key);

    public async Task<Hello> HelloAsync()
    {
        // The server has to prove it holds its key, and the challenge has to
        // be fresh — a signed answer from yesterday proves nothing about
        // today. A server that will not answer this way is not this server.
        var challenge = RandomNumberGenerator.GetBytes(32);
        // Base64url without padding: 32 bytes become 43 characters, with no '+', '/' or '=' to
        // escape in the query string.
        var nonce = Convert.ToBase64String(challenge).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string json;
        try
        {
            // This 15-second limit applies on top of the client's 20-second timeout, and matches
            // the wording Explain uses for cancellations.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await _http.GetAsync("api/v1/hello?challenge=" + nonce, cts.Token);
            // The server answered, so Unreachable stays null; a non-success status only means
            // there is no verified key.
            if (!response.IsSuccessStatusCode)
                return new Hello(null, null);
            json = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception ex)
        {
            // Logged in full, shown in short.
            Log.Info($"сервер {BaseUrl.Host}: {ex.GetType().Name}: {ex.Message} {ex.InnerException?.Message}");
            return new Hello(Explain(ex), null);
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing property throws KeyNotFoundException, and bad base64 throws
            // FormatException; both end in the catch below as an unverified server.
            if (root.GetProperty("service").GetString() != "vdi-broker")
                return new Hello(null, null);
            var key = root.GetProperty("key").GetString()!;
            var rawKey = Convert.FromBase64String(key);
            var rawSignature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
            // What is signed is the prefix followed by the raw 32 challenge bytes, not the encoded
            // nonce that was sent.
            var signed = Encoding.ASCII.GetBytes("vdi-broker-hello:").Concat(challenge).ToArray();
            // Lengths are checked before the native call: Ed25519 keys are 32 bytes and signatures
            // 64.
            if (rawKey.Length != 32 || rawSignature.Length != 64 ||
                !Native.VerifyEd25519(rawKey, signed, (nuint)signed.Length, rawSignature))
                return new Hello(null, null);
            return new Hello(null, key);
        }
        catch (Exception)
        {
            return new Hello(null, null);
        }
    }

    /// <summary>
    /// In human words: a timeout, a rejected certificate (often a wrong clock
    /// on this computer), an unknown host or a refused connection.
    /// </summary>
    internal static string Explain(Exception ex)
    {
        // An HttpClient timeout surfaces as TaskCanceledException, which derives from
        // OperationCanceledException.
        if (ex is TaskCanceledException or OperationCanceledException)
            return "Сервер не ответил за 15 секунд. Проверьте интернет или VPN.";
        // Certificate and socket errors usually arrive wrapped in an HttpRequestException, so the
        // whole inner chain is searched.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is AuthenticationException)
                return "Сертификат сервера не принят. Часто причина — неверные дата и время на этом компьютере: " +
                       $"сейчас здесь {DateTime.Now:dd.MM.yyyy HH:mm}. Если время верное — сообщите администратору.";
            if (inner is System.Net.Sockets.SocketException se)
            {
                return se.SocketErrorCode switch
                {
                    System.Net.Sockets.SocketError.HostNotFound or
                    System.Net.Sockets.SocketError.NoData => "Адрес сервера не найден. Проверьте адрес и интернет.",
                    System.Net.Sockets.SocketError.ConnectionRefused => "Сервер отказал в подключении.",
                    _ => "Нет связи с сервером. Проверьте интернет или VPN.",
                };
            }
        }
        return "Нет связи с сервером. Проверьте интернет или VPN.";
    }

    /// <summary>
    /// Signs in. Returns the broker's reply: the session on a remembered
    /// device, or the pending login and its second factor. The token itself
    /// never reaches the caller — it belongs to this session, not to the
    /// window that asked.
    /// </summary>
    public async Task<LoginChallenge> LoginAsync(string login, string password, string? deviceToken)
    {
        // Always offered: the client says it knows the "totp" second factor.
        object body = deviceToken is { Length: > 0 }
            ? new { login, password, factors = new[] { "totp" }, device_token = deviceToken }
            : new { login, password, factors = new[] { "totp" } };
        // device_token is sent only when it is non-empty.
        var (status, text) = await SendAsync(HttpMethod.Post, "api/v1/auth", body);
        if (status != HttpStatusCode.OK)
            throw Failure(status, text);

        // A null result means the session is already open and no second factor is needed.
        return Parsed(() =>
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Only a string second_factor counts; anything else is read as an opened session, and
            // a missing session_token then fails inside Parsed.
            if (root.TryGetProperty("second_factor", out var kind) && kind.ValueKind == JsonValueKind.String)
                return Challenge(root, kind.GetString()!);

            Opened(root);
            return null;
        });
    }

    /// <summary>
    /// A reply that does not fit what this build knows must not reach the sign-in
    /// screen as an exception with no message.
    /// </summary>
    private static T Parsed<T>(Func<T> parse)
    {
        try
        {
            return parse();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Log.Info("ответ брокера не разобран: " + ex.GetType().Name);
            throw new BrokerException("Сервер ответил непонятно. Попробуйте ещё раз или обратитесь к администратору.");
        }
    }

    /// <summary>The second half of a login the server asked for a code to.</summary>
    public async Task<string?> CodeAsync(string pending, string code, bool remember)
    {
        var (status, text) = await SendAsync(HttpMethod.Post, "api/v1/auth/code",
            new { pending, code, remember });
        if (status != HttpStatusCode.OK)
            throw Failure(status, text);
        return Parsed(() =>
        {
            using var document = JsonDocument.Parse(text);
            Opened(document.RootElement);
            // Null when the server sent no device token to remember.
            return document.RootElement.TryGetProperty("device_token", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        });
    }

    private static LoginChallenge Challenge(JsonElement root, string kind)
    {
        string? Str(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

        // Only "totp" and "enroll" are known, and both need a non-empty pending id.
        if (kind is not ("totp" or "enroll") || string.IsNullOrEmpty(Str("pending")))
            throw new BrokerException("Сервер просит подтверждение входа, которое эта версия Pribenex не знает. Обновите приложение.");
        // A missing, non-numeric or out-of-Int32 value gives 0. Others are clamped: 400 becomes
        // 365 and -3 becomes 0.
        var days = root.TryGetProperty("remember_days", out var rd) && rd.ValueKind == JsonValueKind.Number
            && rd.TryGetInt32(out var n) ? Math.Clamp(n, 0, 365) : 0;
        var rejected = root.TryGetProperty("device_token_rejected", out var rt) && rt.ValueKind == JsonValueKind.True;
        if (kind == "totp")
            return new LoginChallenge(false, Str("pending")!, days, rejected, null, null);
        var secret = Str("secret");
        if (string.IsNullOrEmpty(secret))
            throw new BrokerException("Сервер не прислал ключ для привязки аутентификатора.");
        List<string>? qr = null;
        if (root.TryGetProperty("qr_rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            qr = rows.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "").ToList();
        return new LoginChallenge(true, Str("pending")!, days, rejected, secret!, qr);
    }

    private void Opened(JsonElement root)
    {
        // GetProperty throws if session_token is missing. A JSON null leaves the token null, so
        // later requests carry no Authorization header.
        _token = root.GetProperty("session_token").GetString();
        var hasPolicy = root.TryGetProperty("policy", out var policy);
        // Only a literal true sets a flag. A missing policy, or a missing flag, means false, and
        // every sign-in resets all three.
        bool Flag(string name) => hasPolicy && policy.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;
        SavePasswordAllowed = Flag("save_password");
        ChangePasswordAllowed = Flag("change_password");
        MustChangePassword = Flag("must_change_password");
    }

    public async Task ChangePasswordAsync(string current, string @new)
    {
        var (status, text) = await SendAsync(HttpMethod.Post, "api/v1/password",
            new { current, @new });
        // Success is 204 only; even a 200 is treated as a failure.
        if (status != HttpStatusCode.NoContent)
            throw Failure(status, text);
        MustChangePassword = false;
    }

    public async Task LogoutAsync()
    {
        // There is no session to end if sign-in never completed.
        if (_token is null)
            return;
        try
        {
            await SendAsync(HttpMethod.Post, "api/v1/logout");
        }
        catch
        {
            // Nothing useful to tell the user: the window is closing either
            // way, and the session dies on its own.
        }
        // The token is dropped even when the request failed.
        _token = null;
    }

    public async Task<(List<Resource> Resources, List<ServerMessage> Messages)> ResourcesAsync()
    {
        var (status, text) = await SendAsync(HttpMethod.Get, "api/v1/resources");
        if (status != HttpStatusCode.OK)
            throw Failure(status, text);
        using var document = JsonDocument.Parse(text);
        var resources = document.RootElement.GetProperty("resources")
                            .Deserialize<List<Resource>>() ?? new();
        SupportBadge.From(document.RootElement);
        var messages = new List<ServerMessage>();
        if (document.RootElement.TryGetProperty("messages", out var ms) &&
            ms.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in ms.EnumerateArray())
            {
                // A message that does not deserialize is skipped; the rest are kept.
                try { if (m.Deserialize<ServerMessage>() is { } x) messages.Add(x); }
                catch (JsonException) { }
            }
        }
        return (resources, messages);
    }

    /// <summary>Messages from the server, without waiting for the next
    /// catalogue poll.</summary>
    public async Task<List<ServerMessage>> MessagesAsync()
    {
        var (status, text) = await SendAsync(HttpMethod.Get, "api/v1/messages");
        if (status != HttpStatusCode.OK)
            throw Failure(status, text);
        using var document = JsonDocument.Parse(text);
        SupportBadge.From(document.RootElement);
        var messages = new List<ServerMessage>();
        if (document.RootElement.TryGetProperty("messages", out var ms) &&
            ms.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in ms.EnumerateArray())
            {
                try { if (m.Deserialize<ServerMessage>() is { } x) messages.Add(x); }
                catch (JsonException) { }
            }
        }
        return messages;
    }

    /// <summary>Stops a message from being announced on this device again.</summary>
    public async Task MarkReadAsync(long id)
    {
        try
        {
            // Transport failures arrive here as BrokerException from SendAsync, and a non-success
            // status is not checked at all.
            await SendAsync(HttpMethod.Post, $"api/v1/messages/{id}/read");
        }
        catch (BrokerException)
        {
            // Nothing to do about it, and not worth telling anyone.
        }
    }

    /// <summary>
    /// How long a hello round trip to the server takes, in milliseconds. Unless
    /// the connection is already warm, a first hello opens it so the
    /// measurement does not include the connection setup.
    /// </summary>
    public async Task<int?> LatencyAsync(bool warm)
    {
        // A server that fails verification gives no latency rather than a misleading one.
        if (!warm && (await HelloAsync()).Key is null)
            return null;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        if ((await HelloAsync()).Key is null)
            return null;
        // Reports at least 1 ms, so a very fast answer never reads as 0.
        return (int)Math.Max(1, watch.ElapsedMilliseconds);
    }

    /// <summary>Asks the server to perform an action on a resource and returns its message.</summary>
    public async Task<string> ActionAsync(string action, string id)
    {
        var (status, text) = await SendAsync(HttpMethod.Post, "api/v1/resources/" + Uri.EscapeDataString(id) + "/action",
            new { action });
        if (status != HttpStatusCode.OK)
            throw Failure(status, text);
        using var document = JsonDocument.Parse(text);
        return document.RootElement.TryGetProperty("message", out var m)
            ? (m.GetString() ?? "Готово.")
            : "Готово.";
    }

    /// <summary>
    /// Opens a session. If the machine is not running, the broker starts it and
    /// this call keeps coming back with a status until it can answer — the window
    /// shows that instead of looking frozen.
    /// </summary>
    public async Task<ConnectGrant> ConnectAsync(string id, Action<string> progress)
    {
        // At 3 seconds between attempts, this allows roughly 80 polls. The deadline is checked
        // only after a 202, so a grant that arrives late is still accepted.
        var deadline = DateTime.UtcNow.AddMinutes(4);
        while (true)
        {
            var (status, text) = await SendAsync(HttpMethod.Post, "api/v1/connect",
                new { resource = id, secure = true });
            if (status == HttpStatusCode.OK)
            {
                var grant = JsonSerializer.Deserialize<ConnectGrant>(text)!;
                // Only the gateway logon is supported; anything else needs a
                // server update, not a retry.
                if (grant.Logon.Mode != "gateway")
                    throw new BrokerException("Сервер предлагает устаревший способ входа в Windows (паролем приложения). Обратитесь к администратору: сервер нужно обновить.");
                return grant;
            }
            // 202 means the machine is still starting; any other status ends the wait.
            if (status != HttpStatusCode.Accepted)
                throw Failure(status, text);

            var message = "Готовлю рабочее место";
            try
            {
                // A body that does not parse keeps the default progress text.
                using var document = JsonDocument.Parse(text);
                if (document.RootElement.TryGetProperty("message", out var m))
                    message = m.GetString() ?? message;
            }
            catch (JsonException) { }

            progress(message);
            if (DateTime.UtcNow > deadline)
                throw new BrokerException("Виртуальная машина не загрузилась за 4 минуты. Попробуйте ещё раз или обратитесь к администратору.");
            await Task.Delay(TimeSpan.FromSeconds(3));
        }
    }

    internal async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string path, object? body = null)
    {
        // The path is relative to the shared client's BaseAddress.
        using var request = new HttpRequestMessage(method, path);
        if (_token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null)
            request.Content = JsonContent.Create(body);

        try
        {
            using var response = await _http.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Info($"запрос {path}: {ex.GetType().Name}: {ex.Message} {ex.InnerException?.Message}");
            throw new BrokerException("Сервер " + BaseUrl.Host + " недоступен. " + Explain(ex));
        }
    }

    internal static BrokerException Failure(HttpStatusCode status, string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var e) &&
                e.GetString() is { Length: > 0 } text)
            {
                // Only the first letter is raised: "wrong password" becomes "Wrong password". A
                // one-letter text is safe, since text[1..] is then empty.
                return new BrokerException(
                    char.ToUpper(text[0]) + text[1..],
                    (int)status,
                    document.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null);
            }
        }
        catch (JsonException)
        {
        }
        // A body without a usable "error" gives, for example, "Ответ сервера: HTTP 502.".
        return new BrokerException($"Ответ сервера: HTTP {(int)status}.", (int)status);
    }

    /// <summary>The HTTP clients are shared between brokers and stay open.</summary>
    public void Dispose()
    {
    }
}

// Stand-in for the Pribenex broker server (a server that commands other machines, not to be
// had here). It answers the client's api/v1 calls in the shapes that src/Core/Broker.cs and
// SupportClient.cs read: users, workplaces, messages and tickets come from broker.json (or the
// file given with --data); sessions, pending sign-ins, device tokens and tickets live in memory.
// Start: dotnet run --project stubs/broker -- --urls http://127.0.0.1:8090
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using OtpNet;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using QRCoder;

namespace BrokerStub;

public static class Server
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var path = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "broker.json");
        var state = new State(JsonNode.Parse(File.ReadAllText(path))!.AsObject());
        var api = app.MapGroup("/api/v1");

        api.MapGet("/hello", (string challenge) => state.Hello(challenge));
        api.MapPost("/auth", (HttpRequest request, JsonObject body) => state.Auth(request, body));
        api.MapPost("/auth/code", (JsonObject body) => state.Code(body));
        api.MapPost("/password", (HttpRequest request, JsonObject body) => state.User(request, user =>
        {
            if ((string?)body["current"] != (string?)user["password"])
                return Error(400, "Текущий пароль неверен");
            user["password"] = (string?)body["new"];
            user["policy"]!["must_change_password"] = false;
            state.SignOutOthers((string)user["login"]!, Token(request)!);
            return Results.NoContent();
        }));
        api.MapPost("/logout", (HttpRequest request) => state.User(request, user =>
        {
            state.Sessions.TryRemove(Token(request)!, out _);
            return Results.NoContent();
        }));
        api.MapGet("/resources", (HttpRequest request) => state.User(request, user =>
            (bool?)user["policy"]!["must_change_password"] == true
                ? Error(403, "Смените пароль, чтобы продолжить", "password_change_required")
                : Results.Json(new JsonObject
                {
                    ["resources"] = new JsonArray([.. state.Workplaces(user).Select(w => new JsonObject
                    {
                        ["id"] = (string?)w["id"], ["name"] = (string?)w["name"],
                        ["can_power"] = (bool?)w["can_power"], ["kind"] = (string?)w["kind"],
                    })]),
                    ["messages"] = state.Messages(user), ["support_unread"] = state.Unread(user),
                })));
        api.MapGet("/messages", (HttpRequest request) => state.User(request, user =>
            Results.Json(new JsonObject { ["messages"] = state.Messages(user), ["support_unread"] = state.Unread(user) })));
        api.MapPost("/messages/{id:long}/read", (HttpRequest request, long id) => state.User(request, user =>
        {
            lock (state) state.Read.Add(((string)user["login"]!, id));
            return Results.NoContent();
        }));
        api.MapPost("/resources/{id}/action", (HttpRequest request, string id, JsonObject body) => state.User(request, user =>
        {
            if (state.Workplaces(user).FirstOrDefault(w => (string?)w["id"] == id) is not { } workplace)
                return Error(404, "Рабочее место не найдено");
            return (string?)body["action"] switch
            {
                "logoff" => Results.Json(new { message = "Выход из Windows выполнен." }),
                "restart" or "reset" when (bool?)workplace["can_power"] != true => Error(403, "Перезагружать это рабочее место нельзя"),
                "restart" => Results.Json(new { message = "Рабочее место перезагружается." }),
                "reset" => Results.Json(new { message = "Рабочее место сброшено и запускается заново." }),
                _ => Error(400, "Неизвестное действие"),
            };
        }));
        api.MapPost("/connect", (HttpRequest request, JsonObject body) => state.User(request, user =>
        {
            if (state.Workplaces(user).FirstOrDefault(w => (string?)w["id"] == (string?)body["resource"]) is not { } workplace)
                return Error(404, "Рабочее место не найдено");
            lock (state)
            {
                if ((bool?)workplace["running"] != true)
                {
                    workplace["running"] = true;
                    return Results.Json(new { message = "Запускаю рабочее место" }, statusCode: 202);
                }
            }
            return Results.Json(new
            {
                ticket = State.NewToken(), gateway_path = "/gateway",
                logon = new { mode = "gateway", domain = "PRIBENEX", user = (string?)user["login"], password = "" },
            });
        }));
        api.MapGet("/support", (HttpRequest request) => state.User(request, user =>
        {
            lock (state) return Results.Json(new JsonObject { ["tickets"] = new JsonArray([.. state.Tickets(user).Select(t => t.DeepClone())]) });
        }));
        api.MapPost("/support", (HttpRequest request, JsonObject body) => state.User(request, user =>
        {
            var text = ((string?)body["body"] ?? "").Trim();
            if (text.Length == 0) return Error(400, "Опишите проблему");
            lock (state)
            {
                var id = state.TicketList.Select(t => (long)t!["id"]!).DefaultIfEmpty().Max() + 1;
                var subject = text.Split('\n')[0].Trim();
                state.TicketList.Add(new JsonObject
                {
                    ["id"] = id, ["login"] = (string?)user["login"], ["workplace"] = (string?)body["workplace"],
                    ["info"] = (string?)body["info"], ["subject"] = subject.Length > 80 ? subject[..80] : subject,
                    ["status"] = "open", ["unread"] = false, ["updated"] = State.Now,
                    ["messages"] = new JsonArray(new JsonObject { ["from"] = "user", ["body"] = text, ["at"] = State.Now }),
                });
                return Results.Json(new { id });
            }
        }));
        api.MapPost("/support/{id:long}/{verb}", (HttpRequest request, long id, string verb, JsonObject body) => state.User(request, user =>
        {
            lock (state)
            {
                if (state.Tickets(user).FirstOrDefault(t => (long?)t["id"] == id) is not { } ticket)
                    return Error(404, "Заявка не найдена");
                switch (verb)
                {
                    case "reply" when (string?)ticket["status"] == "closed":
                        return Error(409, "Заявка закрыта");
                    case "reply":
                        ticket["messages"]!.AsArray().Add(new JsonObject { ["from"] = "user", ["body"] = (string?)body["body"], ["at"] = State.Now });
                        ticket["status"] = "open";
                        ticket["updated"] = State.Now;
                        break;
                    case "close":
                        ticket["status"] = "closed";
                        ticket["updated"] = State.Now;
                        break;
                    case "read":
                        ticket["unread"] = false;
                        break;
                    default:
                        return Error(404, "Нет такого действия");
                }
                return Results.NoContent();
            }
        }));
        return app;
    }

    internal static IResult Error(int status, string error, string? code = null)
        => Results.Json(code is null ? new { error } : (object)new { error, code }, statusCode: status);

    internal static string? Token(HttpRequest request)
        => request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : null;
}

/// <summary>What the broker knows: broker.json, plus what happens while it runs.</summary>
sealed class State(JsonObject data)
{
    readonly Ed25519PrivateKeyParameters _key = new(Convert.FromBase64String((string)data["seed"]!));
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Sessions = new();
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _deviceTokens = new();
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Login, string? Secret, DateTime Expires)> _pending = new();
    public readonly HashSet<(string Login, long Id)> Read = [];

    public JsonArray TicketList => data["tickets"]!.AsArray();
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    public IResult Hello(string challenge)
    {
        var raw = Convert.FromBase64String(challenge.Replace('-', '+').Replace('_', '/').PadRight((challenge.Length + 3) / 4 * 4, '='));
        byte[] message = [.. Encoding.ASCII.GetBytes("vdi-broker-hello:"), .. raw];
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(message, 0, message.Length);
        return Results.Json(new
        {
            service = "vdi-broker",
            key = Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded()),
            signature = Convert.ToBase64String(signer.GenerateSignature()),
        });
    }

    public IResult Auth(HttpRequest request, JsonObject body)
    {
        var header = request.Headers["X-Pribenex-Client"].ToString();
        var build = Regex.Match(header, @"\((\d+)\)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;
        if (build < (int)data["min_build"]!)
            return Server.Error(426, "Эта версия Pribenex устарела — обновите приложение", "update_required");
        if (data["users"]!.AsArray().FirstOrDefault(u => (string?)u!["login"] == (string?)body["login"]) is not JsonObject user
            || (string?)user["password"] != (string?)body["password"])
            return Server.Error(401, "Неверный логин или пароль");
        var login = (string)user["login"]!;
        if ((bool?)user["second_factor"] != true)
            return Opened(user, null);
        var presented = (string?)body["device_token"];
        if (presented is not null && _deviceTokens.TryGetValue(presented, out var owner) && owner == login)
            return Opened(user, null);

        var pending = NewToken();
        var enroll = user["totp_secret"] is null;
        var secret = enroll ? Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)) : null;
        _pending[pending] = (login, secret, DateTime.UtcNow.AddMinutes(5));
        var reply = new JsonObject
        {
            ["second_factor"] = enroll ? "enroll" : "totp", ["pending"] = pending,
            ["remember_days"] = (int?)data["remember_days"] ?? 0, ["device_token_rejected"] = presented is not null,
        };
        if (enroll)
        {
            reply["secret"] = secret;
            reply["qr_rows"] = new JsonArray([.. QrRows($"otpauth://totp/Pribenex:{login}?secret={secret}&issuer=Pribenex")]);
        }
        return Results.Json(reply);
    }

    public IResult Code(JsonObject body)
    {
        var pending = (string?)body["pending"] ?? "";
        if (!_pending.TryGetValue(pending, out var sign) || sign.Expires < DateTime.UtcNow)
            return Server.Error(410, "Время на ввод кода истекло — войдите снова");
        var user = data["users"]!.AsArray().First(u => (string?)u!["login"] == sign.Login)!.AsObject();
        var secret = sign.Secret ?? (string)user["totp_secret"]!;
        if (!new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp((string?)body["code"] ?? "", out _, new VerificationWindow(1, 1)))
            return Server.Error(401, "Неверный код — введите новый из приложения", "invalid_code");
        _pending.TryRemove(pending, out _);
        if (sign.Secret is not null) user["totp_secret"] = sign.Secret;
        string? deviceToken = null;
        if ((bool?)body["remember"] == true)
            _deviceTokens[deviceToken = NewToken()] = sign.Login;
        return Opened(user, deviceToken);
    }

    IResult Opened(JsonObject user, string? deviceToken)
    {
        var token = NewToken();
        Sessions[token] = (string)user["login"]!;
        var reply = new JsonObject { ["session_token"] = token, ["policy"] = user["policy"]!.DeepClone() };
        if (deviceToken is not null) reply["device_token"] = deviceToken;
        return Results.Json(reply);
    }

    /// <summary>After a password change: the login's other sessions end, and its device tokens go.</summary>
    public void SignOutOthers(string login, string keep)
    {
        foreach (var (token, owner) in Sessions)
            if (owner == login && token != keep) Sessions.TryRemove(token, out _);
        foreach (var (token, owner) in _deviceTokens)
            if (owner == login) _deviceTokens.TryRemove(token, out _);
    }

    /// <summary>A call that needs a live session.</summary>
    public IResult User(HttpRequest request, Func<JsonObject, IResult> handle)
    {
        if (Server.Token(request) is not { } token || !Sessions.TryGetValue(token, out var login))
            return Server.Error(401, "Вход истёк — войдите снова");
        return handle(data["users"]!.AsArray().First(u => (string?)u!["login"] == login)!.AsObject());
    }

    public IEnumerable<JsonObject> Workplaces(JsonObject user)
    {
        var ids = user["workplaces"]!.AsArray().Select(i => (string?)i).ToList();
        return data["workplaces"]!.AsArray().Select(w => w!.AsObject()).Where(w => ids.Contains((string?)w["id"]));
    }

    public JsonArray Messages(JsonObject user)
    {
        lock (this)
            return new JsonArray([.. data["messages"]!.AsArray().Select(m =>
            {
                var copy = m!.DeepClone().AsObject();
                copy["read"] = Read.Contains(((string)user["login"]!, (long)m["id"]!));
                return copy;
            })]);
    }

    public IEnumerable<JsonObject> Tickets(JsonObject user)
        => TicketList.Select(t => t!.AsObject()).Where(t => (string?)t["login"] == (string?)user["login"]);

    public int Unread(JsonObject user)
    {
        lock (this) return Tickets(user).Count(t => (bool?)t["unread"] == true);
    }

    /// <summary>The QR code's modules as rows of '0' and '1', without the quiet zone.</summary>
    static IEnumerable<string> QrRows(string text)
    {
        var matrix = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
        const int quiet = 4;
        return matrix.Skip(quiet).Take(matrix.Count - 2 * quiet)
            .Select(row => string.Concat(Enumerable.Range(quiet, matrix.Count - 2 * quiet).Select(i => row[i] ? '1' : '0')));
    }
}

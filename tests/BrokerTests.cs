/*
 * Runs the client's Broker against a stub broker. BrokerFixture starts that broker once, and xUnit
 * shares it across every test in BrokerTests, so sign-ins, read marks, running workplaces,
 * enrolled secrets and changed passwords left by one test stay visible to the next. Tests that
 * change the broker's data or its ticket counts start their own StubBroker and dispose it at the
 * end. Most tests sign in through LoginAsync, where a null result means the session opened with no
 * second-factor challenge. They then check the values the client exposes, or the status and code
 * of the BrokerException it throws.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using OtpNet;
using VdiClient.Core;

namespace VdiClient.Tests;

/// <summary>
/// xUnit awaits InitializeAsync before the class's first test and DisposeAsync after its last, so
/// Stub is never read while it still holds null.
/// </summary>
public sealed class BrokerFixture : IAsyncLifetime
{
    public StubBroker Stub { get; private set; } = null!;
    public async Task InitializeAsync() => Stub = await StubBroker.StartAsync();
    public async Task DisposeAsync() => await Stub.DisposeAsync();
}

/// Всё, что главное окно и диалоги делают через брокера, — против брокера-заглушки.
public class BrokerTests(BrokerFixture fixture) : IClassFixture<BrokerFixture>
{
    /// <summary>
    /// Each call gives a client with no session, so one test can act as several users against the
    /// same stub.
    /// </summary>
    Broker NewBroker() => new(fixture.Stub.Address);

    /// <summary>
    /// Computes the code for the current time step from a Base32 secret, as an authenticator app
    /// would.
    /// </summary>
    static string Code(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    /// <summary>
    /// Only for users without a second factor: for any other user LoginAsync returns a challenge,
    /// and the Assert.Null fails.
    /// </summary>
    async Task<Broker> SignedInAsync(string login, string password)
    {
        var broker = NewBroker();
        Assert.Null(await broker.LoginAsync(login, password, null));
        return broker;
    }

    [Fact]
    public async Task HelloProvesTheServerHoldsItsKey()
    {
        var hello = await NewBroker().HelloAsync();
        Assert.Null(hello.Unreachable);
        // An Ed25519 public key is 32 bytes long.
        Assert.Equal(32, Convert.FromBase64String(hello.Key!).Length);

        // Отвечает по HTTP, но подписать вызов не может — не брокер.
        var app = WebApplication.CreateBuilder().Build();
        // Port 0 lets the OS choose a free port, and after StartAsync app.Urls gives the address
        // that was actually bound.
        app.Urls.Add("http://127.0.0.1:0");
        // The reply has the right shape and a 64-byte signature, but this server never signed the
        // challenge, so HelloAsync must report neither a key nor an unreachable reason.
        app.MapGet("/api/v1/hello", () => Results.Json(new { service = "vdi-broker", key = hello.Key, signature = Convert.ToBase64String(new byte[64]) }));
        await app.StartAsync();
        await using (app)
            Assert.Equal(new Broker.Hello(null, null), await new Broker(app.Urls.First()).HelloAsync());

        // Binding to port 0 finds a free port, and stopping the listener leaves nothing there, so
        // the connection is refused and HelloAsync returns that as its Unreachable text.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.Equal("Сервер отказал в подключении.", (await new Broker($"http://127.0.0.1:{port}").HelloAsync()).Unreachable);
    }

    [Fact]
    public async Task PasswordSignInOpensTheSessionWithItsPolicy()
    {
        var wrong = await Assert.ThrowsAsync<BrokerException>(() => NewBroker().LoginAsync("anna", "nope", null));
        Assert.Equal(401, wrong.Status);
        var broker = await SignedInAsync("anna", "anna-pass");
        Assert.True(broker.SavePasswordAllowed);
        Assert.True(broker.ChangePasswordAllowed);
        Assert.False(broker.MustChangePassword);
    }

    [Fact]
    public async Task CodeSignInAndTheRememberedDevice()
    {
        var broker = NewBroker();
        // boris has a second factor and an already stored secret, so the challenge asks for a code
        // rather than enrollment; RememberDays comes from the data's remember_days.
        var challenge = await broker.LoginAsync("boris", "boris-pass", null);
        Assert.NotNull(challenge);
        Assert.False(challenge.Enroll);
        Assert.Equal(30, challenge.RememberDays);
        // A wrong code leaves the pending sign-in open, which is why the next call can still use
        // challenge.Pending.
        var wrong = await Assert.ThrowsAsync<BrokerException>(() => broker.CodeAsync(challenge.Pending, "000000", true));
        Assert.Equal((401, "invalid_code"), (wrong.Status, wrong.Code));
        // Passing remember=true makes the reply carry a device token, and CodeAsync returns it.
        var token = await broker.CodeAsync(challenge.Pending, Code("JBSWY3DPEHPK3PXP"), true);
        Assert.NotNull(token);
        Assert.NotEmpty((await broker.ResourcesAsync()).Resources);

        // Запомненное устройство входит без кода, чужой токен отвергнут.
        Assert.Null(await NewBroker().LoginAsync("boris", "boris-pass", token));
        // An unknown token does not block sign-in; the server falls back to a code challenge and
        // flags that the token was rejected.
        Assert.True((await NewBroker().LoginAsync("boris", "boris-pass", "stale"))!.DeviceTokenRejected);
        // The successful code consumed the pending entry, so presenting it again gives 410 instead
        // of 401.
        var gone = await Assert.ThrowsAsync<BrokerException>(() => NewBroker().CodeAsync(challenge.Pending, Code("JBSWY3DPEHPK3PXP"), false));
        Assert.Equal(410, gone.Status);
    }

    [Fact]
    public async Task EnrollmentGivesASecretAndAQrCode()
    {
        var broker = NewBroker();
        // vera has no stored secret, so she is asked to enroll and is given a fresh secret.
        var challenge = (await broker.LoginAsync("vera", "vera-pass", null))!;
        Assert.True(challenge.Enroll);
        // QR codes range from 21 modules a side (version 1) to 177 (version 40), and each row must
        // be as long as there are rows.
        Assert.InRange(challenge.QrRows!.Count, 21, 177);
        Assert.All(challenge.QrRows, row => Assert.Matches($"^[01]{{{challenge.QrRows.Count}}}$", row));
        // With remember=false no device token comes back, hence null. The secret is now stored in
        // the shared stub for the rest of the class.
        Assert.Null(await broker.CodeAsync(challenge.Pending, Code(challenge.Secret!), false));
        // Привязанный ключ — теперь ключ пользователя.
        Assert.False((await NewBroker().LoginAsync("vera", "vera-pass", null))!.Enroll);
    }

    [Fact]
    public async Task AnOldBuildMustUpdate()
    {
        // A min_build of 999 is above the build the client reports, so the broker refuses the
        // client before it checks the password.
        await using var strict = await StubBroker.StartAsync(data => data["min_build"] = 999);
        var old = await Assert.ThrowsAsync<BrokerException>(() => new Broker(strict.Address).LoginAsync("anna", "anna-pass", null));
        Assert.Equal((426, "update_required"), (old.Status, old.Code));
    }

    [Fact]
    public async Task WorkplacesMessagesAndTheirReadMark()
    {
        var broker = await SignedInAsync("anna", "anna-pass");
        var (resources, messages) = await broker.ResourcesAsync();
        Assert.Equal(["ws-anna", "pool:office"], resources.Select(r => r.Id));
        Assert.True(resources[0].CanPower);
        Assert.True(resources[1].IsPool);
        // SupportBadge.Unread is a static value, so it holds whatever the last reply set.
        // SupportTickets uses its own stub so that its read mark cannot change this count.
        Assert.Equal(1, SupportBadge.Unread);
        Assert.True(Assert.Single(messages, m => m.Urgent).Id == 2);
        // The read mark stays in the shared stub, so later calls by anna no longer list message 2
        // as unread.
        await broker.MarkReadAsync(2);
        Assert.DoesNotContain(await broker.MessagesAsync(), m => m.Urgent);
    }

    [Fact]
    public async Task ConnectWaitsForTheWorkplaceToStart()
    {
        var broker = await SignedInAsync("anna", "anna-pass");
        var progress = new List<string>();
        // The first connect finds ws-anna stopped, gets a 202 with a progress message, and is
        // retried until a grant arrives. The progress list holds one entry only because no earlier
        // call on this stub started ws-anna.
        var grant = await broker.ConnectAsync("ws-anna", progress.Add);
        Assert.Equal(["Запускаю рабочее место"], progress);
        Assert.Equal(("gateway", "/gateway"), (grant.Logon.Mode, grant.GatewayPath));
        Assert.NotEmpty(grant.Ticket);
        // ws-boris is not among anna's workplaces, so it is refused with 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<BrokerException>(() => broker.ConnectAsync("ws-boris", _ => { }))).Status);
    }

    [Fact]
    public async Task PowerActions()
    {
        var broker = await SignedInAsync("anna", "anna-pass");
        Assert.Equal("Рабочее место перезагружается.", await broker.ActionAsync("restart", "ws-anna"));
        // The pool has no power rights, so reset is refused with 403 before any message is built.
        Assert.Equal(403, (await Assert.ThrowsAsync<BrokerException>(() => broker.ActionAsync("reset", "pool:office"))).Status);
        // An unknown workplace is refused with 404 whatever the action.
        Assert.Equal(404, (await Assert.ThrowsAsync<BrokerException>(() => broker.ActionAsync("logoff", "ws-boris"))).Status);
    }

    [Fact]
    public async Task ATemporaryPasswordMustChangeFirst()
    {
        var broker = await SignedInAsync("gleb", "gleb-temp");
        Assert.True(broker.MustChangePassword);
        // gleb's policy demands a new password, so resources are refused with 403 and the code the
        // client matches on.
        Assert.Equal("password_change_required", (await Assert.ThrowsAsync<BrokerException>(broker.ResourcesAsync)).Code);
        var wrong = await Assert.ThrowsAsync<BrokerException>(() => broker.ChangePasswordAsync("nope", "a-new-password"));
        // A wrong current password gives 400; the check ignores case because the server starts its
        // text with a capital letter.
        Assert.Contains("текущий", wrong.Message, StringComparison.OrdinalIgnoreCase);
        // A success also changes gleb's password in the shared stub, so "gleb-temp" no longer
        // signs in for the rest of the class.
        await broker.ChangePasswordAsync("gleb-temp", "a-new-password");
        Assert.False(broker.MustChangePassword);
        Assert.Single((await broker.ResourcesAsync()).Resources);
    }

    [Fact]
    public async Task LogoutEndsTheSession()
    {
        var broker = await SignedInAsync("anna", "anna-pass");
        // The token is copied out by reflection before logout so it can be replayed afterwards
        // without the client.
        var token = (string)typeof(Broker).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(broker)!;
        await broker.LogoutAsync();
        // Без токена — как с чужим: брокер отвечает 401, и окно выходит.
        Assert.Equal(401, (await Assert.ThrowsAsync<BrokerException>(broker.MessagesAsync)).Status);
        // И сам токен сервер больше не принимает: выход дошёл до брокера.
        using var request = new HttpRequestMessage(HttpMethod.Get, fixture.Stub.Address + "/api/v1/messages");
        request.Headers.Authorization = new("Bearer", token);
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task SupportTickets()
    {
        // Свой брокер: заявки и их отметки не должны задеть счётчик в других проверках.
        await using var stub = await StubBroker.StartAsync();
        var broker = new Broker(stub.Address);
        // SignedInAsync is not used here because it always signs in against the shared fixture's
        // address.
        Assert.Null(await broker.LoginAsync("anna", "anna-pass", null));
        // anna starts with one ticket: it is unread, and its first message is from the user and
        // its second from support.
        var first = Assert.Single(await broker.SupportTicketsAsync());
        Assert.True(first.Unread);
        Assert.Equal("ответ Службы поддержки", first.StatusText);
        Assert.Equal([true, false], first.Messages.Select(m => m.FromUser));
        await broker.ReadTicketAsync(first.Id);
        Assert.False(Assert.Single(await broker.SupportTicketsAsync()).Unread);

        // The subject is the first line of the body, while the message keeps the full text,
        // newline included.
        await broker.CreateTicketAsync("Не открывается почта\nС утра.", "ws-anna", SupportInfo.Text());
        var created = (await broker.SupportTicketsAsync()).Single(t => t.Id != first.Id);
        Assert.Equal("Не открывается почта", created.Subject);
        await broker.ReplyTicketAsync(created.Id, "Уже открылась.");
        await broker.CloseTicketAsync(created.Id);
        created = (await broker.SupportTicketsAsync()).Single(t => t.Id == created.Id);
        Assert.Equal(["Не открывается почта\nС утра.", "Уже открылась."], created.Messages.Select(m => m.Body));
        Assert.True(created.Closed);
        // Replying to a closed ticket gives 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<BrokerException>(() => broker.ReplyTicketAsync(created.Id, "ещё"))).Status);
    }

    [Fact]
    public void FailureTellsTheServersWordsAndStatus()
    {
        // The server's JSON error becomes the message with its first letter capitalized, and the
        // status and code are kept.
        var failure = Broker.Failure(HttpStatusCode.Forbidden, """{"error":"доступ закрыт","code":"denied"}""");
        Assert.Equal(("Доступ закрыт", 403, "denied"), (failure.Message, failure.Status, failure.Code));
        // A body that is not JSON falls back to a message naming the HTTP status.
        failure = Broker.Failure(HttpStatusCode.BadGateway, "<html>");
        Assert.Equal(("Ответ сервера: HTTP 502.", 502), (failure.Message, failure.Status));
    }

    [Fact]
    public void GatewaySitsBesideTheBroker()
    {
        // A bare host defaults to wss with no port. An https address keeps its port, and plain
        // http maps to ws.
        Assert.Equal("wss://desk.example/gateway", new Broker("desk.example").GatewayUrl("/gateway"));
        Assert.Equal("wss://desk.example:555/gateway", new Broker("https://desk.example:555/").GatewayUrl("/gateway"));
        Assert.Equal("ws://127.0.0.1:8090/gateway", new Broker("http://127.0.0.1:8090").GatewayUrl("/gateway"));
        // A space makes the address invalid, so the constructor throws.
        Assert.Throws<BrokerException>(() => new Broker("desk example"));
    }
}

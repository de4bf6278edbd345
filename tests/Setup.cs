using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace VdiClient.Tests;

static class Setup
{
    /// <summary>Settings, tokens and logs go to a folder of the run's own, not the user's.</summary>
    [ModuleInitializer]
    internal static void Folders()
    {
        // A new temp folder is made for every test run.
        var root = Directory.CreateTempSubdirectory("pribenex-tests-").FullName;
        // The module initializer runs before any test, so code that finds its folders through
        // these variables never reaches the user's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
    }
}

/// <summary>The stand-in broker on a free loopback port, from broker.json with <paramref name="change"/> applied.</summary>
public sealed class StubBroker : IAsyncDisposable
{
    readonly WebApplication _app;
    public string Address { get; }

    StubBroker(WebApplication app)
    {
        _app = app;
        Address = app.Urls.First();
    }

    /// <summary>
    /// Each start reads broker.json from the output folder and applies change to that copy. It
    /// writes the result to a new temp file, so one stub's changes never reach another.
    /// </summary>
    public static async Task<StubBroker> StartAsync(Action<JsonObject>? change = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "broker.json")))!.AsObject();
        change?.Invoke(data);
        var path = Path.GetTempFileName();
        File.WriteAllText(path, data.ToJsonString());
        // Port 0 picks a free loopback port. Address is taken after StartAsync, so it holds the
        // bound port.
        var app = BrokerStub.Server.Create(["--urls", "http://127.0.0.1:0", "--data", path]);
        await app.StartAsync();
        return new StubBroker(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

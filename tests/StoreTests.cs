/*
 * Tests Store and DeviceTokens from the core library, using the real save and load paths rather
 * than mocks. The Upsert and Remove test follows one Store through three edits: matching addresses
 * keep the broker key and carry the auto-start address, and removing the last server clears it.
 * SaveSettings is checked by loading the file back through the private static Load. The token
 * tests save, load, rewrap and delete per host and login, and they use different hosts so their
 * saved tokens do not overlap.
 */
using System.Reflection;
using System.Security.Cryptography;
using VdiClient.Core;

namespace VdiClient.Tests;

public class StoreTests
{
    [Fact]
    public void UpsertKeepsTheKeyOfTheSameAddressAndMovesAutoStart()
    {
        var store = new Store { AutoServer = "desk.example" };
        store.Upsert(new Server { Name = "Офис", Address = "desk.example", BrokerKey = "key" }, null);
        // The address differs only in letter case, so this replaces the first entry, and BrokerKey
        // stays "key" even though this Server sets none.
        store.Upsert(new Server { Name = "Офис 2", Address = "DESK.example" }, "desk.example");
        Assert.Equal("key", Assert.Single(store.Servers).BrokerKey);

        // Другой адрес — другой сервер: ключ не переносится, «при запуске» переходит.
        store.Upsert(new Server { Name = "Новый", Address = "new.example" }, "DESK.example");
        // One server remains, so the old entry is replaced rather than added, and its key is not
        // copied to the new address.
        Assert.Null(Assert.Single(store.Servers).BrokerKey);
        Assert.Equal("new.example", store.AutoServer);

        // Removing the auto-start server leaves AutoServer as an empty string, not null.
        store.Remove(store.Servers[0]);
        Assert.Empty(store.Servers);
        Assert.Equal("", store.AutoServer);
    }

    [Fact]
    public void OrderedPutsFavouritesFirstThenByName()
    {
        var store = new Store { Favorites = ["z"] };
        // "z" is a favourite and comes first even though "Яблоко" sorts last by name. "альфа" then
        // comes before "Бета", which an ordinal comparison would reverse, because uppercase Б is
        // below lowercase а.
        var ordered = store.Ordered([new("b", "Бета"), new("z", "Яблоко"), new("a", "альфа")]);
        Assert.Equal(["z", "a", "b"], ordered.Select(r => r.Id));
    }

    [Fact]
    public void SavedFileLoadsBack()
    {
        var store = new Store { LastServer = "desk.example", Appearance = "dark" };
        store.Servers.Add(new Server { Name = "Офис", Address = "desk.example", Login = "anna" });
        store.SaveSettings("ws-1", new WorkplaceSettings { FullScreen = true, Monitor = MonitorChoice.Screen("id-2", "Монитор 2") });
        // Load is non-public and static, so it is called by reflection with no arguments. It reads
        // back everything SaveSettings wrote, including servers and appearance.
        var loaded = (Store)typeof(Store).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        Assert.Equal("anna", loaded.Servers[0].Login);
        Assert.Equal("dark", loaded.Appearance);
        // The expected screen keeps the id but has an empty label, not the label passed to
        // SaveSettings.
        Assert.Equal(MonitorChoice.Screen("id-2", ""), loaded.Settings("ws-1").Monitor);
        Assert.True(loaded.Settings("ws-1").FullScreen);
    }

    [Fact]
    public void WorkplaceSettingsReadTheLegacyFlagAndSpellVolumes()
    {
        // The legacy AllMonitors flag maps to All or Primary only while Monitors is unset. Once
        // Monitors is set to "one", Primary wins over the flag.
        Assert.Equal(MonitorChoice.All, new WorkplaceSettings { AllMonitors = true }.Monitor);
        Assert.Equal(MonitorChoice.Primary, new WorkplaceSettings { AllMonitors = false }.Monitor);
        Assert.Equal(MonitorChoice.Primary, new WorkplaceSettings { AllMonitors = true, Monitors = "one" }.Monitor);
        // The pairs are (at start, on insert): both give "@volumes", start only gives "-start",
        // insert only gives "-insert", and neither gives "-manual".
        Assert.Equal(["@volumes", "@volumes-start", "@volumes-insert", "@volumes-manual"],
            new[] { (true, true), (true, false), (false, true), (false, false) }.Select(v =>
                new WorkplaceSettings { VolumesAtStart = v.Item1, VolumesOnInsert = v.Item2 }.VolumesSpec));
        // Папки нет — только флешки.
        Assert.Equal("@volumes", new WorkplaceSettings { ShareFolder = "/nowhere" }.DrivesSpec);
    }

    [Fact]
    public void DeviceTokenPlainAndSealed()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // A token saved with a null key loads with or without a key, and the host matches
        // regardless of case.
        DeviceTokens.Save("plain", "a.example", "anna", null);
        Assert.Equal("plain", DeviceTokens.Load("A.EXAMPLE", "anna", null));
        Assert.Equal("plain", DeviceTokens.Load("a.example", "anna", key));

        // After rewrapping to a key, only that key opens the token. A null key or a fresh random
        // key both give null.
        DeviceTokens.Rewrap("a.example", "anna", null, key);
        Assert.Equal("plain", DeviceTokens.Load("a.example", "anna", key));
        Assert.Null(DeviceTokens.Load("a.example", "anna", null));
        Assert.Null(DeviceTokens.Load("a.example", "anna", RandomNumberGenerator.GetBytes(32)));

        // Rewrapping back to null makes the token readable without a key again. Tokens are kept
        // per login, so another login on the same host finds nothing.
        DeviceTokens.Rewrap("a.example", "anna", key, null);
        Assert.Equal("plain", DeviceTokens.Load("a.example", "anna", null));
        Assert.Null(DeviceTokens.Load("a.example", "boris", null));
    }

    [Fact]
    public void DeviceTokensDeleteOthersAndAll()
    {
        DeviceTokens.Save("1", "d.example", "anna", null);
        DeviceTokens.Save("2", "d.example", "boris", null);
        DeviceTokens.Save("3", "e.example", "boris", null);
        // DeleteOthers matches the host regardless of case and keeps only the named login's token.
        DeviceTokens.DeleteOthers("D.example", "anna");
        Assert.Equal("1", DeviceTokens.Load("d.example", "anna", null));
        Assert.Null(DeviceTokens.Load("d.example", "boris", null));
        // DeleteAll clears only the given host, so the token on e.example survives.
        DeviceTokens.DeleteAll("d.example");
        Assert.Null(DeviceTokens.Load("d.example", "anna", null));
        Assert.Equal("3", DeviceTokens.Load("e.example", "boris", null));
    }
}

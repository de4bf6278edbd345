using System.IO;
using System.Text.Json;

namespace VdiClient.Core;

/// <summary>
/// One JSON file under %APPDATA%\VDI Client, saved whole on every change.
/// It holds local connection data, never the password.
/// </summary>
public sealed class Store
{
    /// <summary>
    /// The file is loaded once, on first access.
    /// </summary>
    public static Store Shared { get; } = Load();

    public List<Server> Servers { get; set; } = [];

    public string AutoServer { get; set; } = "";

    /// <summary>The server used most recently; preselected on the login screen.</summary>
    public string LastServer { get; set; } = "";

    public List<string> Favorites { get; set; } = [];

    public Dictionary<string, WorkplaceSettings> Workplaces { get; set; } = [];

    /// <summary>Announcement numbers whose line was closed.</summary>
    public List<string> HelloDeclined { get; set; } = [];

    /// <summary>Where each workplace's session window was (left, top, width, height), by login.</summary>
    public Dictionary<string, int[]> SessionWindows { get; set; } = [];

    /// <summary>"system", "light" or "dark".</summary>
    public string Appearance { get; set; } = "system";

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VDI Client");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    private static Store Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file that holds JSON null also gives a fresh store.
                return JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new();
            }
        }
        catch
        {
            // An unreadable settings file must not stop the client from starting.
        }

        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // The data is written to a temp file and then moved over the old one, so a failed write
        // leaves the previous file whole.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>Adds the server, replacing an existing one with the same address.</summary>
    public void Upsert(Server server, string? replacing)
    {
        // replacing is the entry's old address when it is edited. Null means the lookup uses the
        // server's own address.
        var index = Servers.FindIndex(s =>
            string.Equals(s.Address, replacing ?? server.Address, StringComparison.OrdinalIgnoreCase));
        // The stored key is kept only when the address is unchanged. An edited address keeps only
        // the key the server itself carries.
        if (index >= 0 && string.Equals(Servers[index].Address, server.Address, StringComparison.OrdinalIgnoreCase))
        {
            server.BrokerKey ??= Servers[index].BrokerKey;
        }

        if (index >= 0)
        {
            Servers[index] = server;
        }
        else
        {
            Servers.Add(server);
        }

        // Its address changed to one that another entry has: that entry is this server now.
        foreach (var same in Servers.FindAll(s => s != server &&
                     string.Equals(s.Address, server.Address, StringComparison.OrdinalIgnoreCase)))
        {
            // Example: changing A to B while B exists drops the old B entry, and its key is used
            // if the edited server has none.
            server.BrokerKey ??= same.BrokerKey;
            Servers.Remove(same);
        }

        // The auto-connect choice follows the renamed server.
        if (replacing is not null && AutoServer == replacing)
        {
            AutoServer = server.Address;
        }

        Save();
    }

    public void Remove(Server server)
    {
        Servers.RemoveAll(s => s.Address == server.Address);
        if (AutoServer == server.Address)
        {
            AutoServer = "";
        }

        Save();
    }

    public void RememberBrokerKey(string key, string address)
    {
        // An unknown address saves nothing.
        if (Servers.Find(s => s.Address == address) is not { } server)
        {
            return;
        }

        server.BrokerKey = key;
        Save();
    }

    /// <summary>
    /// Keeps the login the connection was launched with, so the same server
    /// needs no second retyping of it. It never keeps the password.
    /// </summary>
    public void RememberLogin(string login, string address)
    {
        if (Servers.Find(s => s.Address == address) is not { } server)
        {
            return;
        }

        server.Login = login;
        Save();
    }

    /// <summary>
    /// A missing entry gives a new, unsaved object. Changes persist only through SaveSettings.
    /// </summary>
    public WorkplaceSettings Settings(string id) =>
        Workplaces.TryGetValue(id, out var settings) ? settings : new();

    public void SaveSettings(string id, WorkplaceSettings settings)
    {
        Workplaces[id] = settings;
        Save();
    }

    /// <summary>Favorites first, then by name.</summary>
    public IEnumerable<Resource> Ordered(IEnumerable<Resource> list) =>
        list.OrderBy(r => Favorites.Contains(r.Id) ? 0 : 1)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase);

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}

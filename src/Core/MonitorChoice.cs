using System.Collections.Generic;
using System.Linq;

namespace VdiClient.Core;

/// <summary>What a tag shows: one monitor, all of them, or a particular one.</summary>
public sealed class MonitorChoice : System.IEquatable<MonitorChoice>
{
    private readonly Kinds _kind;

    /// <summary>Keep the whole desktop on one screen — the previous behaviour.</summary>
    public static MonitorChoice Primary { get; } = new(Kinds.Primary, "", "");

    /// <summary>Spread the desktop over every monitor.</summary>
    public static MonitorChoice All { get; } = new(Kinds.All, "", "");

    /// <param name="id">Stable identifier, e.g. <c>\\.\DISPLAY2</c>.</param>
    /// <param name="name">Readable label, e.g. "Монитор 2".</param>
    public static MonitorChoice Screen(string id, string name) => new(Kinds.Screen, id, name);

    /// <summary>
    /// Choices are built only through Primary, All, Screen and Parse. Primary and All carry an
    /// empty Id and Name.
    /// </summary>
    private MonitorChoice(Kinds kind, string id, string name)
    {
        _kind = kind;
        Id = id;
        Name = name;
    }

    /// <summary>Well-known identifier — set for <see cref="Screen"/> only.</summary>
    public string Id { get; }

    /// <summary>Well-known display name — set for <see cref="Screen"/> only.</summary>
    public string Name { get; }

    public bool IsAll => _kind == Kinds.All;
    public bool IsScreen => _kind == Kinds.Screen;

    /// <summary>
    /// Identity of a choice — the kind and, for a screen, the screen. Value equality
    /// matters: comparing <see cref="Option"/> records compares their choices, and a
    /// screen saved earlier must recognise the same screen discovered today.
    /// </summary>
    public bool Equals(MonitorChoice? other)
    {
        if (other is null || _kind != other._kind)
            return false;

        // For All and Primary the kind alone decides. For a screen only Id is compared and Name is
        // ignored, so a screen saved under an old label still equals the same screen listed today.
        return _kind != Kinds.Screen || Id == other.Id;
    }

    public override bool Equals(object? obj) => Equals(obj as MonitorChoice);

    /// <summary>
    /// Name is left out of the hash, as it is in Equals, so equal choices always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        _kind != Kinds.Screen ? _kind.GetHashCode() : System.HashCode.Combine(_kind, Id);

    /// <summary>
    /// This compares by value, so Option records and checks like o.Choice == saved match screens by
    /// Id.
    /// </summary>
    public static bool operator ==(MonitorChoice? a, MonitorChoice? b) =>
        a is null ? b is null : a.Equals(b);

    public static bool operator !=(MonitorChoice? a, MonitorChoice? b) => !(a == b);

    /// <summary>How the choice is written in the tag's file: all, one, or a screen id.</summary>
    public override string ToString() => Stored;

    /// <summary>Reads a choice back from a tag's file.</summary>
    public static MonitorChoice Parse(string? stored)
    {
        if (stored == "all")
            return All;

        // Example: "screen:\\.\DISPLAY2|Монитор 2" gives the id \\.\DISPLAY2 and the name "Монитор
        // 2", and "screen:X" gives the id X with an empty name. Only the first bar splits, so a
        // name may contain '|' but an id cannot.
        if (stored?.StartsWith(ScreenPrefix, System.StringComparison.Ordinal) == true)
        {
            string rest = stored.Substring(ScreenPrefix.Length);
            int bar = rest.IndexOf('|');
            string id = bar < 0 ? rest : rest.Substring(0, bar);
            string name = bar < 0 ? "" : rest.Substring(bar + 1);
            if (id.Length > 0)
                return Screen(id, name);
        }

        // Null, "one", unknown text and a screen entry with an empty id all fall back to Primary.
        return Primary;
    }

    private const string ScreenPrefix = "screen:";

    /// <summary>How the choice is written in the tag's file.</summary>
    public string Stored => _kind switch
    {
        Kinds.All => "all",
        Kinds.Primary => "one",
        _ => ScreenPrefix + Id + "|" + Name,
    };

    /// <summary>
    /// The screens the editor lets a tag be pinned to, under readable names.
    /// <para>
    /// Screens are ordered primary first, then by desktop position. A screen
    /// without a name of its own is numbered in that order ("Монитор 2"); names
    /// shared by several screens get a running number. Ordering by desktop
    /// position keeps the same screen the same number from one run to the next.
    /// </para>
    /// </summary>
    public static List<MonitorScreen> Labeled(IReadOnlyList<MonitorScreen> screens)
    {
        // The original index is the last key, so screens that tie on every other key keep their
        // input order.
        List<MonitorScreen> ordered = screens
            .Select((s, i) => (s, i))
            .OrderBy(p => p.s.Primary ? 0 : 1)
            .ThenBy(p => p.s.X)
            .ThenBy(p => p.s.Y)
            .ThenBy(p => p.i)
            .Select(p => p.s)
            .ToList();

        // Numbering uses the position after ordering, so an unnamed primary screen is always
        // "Монитор 1".
        var names = ordered.Select((s, i) =>
            string.IsNullOrWhiteSpace(s.Name) ? $"Монитор {i + 1}" : s.Name.Trim()).ToList();

        var seen = new Dictionary<string, int>();
        return ordered.Select((s, i) =>
        {
            string label = names[i];
            // Example: two screens named "DELL" become "DELL (1)" and "DELL (2)", while a unique
            // name stays as it is. A generated "Монитор 2" that meets a real screen of that name
            // is numbered the same way.
            if (names.Count(n => n == label) > 1)
            {
                seen[label] = seen.GetValueOrDefault(label) + 1;
                label = $"{label} ({seen[label]})";
            }

            return s with { Name = label };
        }).ToList();
    }

    /// <summary>
    /// What the editor offers a tag to choose from.
    /// <para>
    /// A screen pulled from the dock between two launches is the common case,
    /// so <paramref name="saved"/> stays selectable even while it is offline,
    /// marked as not connected, rather than being reset to "Основной" on the
    /// next open. <see cref="Labeled"/> decides the order of the screens.
    /// </para>
    /// </summary>
    public static List<Option> Options(IReadOnlyList<MonitorScreen> screens, MonitorChoice saved)
    {
        List<MonitorScreen> labeled = Labeled(screens);

        // The order is All, then Primary, then the non-primary screens in Labeled order, then the
        // saved screen if none of these matched it.
        var result = new List<Option>
        {
            new(All, "Все мониторы"),
        };

        MonitorScreen? primary = labeled.FirstOrDefault(s => s.Primary);
        result.Add(new Option(Primary, primary is null ? "Основной" : "Основной — " + primary.Name));

        // The primary screen is offered only through the Primary choice, never as a Screen entry.
        foreach (MonitorScreen s in labeled.Where(s => !s.Primary))
            result.Add(new Option(Screen(s.Id, s.Name), s.Name));

        if (saved.IsScreen && !result.Any(o => o.Choice == saved))
        {
            // A saved screen that is now the primary one was skipped above, so it is found here
            // and added under its current name.
            MonitorScreen? current = labeled.FirstOrDefault(s => s.Id == saved.Id);
            result.Add(current is not null
                ? new Option(Screen(current.Id, current.Name), current.Name)
                : new Option(saved, (saved.Name.Length == 0 ? "Монитор" : saved.Name) + " — не подключён"));
        }

        return result;
    }

    /// <summary>
    /// This choice with its current readable name.
    /// <para>
    /// A tag stores screens as <c>screen:&lt;id&gt;|&lt;name&gt;</c>, and that
    /// name is what the client shows back — so it is stamped from the screens
    /// the machine has right then. Otherwise <see cref="ToString"/> kept a stale
    /// one: the Nth-monitor numbering moves when a screen is plugged in or left.
    /// </para>
    /// </summary>
    public MonitorChoice Named(IReadOnlyList<MonitorScreen> screens)
    {
        if (!IsScreen)
            return this;

        // If the screen is gone, the choice keeps the name it was stored with.
        MonitorScreen? current = Labeled(screens).FirstOrDefault(s => s.Id == Id);
        return current is null ? this : Screen(Id, current.Name);
    }

    /// <summary>What a session is told about which screen to use.</summary>
    public string Summary => _kind switch
    {
        Kinds.All => "Все мониторы",
        Kinds.Primary => "Основной монитор",
        // An empty name means a stored choice with nothing readable next to it,
        // not a screen called "Монитор 2" — make for that, as the client does.
        _ => Name.Length == 0 ? "Монитор" : Name,
    };

    /// <summary>
    /// Index of the screen this choice results in: the chosen screen when it is
    /// plugged in, otherwise the primary one, otherwise the first; null when
    /// there are no screens at all.
    /// </summary>
    public int? ScreenIndex(IReadOnlyList<MonitorScreen> screens)
    {
        // The index is into screens as passed, not into the Labeled order.
        if (IsScreen)
            for (int i = 0; i < screens.Count; i++)
                if (screens[i].Id == Id)
                    return i;

        for (int i = 0; i < screens.Count; i++)
            if (screens[i].Primary)
                return i;

        // A chosen screen that is unplugged falls through to the primary screen, then to index 0.
        return screens.Count > 0 ? 0 : null;
    }

    /// <summary>One choice as the editor's ComboBox shows it.</summary>
    public sealed record Option(MonitorChoice Choice, string Label)
    {
        public override string ToString() => Label;
    }

    private enum Kinds
    {
        All,
        Primary,
        Screen,
    }
}

/// <summary>A screen as the editor lists it: stable id, readable name, primary flag and desktop position.</summary>
public sealed record MonitorScreen(string Id, string Name, bool Primary, int X, int Y);

namespace VdiClient.Core;

public readonly record struct ScreenRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}

/// <summary>
/// A run of a screen's top edge not covered by the screen above it — the
/// strip a window different from the top one is moved to.
/// </summary>
public readonly record struct TopEdge(ScreenRect Screen, int Left, int Right)
{
    public int Top => Screen.Top;
    public int Width => Right - Left;
}

public static class ScreenEdges
{
    /// <summary>
    /// The part of each screen's top edge left after subtracting the screens
    /// above it — the strips a window other than the top one is moved to. An
    /// edge that is entirely covered, as a screen hanging below a wider one's
    /// neighbourhood often is, leaves no strip at all.
    /// </summary>
    public static List<TopEdge> TopEdges(IReadOnlyList<ScreenRect> screens)
    {
        var edges = new List<TopEdge>();
        for (var i = 0; i < screens.Count; i++)
        {
            var screen = screens[i];
            var parts = new List<(int Left, int Right)> { (screen.Left, screen.Right) };
            for (var j = 0; j < screens.Count; j++)
            {
                var above = screens[j];
                // A screen counts as above when its top is higher and its bottom reaches at least
                // this top, so a screen that only touches it still covers the edge.
                if (j != i && above.Top < screen.Top && above.Bottom >= screen.Top)
                {
                    // For example, the strip (0, 1920) minus a screen spanning 600 to 1200 leaves
                    // (0, 600) and (1200, 1920).
                    parts = parts.SelectMany(part => Subtract(part, above.Left, above.Right)).ToList();
                }
            }

            // Zero-width strips are dropped, such as one from a screen with zero width.
            edges.AddRange(parts.Where(part => part.Right > part.Left)
                .Select(part => new TopEdge(screen, part.Left, part.Right)));
        }

        return edges;
    }

    private static IEnumerable<(int, int)> Subtract((int Left, int Right) part, int left, int right)
    {
        // Spans that only touch at an end do not overlap and are kept whole.
        if (right <= part.Left || left >= part.Right)
        {
            yield return part;
            yield break;
        }

        if (left > part.Left) yield return (part.Left, left);
        if (right < part.Right) yield return (right, part.Right);
    }
}

/// <summary>Stored workplace server connection data.</summary>
public sealed class Server
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Login { get; set; } = "";
    public string? BrokerKey { get; set; }   // the Public Key the Broker reported
}

/// <summary>Per-workplace display preferences.</summary>
public sealed class WorkplaceSettings
{
    public bool FullScreen { get; set; }

    public string? Monitors { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public MonitorChoice Monitor
    {
        // When Monitors was never stored, AllMonitors decides. The setter writes both so they stay
        // in agreement.
        get => Monitors is null
            ? (AllMonitors ? MonitorChoice.All : MonitorChoice.Primary)
            : MonitorChoice.Parse(Monitors);
        set { Monitors = value.Stored; AllMonitors = value.IsAll; }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string VolumesSpec => VolumesAtStart
        ? (VolumesOnInsert ? "@volumes" : "@volumes-start")
        : (VolumesOnInsert ? "@volumes-insert" : "@volumes-manual");

    [System.Text.Json.Serialization.JsonIgnore]
    public string DrivesSpec
    {
        get
        {
            var local = LocalFolder(ShareFolder);
            if (local is null)
            {
                return VolumesSpec;
            }

            var name = System.IO.Path.GetFileName(local);
            // A drive root has no folder name, so it is labelled by its drive letter, for example
            // "Диск C".
            if (name.Length == 0)
            {
                name = "Диск " + local[..1].ToUpperInvariant();
            }

            // '=' would split the name from the path, so it is replaced in the name.
            return $"{VolumesSpec},{name.Replace('=', '_')}={local}";
        }
    }

    private static string? LocalFolder(string folder)
    {
        try
        {
            if (folder.Length == 0 || !System.IO.Directory.Exists(folder))
            {
                return null;
            }

            var full = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(folder));
            var root = System.IO.Path.GetPathRoot(full) ?? "";
            var resolved = root;
            // Each link in the path is resolved in turn, so the shared path is the real target and
            // not a link.
            foreach (var part in full[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                resolved = System.IO.Path.Combine(resolved, part);
                if (new System.IO.DirectoryInfo(resolved).LinkTarget is not null)
                {
                    resolved = System.IO.Path.TrimEndingDirectorySeparator(
                        new System.IO.DirectoryInfo(resolved).ResolveLinkTarget(true)?.FullName ?? resolved);
                }
            }

            // Only an existing drive-letter path is accepted. A UNC path is rejected, and so is
            // any path with a comma, since commas separate the entries of the spec.
            return resolved.Length >= 3 && char.IsAsciiLetter(resolved[0]) &&
                   resolved[1] == ':' && resolved[2] == '\\' && !resolved.Contains(',') &&
                   System.IO.Directory.Exists(resolved)
                ? resolved
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>"Open windows on all monitors".</summary>
    public bool AllMonitors { get; set; } = true;
    public bool Clipboard { get; set; } = true;
    public bool VolumesAtStart { get; set; } = true;
    public bool VolumesOnInsert { get; set; } = true;
    /// The local folder shared with the workplace as a drive.
    /// Empty means none.
    public string ShareFolder { get; set; } = "";
}

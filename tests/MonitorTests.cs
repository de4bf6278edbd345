/*
 * Checks MonitorChoice, which stores and restores the monitors chosen for a session and labels the
 * screens it offers, and checks the geometry and cursor helpers ScreenEdges and PointerImage. The
 * fixed screens are these: Left lies 2560 pixels left of Main, which is the primary screen, and
 * Right starts at x 1920.
 */
using VdiClient.Core;

namespace VdiClient.Tests;

public class MonitorTests
{
    static readonly MonitorScreen Left = new(@"\\?\DISPLAY#AAA", "Dell U2720Q", false, -2560, 0);
    static readonly MonitorScreen Main = new(@"\\?\DISPLAY#BBB", "", true, 0, 0);
    static readonly MonitorScreen Right = new(@"\\?\DISPLAY#CCC", "", false, 1920, 0);

    [Fact]
    public void StoredChoiceReadsBack()
    {
        var screen = MonitorChoice.Screen(Left.Id, "Dell U2720Q");
        Assert.Equal(screen, MonitorChoice.Parse(screen.Stored));
        Assert.Equal("Dell U2720Q", MonitorChoice.Parse(screen.Stored).Name);
        Assert.Equal(MonitorChoice.All, MonitorChoice.Parse(MonitorChoice.All.Stored));
        // Без сохранённого выбора — прежнее поведение: один экран.
        Assert.Equal(MonitorChoice.Primary, MonitorChoice.Parse(null));
        // Прежний формат: «one» — основной монитор, как и всё нераспознанное.
        Assert.Equal(MonitorChoice.Primary, MonitorChoice.Parse("one"));
        // A "screen:" prefix with no id is not recognized, so it falls back to the primary screen.
        Assert.Equal(MonitorChoice.Primary, MonitorChoice.Parse("screen:"));
    }

    [Fact]
    public void LabeledPutsPrimaryFirstAndNumbersTheRest()
    {
        var twin = new MonitorScreen("twin", "Dell U2720Q", false, 4000, 0);
        // Input order is shuffled: the primary screen comes first and the rest follow in
        // increasing x. Unnamed screens are numbered by their position, and screens that share a
        // name get (1), (2).
        var labeled = MonitorChoice.Labeled([Right, twin, Left, Main]);
        Assert.Equal([Main.Id, Left.Id, Right.Id, twin.Id], labeled.Select(s => s.Id));
        Assert.Equal(["Монитор 1", "Dell U2720Q (1)", "Монитор 3", "Dell U2720Q (2)"], labeled.Select(s => s.Name));
    }

    [Fact]
    public void OptionsKeepAnUnpluggedSavedScreen()
    {
        var saved = MonitorChoice.Screen("gone", "Проектор");
        var options = MonitorChoice.Options([Main, Right], saved);
        // A saved screen that is not connected is appended last with a "not connected" label, so
        // the stored choice stays selectable.
        Assert.Equal(["Все мониторы", "Основной — Монитор 1", "Монитор 2", "Проектор — не подключён"], options.Select(o => o.Label));
        Assert.Equal(saved, options[^1].Choice);
        // Подключённый сохранённый экран не повторяется.
        Assert.Equal(3, MonitorChoice.Options([Main, Right], MonitorChoice.Screen(Right.Id, "старое")).Count);
    }

    [Fact]
    public void NamedTakesTheCurrentName()
    {
        Assert.Equal("Монитор 2", MonitorChoice.Screen(Right.Id, "Монитор 5").Named([Main, Right]).Name);
        // An id that is not connected keeps the name it was stored with.
        Assert.Equal("Монитор 5", MonitorChoice.Screen("gone", "Монитор 5").Named([Main, Right]).Name);
        Assert.Same(MonitorChoice.All, MonitorChoice.All.Named([Main]));
    }

    [Fact]
    public void ScreenIndexFallsBackToPrimaryThenFirst()
    {
        Assert.Equal(2, MonitorChoice.Screen(Right.Id, "").ScreenIndex([Left, Main, Right]));
        // A missing id falls back to the primary screen's index; with no primary the index is 0,
        // and with no screens it is null.
        Assert.Equal(1, MonitorChoice.Screen("gone", "").ScreenIndex([Left, Main, Right]));
        Assert.Equal(0, MonitorChoice.Primary.ScreenIndex([Left, Right]));
        Assert.Null(MonitorChoice.Primary.ScreenIndex([]));
    }

    [Fact]
    public void TopEdgesLeaveOutWhatTheScreenAboveCovers()
    {
        var top = new ScreenRect(0, -1080, 1920, 1080);
        var below = new ScreenRect(-500, 0, 3000, 1200);
        var beside = new ScreenRect(3000, 500, 800, 600);
        var edges = ScreenEdges.TopEdges([top, below, beside]);
        // below's top edge runs from -500 to 2500. top covers 0 to 1920 of it, because top's
        // bottom (-1080 + 1080 = 0) meets below's top, which leaves two strips. Nothing is above
        // beside, so its whole edge stays.
        Assert.Equal([(top, 0, 1920), (below, -500, 0), (below, 1920, 2500), (beside, 3000, 3800)],
            edges.Select(e => (e.Screen, e.Left, e.Right)));
        // Экран под более широким — без полосы.
        Assert.Single(ScreenEdges.TopEdges([new ScreenRect(0, 0, 3000, 1000), new ScreenRect(500, 1000, 1000, 800)]));
    }

    [Fact]
    public void PointerImageTurnsRgbaIntoBgra()
    {
        var image = new PointerImage([1, 2, 3, 4, 5, 6, 7, 8], 2, 1, 1, 0);
        // Red and blue swap within each 4-byte pixel, and alpha stays in place: 1,2,3,4 becomes
        // 3,2,1,4.
        Assert.Equal([3, 2, 1, 4, 7, 6, 5, 8], image.Bgra);
        Assert.False(image.IsHidden);
        Assert.True(PointerImage.Hidden.IsHidden);
    }
}

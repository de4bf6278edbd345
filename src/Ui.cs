/*
 * Shared building blocks for a WPF client's screens: icon glyph constants, help text, and static
 * factories that build text, icons, buttons, cards, a drawn landscape, the connection status line
 * and server message panels in code. Every colour goes through B, so theme brushes are looked up
 * by key name in one place. Fonts and button styles are fetched from application resources
 * ("Icons", "Accent", "Plain", "Link"), so these factories need a running Application with those
 * resources loaded. NormalizedAddress validates a typed server address, and Version and About
 * format the assembly version for display.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using VdiClient.Core;

namespace VdiClient;

// ---------------------------------------------------------------------------
// Иконки (Segoe Fluent Icons / Segoe MDL2) и общие примитивы интерфейса.
// ---------------------------------------------------------------------------

static class Ui
{
    /// <summary>
    /// Glyph codes are rendered through the "Icons" font family by Glyph, Label and Link; as plain
    /// text they show nothing meaningful.
    /// </summary>
    public const string Add = "\uE710", More = "\uE712", Refresh = "\uE72C", Settings = "\uE713";
    public const string Person = "\uE77B", Monitor = "\uE7F4", Calendar = "\uE787", Warning = "\uE7BA";
    public const string Info = "\uE946", Arrow = "\uE72A", Help = "\uE897", Menu = "\uE700";
    public const string Pulse = "\uE9D9", Folder = "\uE8B7", Close = "\uE711", Key = "\uE8D7";
    public const string Lock = "\uE72E", Eye = "\uE7B3", Restart = "\uE777", Download = "\uE896";

    /// <summary>
    /// In a raw string literal the closing quotes' column sets how much indentation is stripped, so
    /// the help text starts at the left margin with its blank line kept.
    /// </summary>
    public const string HowTo = """
        1. Добавьте сервер: адрес выдаёт администратор (например, desk.example).
        2. Нажмите «Подключиться» и войдите своим логином и паролем — это учётка Pribenex, не пароль Windows.
        3. Выберите рабочее место и нажмите «Подключиться». Экран, мониторы, флешки и буфер обмена — кнопкой «Настройки».

        «На связи · 24 мс» — сервер отвечает, число — задержка ответа. «Нет связи» — проверьте интернет или VPN.
        """;

    /// <summary>
    /// Single entry point for brushes: callers pass a theme key such as "Ink" or "Muted", and
    /// Theme.Brush resolves it.
    /// </summary>
    public static Brush B(string key) => Theme.Brush(key);

    /// <summary>
    /// With wrap set, text breaks onto new lines and is never cut; without it, text stays on one
    /// line and ends in an ellipsis when it does not fit.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, string color = "Ink",
        FontWeight? weight = null, bool wrap = false) => new()
        {
            Text = text, FontSize = size, Foreground = B(color),
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// The font comes from the application's "Icons" resource, so the glyph constants above render
    /// as symbols rather than characters.
    /// </summary>
    public static TextBlock Glyph(string glyph, double size = 16, string color = "Muted") => new()
    {
        Text = glyph,
        FontFamily = (FontFamily)Application.Current.FindResource("Icons"),
        FontSize = size, Foreground = B(color),
        VerticalAlignment = VerticalAlignment.Center,
    };

    // Иконка сервера. Та же самая (зелёная или серая).
    public static FrameworkElement ServerIcon(double size, string color)
        => new Path
        {
            Data = Geometry.Parse("M3,3.5 H19 A1.5,1.5 0 0 1 20.5,5 V9 A1.5,1.5 0 0 1 19,10.5 H3 A1.5,1.5 0 0 1 1.5,9 V5 A1.5,1.5 0 0 1 3,3.5 Z M3,12.5 H19 A1.5,1.5 0 0 1 20.5,14 V18 A1.5,1.5 0 0 1 19,19.5 H3 A1.5,1.5 0 0 1 1.5,18 V14 A1.5,1.5 0 0 1 3,12.5 Z M5.5,7 H6 M5.5,16 H6"),
            Stroke = B(color), StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = size, Height = size, Stretch = Stretch.Uniform,
        };

    // Знак Pribenex: спилы на светло-зелёной плашке.
    public static FrameworkElement LogoMark(double size = 26)
        => new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.27),
            Background = B("Soft"),
            Child = new Path
            {
                Data = Geometry.Parse("M14,9.536 V7 A4,4 0 0 1 18,3 H19.5 A0.5,0.5 0 0 1 20,3.5 V5 A4,4 0 0 1 16,9 A4,4 0 0 0 12,13 C12,15 13,16 13,18 A5,5 0 0 1 12,21 M4,9 A5,5 0 0 1 12,13 A5,5 0 0 1 4,9 M5,21 H19"),
                Stroke = B("Green"), StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Width = size * 0.58, Height = size * 0.58, Stretch = Stretch.Uniform,
            },
        };

    /// <summary>
    /// A highlighted box swaps the page background for the panel colour and uses the "RecentLine"
    /// border, matching a highlighted Card.
    /// </summary>
    public static Border IconBox(FrameworkElement icon, bool highlighted, double size = 43) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(9),
        BorderThickness = new Thickness(1),
        Background = B(highlighted ? "Panel" : "Bg"),
        BorderBrush = B(highlighted ? "RecentLine" : "Line"),
        Child = icon,
    };

    // Плоский пейзаж в патиновой гамме: три холма, солнце и закат.
    public static FrameworkElement Meadow(double height = 121)
    {
        // Everything is drawn for a 121-unit-high design and scaled by k: at height 108, k is
        // about 0.893 and the width about 207.
        var k = height / 121;
        double width = 232 * k;
        var canvas = new Canvas { Width = width, Height = height, ClipToBounds = true };

        // Each hill is an ellipse rotated about its own centre and mostly off the canvas;
        // ClipToBounds cuts it so only a curved ridge shows.
        void Hill(string color, double angle, double x, double y)
        {
            var hill = new Ellipse { Width = 290 * k, Height = 130 * k, Fill = B(color),
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(angle) };
            Canvas.SetLeft(hill, x * k);
            Canvas.SetTop(hill, y * k);
            canvas.Children.Add(hill);
        }

        // Закат зависит от цвета: солнцу не место там, где солнца нет.
        var glowStop = new GradientStop { Offset = 0 };
        // Binding the stop to the Glow brush's Color makes the stop follow that brush whenever its
        // colour changes, instead of taking the value once.
        BindingOperations.SetBinding(glowStop, GradientStop.ColorProperty,
            new Binding("Color") { Source = B("Glow") });
        // The glow is centred two-thirds across and just below the middle, near the sun, and fades
        // to transparent at the brush edge.
        var glow = new RadialGradientBrush { Center = new Point(0.66, 0.54), GradientOrigin = new Point(0.66, 0.54) };
        glow.GradientStops.Add(glowStop);
        glow.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        canvas.Children.Add(new Rectangle { Width = width, Height = height, Fill = glow });

        var sun = new Ellipse { Width = 32 * k, Height = 32 * k, Fill = B("Sun"), Opacity = 0.65 };
        // The sun is placed relative to the right edge, 96 scaled units in, so it stays in the
        // same spot at any width.
        Canvas.SetLeft(sun, width - 96 * k);
        Canvas.SetTop(sun, 19 * k);
        canvas.Children.Add(sun);

        // Order matters: later children draw on top, so Hill3, the lowest and frontmost, is added
        // last and covers the foot of the others.
        Hill("Hill1", -13, -65, 72);
        Hill("Hill2", 13, 72, 86);
        Hill("Hill3", -5, -10, 111);

        // Растворяем левый и правый края: холмы выше блока заканчивались на нём резкой чертой.
        canvas.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
            GradientStops = new GradientStopCollection
            {
                new(Colors.Transparent, 0), new(Colors.Black, 0.25),
                new(Colors.Black, 0.88), new(Colors.Transparent, 1),
            },
        };
        // The mask is fully transparent at both edges, opaque from 25% to 88% of the width, and
        // fades linearly between those points.
        return canvas;
    }

    public static FrameworkElement Heading(string title, string subtitle, bool compact = false)
    {
        // The compact variant lowers the minimum height and uses a smaller landscape (108 instead
        // of 121).
        var grid = new Grid { MinHeight = compact ? 105 : 122 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The text column takes all remaining space, and the landscape column is exactly as wide
        // as the drawing.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var caption = Text("ВАШЕ РАБОЧЕЕ ПРОСТРАНСТВО", 11, "Muted", FontWeights.SemiBold);
        caption.Margin = new Thickness(0, 0, 0, 13);
        // Setting FontCapitals.Normal keeps the caption in its literal upper-case letters with no
        // typographic capitals applied.
        caption.Typography.Capitals = FontCapitals.Normal;
        text.Children.Add(caption);
        var titleText = Text(title, 29, "Ink", FontWeights.SemiBold);
        titleText.Margin = new Thickness(0, 0, 0, 10);
        text.Children.Add(titleText);
        text.Children.Add(Text(subtitle, 14, "Muted", null, true));
        grid.Children.Add(text);

        var meadow = Meadow(compact ? 108 : 121);
        meadow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(meadow, 1);
        grid.Children.Add(meadow);
        return grid;
    }

    // Статус связи: на главном — точка, состояние и задержка; рядом со списком — только задержка.
    public static FrameworkElement NetworkLine(Reachability.State state, bool showState = true)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Online maps to green and Offline to the error colour; any other kind, such as an unknown
        // state, stays muted.
        var color = state.Kind switch
        {
            Reachability.Kind.Online => "Green",
            Reachability.Kind.Offline => "Error",
            _ => "Muted",
        };
        // Without showState only the pulse glyph and the latency text are shown; the dot, the
        // state title and the divider are left out.
        if (showState)
        {
            row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = B(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(Text(state.Title, 12, color));
            row.Children.Add(new Rectangle { Width = 1, Height = 13, Fill = B("Line"), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        var pulse = Glyph(Ui.Pulse, 12, "Muted");
        pulse.Margin = new Thickness(0, 0, 5, 0);
        row.Children.Add(pulse);
        row.Children.Add(Text(state.Latency, 12, "Muted"));
        return row;
    }

    /// <summary>
    /// The highlighted variant uses the "Recent" background and "RecentLine" border; otherwise
    /// panel and line colours apply.
    /// </summary>
    public static Border Card(UIElement child, bool highlighted = false, double padding = 20) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(9),
        BorderThickness = new Thickness(1),
        Background = B(highlighted ? "Recent" : "Panel"),
        BorderBrush = B(highlighted ? "RecentLine" : "Line"),
    };

    /// <summary>
    /// The empty-state block layers three children in one grid cell: a filled rounded background, a
    /// dashed outline over it, and the padded centred content on top.
    /// </summary>
    public static FrameworkElement Empty(string title, string text, UIElement? action = null)
    {
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var heading = Text(title, 15, "Ink", FontWeights.SemiBold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        var body = Text(text, 13, "Muted", null, true);
        body.TextAlignment = TextAlignment.Center;
        body.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(heading);
        content.Children.Add(body);
        // The optional action goes under the text after a 20-unit spacer; with no action the block
        // holds only the title and body.
        if (action is not null)
        {
            content.Children.Add(new Border { Height = 20 });
            content.Children.Add(action);
        }

        // With no size set, the dashed rectangle stretches to fill the grid cell, so the outline
        // follows the content's size; its corner radius matches the background's 9.
        var dash = new Rectangle
        {
            Stroke = B("Line"), StrokeDashArray = [4, 3],
            RadiusX = 9, RadiusY = 9,
        };
        var grid = new Grid();
        grid.Children.Add(new Border { Background = B("Panel"), CornerRadius = new CornerRadius(9) });
        grid.Children.Add(dash);
        grid.Children.Add(new Border { Padding = new Thickness(20, 36, 20, 36), Child = content });
        return grid;
    }

    public static Button Button(object content, System.Action click, bool primary = false, bool compact = false)
    {
        // Primary buttons get the "Accent" style, the rest "Plain"; the compact variant overrides
        // font size and padding locally on top of either style.
        var button = new Button { Content = content, Style = (Style)Application.Current.FindResource(primary ? "Accent" : "Plain") };
        if (compact)
        {
            button.FontSize = 13; button.Padding = new Thickness(12, 7, 12, 7);
        }
        // The handler drops sender and event args and just runs the action, so callers pass a
        // plain Action.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// An empty color leaves Foreground unset on both text blocks, so they inherit the button's
    /// colour and follow its style states.
    /// </summary>
    public static StackPanel Label(string text, string? glyph = null, bool arrow = false, string color = "")
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph is not null)
        {
            var icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)Application.Current.FindResource("Icons"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            if (color.Length > 0) icon.Foreground = B(color);
            panel.Children.Add(icon);
        }
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (color.Length > 0) label.Foreground = B(color);
        panel.Children.Add(label);
        if (arrow)
        {
            // The trailing arrow never gets its own Foreground and always inherits, even when
            // color is set.
            panel.Children.Add(new TextBlock { Text = Ui.Arrow, FontFamily = (FontFamily)Application.Current.FindResource("Icons"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        }
        return panel;
    }

    public static Button Link(string text, System.Action click, string? glyph = null, double size = 13, string color = "Muted")
    {
        // В отличие от Foreground, кнопка иначе не обновит: у ишедшего в кнопку SolidColorBrush нет наблюдателей.
        var style = (Style)Application.Current.FindResource("Link");
        // The default "Muted" uses the Link style as is; any other colour gets a derived style
        // whose Foreground is a dynamic resource reference to that key.
        if (color != "Muted")
        {
            var colored = new Style(typeof(Button), style);
            colored.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(color)));
            style = colored;
        }
        // Content is always the StackPanel built by Label, which Notice relies on when it appends
        // an arrow to a link.
        var button = new Button { Style = style, FontSize = size, Content = Label(text, glyph) };
        button.Click += (_, _) => click();
        return button;
    }

    // Дата в «6 июля»: ни дня недели, ни года.
    public static string Day(System.DateTime date)
        => date.ToString("d MMMM", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));

    // Одно сообщение от сервера.
    public static FrameworkElement? Notice(IReadOnlyList<ServerMessage> messages, System.Action showAll)
    {
        // With no messages there is no notice at all, and callers get null rather than an empty
        // panel.
        if (messages.Count == 0)
        {
            return null;
        }
        // Only the first message is shown; the rest are reachable through the "all messages" link,
        // which shows the total count.
        var message = messages[0];
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Severity picks the icon: "maintenance" gives the calendar, "warning" the warning sign,
        // and any other value the info sign.
        var icon = Glyph(message.Severity switch
        {
            "maintenance" => Calendar, "warning" => Warning, _ => Info,
        }, 18, "NoticeIcon");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 13, 0);
        grid.Children.Add(icon);

        var content = new StackPanel();
        Grid.SetColumn(content, 1);
        var kind = Text(message.Severity == "warning" ? "Важное сообщение от сервера" : "Сообщение от сервера", 11, "Muted");
        kind.Margin = new Thickness(0, 0, 0, 5);
        content.Children.Add(kind);
        var titleText = Text(message.Title, 14, "Ink", FontWeights.SemiBold, true);
        titleText.Margin = new Thickness(0, 0, 0, 5);
        content.Children.Add(titleText);
        var body = Text(message.Body, 13, "Ink", null, true);
        body.LineHeight = 21;
        content.Children.Add(body);

        var foot = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The "all messages" link's Content is the StackPanel from Label, so the cast holds and a
        // smaller arrow in the Ink colour is appended to it.
        var all = Link($"Все сообщения · {messages.Count}", showAll, size: 12, color: "Ink");
        ((StackPanel)all.Content).Children.Add(new TextBlock { Text = Ui.Arrow, FontFamily = (FontFamily)Application.Current.FindResource("Icons"), FontSize = 11,
            Foreground = B("Ink"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        // The link is docked right and added first; the source line, added last, fills the
        // remaining width on the left.
        DockPanel.SetDock(all, Dock.Right);
        foot.Children.Add(all);
        var source = Text($"{message.Source} · {Day(message.Date)}", 12, "Muted");
        source.VerticalAlignment = VerticalAlignment.Center;
        foot.Children.Add(source);
        content.Children.Add(foot);

        grid.Children.Add(content);
        return new Border
        {
            Child = grid, Padding = new Thickness(19, 18, 19, 18), CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1), Background = B("NoticeBg"), BorderBrush = B("NoticeLine"),
        };
    }

    // Окно «Сообщения»: все сообщения текущего сервера одним списком.
    public static FrameworkElement MessagesList(string serverName, IReadOnlyList<ServerMessage> messages)
    {
        // For an empty list the result holds only the server name.
        var stack = new StackPanel();
        var server = Text(serverName, 13, "Muted");
        server.Margin = new Thickness(0, 0, 0, 18);
        stack.Children.Add(server);
        for (var i = 0; i < messages.Count; i++)
        {
            var message = messages[i];
            // A divider goes before every message except the first, so dividers appear only
            // between messages.
            if (i > 0)
            {
                stack.Children.Add(new Rectangle { Height = 1, Fill = B("Line"), Margin = new Thickness(0, 18, 0, 18) });
            }
            stack.Children.Add(Text($"{message.Source} · {Day(message.Date)}", 12, "Muted"));
            var titleText = Text(message.Title, 15, "Ink", FontWeights.SemiBold, true);
            titleText.Margin = new Thickness(0, 8, 0, 8);
            stack.Children.Add(titleText);
            // Только для чтения, не рамочкой: кроме строк добавить нечего, а прокручивать сообщение подлиннее окна надо.
            stack.Children.Add(new TextBox
            {
                Text = message.Body, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
                Foreground = B("Muted"), FontSize = 14, Padding = new Thickness(0), MinHeight = 0,
            });
        }
        return stack;
    }

    // Адрес сервера, в том числе «dispatcher:555». Конечную косую черту отрезаем, путь не принимаем.
    // Схему тоже отрезаем, но запоминаем: «http://» — единственный способ дотянуться до отладочного сервера.
    public static string? NormalizedAddress(string text)
    {
        var value = text.Trim();
        var scheme = "";
        if (value.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
        {
            // The https prefix is dropped and not remembered, because https is treated as the
            // default.
            value = value[8..];
        }
        else if (value.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
        {
            value = value[7..];
            scheme = "http://";
        }
        // Trailing slashes are cut before validation, so "host/" is accepted as "host".
        value = value.TrimEnd('/');
        // An empty value, whitespace anywhere, or any of / ? # @ \ rejects the address.
        if (value.Length == 0 || value.Any(c => char.IsWhiteSpace(c) || "/?#@\\".Contains(c)))
        {
            return null;
        }
        // Parsing under a fixed https prefix checks the host and optional port with either scheme;
        // on success the remembered scheme is put back in front of the unchanged text.
        return System.Uri.TryCreate($"https://{value}", System.UriKind.Absolute, out var address) && address.Host.Length > 0
            ? scheme + value : null;
    }

    public static string Version
    {
        get
        {
            var version = typeof(Ui).Assembly.GetName().Version;
            return version is null ? "?" : version.Revision > 0 ? $"{version.ToString(3)} ({version.Revision})" : version.ToString(3);
        }
    }

    /// <summary>
    /// The about text is an interpolated raw string, so Version is read each time About is
    /// accessed.
    /// </summary>
    public static string About
        => $"""
        Pribenex {Version}.
        Подключение к рабочим столам по защищённому каналу: пароль Windows хранится на сервере, а не на компьютере.
        """;
}

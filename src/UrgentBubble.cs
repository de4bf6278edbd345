/*
 * Draws the current urgent message from Urgent as a banner at the top of its parent. The whole
 * content is rebuilt on every Urgent.Changed and whenever the parent's width changes. Each Render
 * reads Urgent.Current, Urgent.More and Urgent.Collapsed afresh. The bubble's buttons call
 * Urgent.ToggleCollapsed and Urgent.MarkRead, which raise Changed and so re-render the bubble in
 * its new state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using VdiClient.Core;

namespace VdiClient;

/// Срочное сообщение админа — прибита к верхнему краю окна (под заголовком), не диалог: работу
/// не блокирует. Появляется сразу, меняется в реальном времени (Urgent.Changed), «Понятно» помечает
/// прочитанным. Есть свёрнутый вид (ручка): сообщение убрано вверх, наружу торчит только полоска
/// с глифом и заголовком.
internal sealed class UrgentBubble : Border
{
    public UrgentBubble()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Panel.SetZIndex(this, 50);
        Focusable = false;
        // Subscriptions live only between Loaded and Unloaded because Urgent.Changed is a static
        // event: a handler left attached would keep a removed bubble alive and still rendering.
        Loaded += (_, _) =>
        {
            Urgent.Changed += Render;
            // The parent is looked up here because, while the constructor runs, the element is not
            // yet in a panel.
            if (Parent is FrameworkElement parent) parent.SizeChanged += OnParentResized;
            Render();
        };
        Unloaded += (_, _) =>
        {
            Urgent.Changed -= Render;
            if (Parent is FrameworkElement parent) parent.SizeChanged -= OnParentResized;
        };
    }

    /// Ширину пузыря задаём сами (40% контейнера) — при изменении ширины пересчитываем.
    void OnParentResized(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) Render();
    }

    /// <summary>
    /// Falls back to 1000 while the parent is missing or not yet measured (ActualWidth 0), which
    /// gives a 400 px bubble.
    /// </summary>
    double ContainerWidth => (Parent as FrameworkElement)?.ActualWidth is > 0 and var w ? w : 1000;

    void Render()
    {
        // If Changed is raised off the UI thread, the call is re-queued on the dispatcher instead
        // of touching the element.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(Render); return; }
        var message = Urgent.Current;
        Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        // With no message the bubble is hidden and emptied, and its other properties are left as
        // they were.
        if (message == null) { Child = null; return; }

        // 40% окна, но не уже/шире предела: короткой фразой иначе получается узкая полоска.
        double width = Math.Clamp(ContainerWidth * 0.4, 300, 640);
        // For the width above, a 1200 px container gives 480, 600 gives 240 (raised to 300) and
        // 2000 gives 800 (capped at 640).
        var warning = message.Severity == "warning";
        Background = Ui.B("Panel");
        BorderBrush = Ui.B("Line");
        Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.35 };

        if (Urgent.Collapsed.Contains(message.Id))
        {
            // NaN means Auto, so the tab sizes to its content up to 80% of the expanded width.
            // With width 480 that cap is 384, and the title is trimmed at 336.
            Width = double.NaN;
            MaxWidth = width * 0.8;
            Margin = new Thickness(0);
            // There is no top border and no margin, and only the bottom corners are rounded, so
            // the tab hangs from the top edge.
            BorderThickness = new Thickness(1, 0, 1, 1);
            CornerRadius = new CornerRadius(0, 0, 12, 12);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Ui.Glyph(warning ? Ui.Warning : Ui.Info, 13, warning ? "NoticeIcon" : "Green")
                .With(g => g.Margin = new Thickness(0, 0, 7, 0)));
            row.Children.Add(new TextBlock
            {
                Text = message.Title, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = Ui.B("Ink"), TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = width * 0.7,
            });
            row.Children.Add(new TextBlock { Text = " ▾", Foreground = Ui.B("Muted") });
            var peek = new Button
            {
                Style = (Style)Application.Current.FindResource("Link"),
                Content = row, Focusable = false, Padding = new Thickness(14, 6, 14, 6),
                ToolTip = "Развернуть сообщение",
            };
            peek.Click += (_, _) => Urgent.ToggleCollapsed();
            Child = peek;
            return;
        }

        // The expanded layout must reset every property the collapsed one set, because the same
        // element switches between both states.
        Width = width;
        MaxWidth = double.PositiveInfinity;
        Margin = new Thickness(0, 10, 0, 0);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        var accent = Ui.B(warning ? "NoticeIcon" : "Green");
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // The inner radius of 11 is the outer 12 minus the 1 px border, so the 4 px accent stripe
        // follows the rounded left edge.
        root.Children.Add(new Border { Background = accent, CornerRadius = new CornerRadius(11, 0, 0, 11) });
        var stack = new StackPanel { Margin = new Thickness(14, 8, 10, 12) };
        Grid.SetColumn(stack, 1);
        var header = new DockPanel();
        var collapse = new Button
        {
            Style = (Style)Application.Current.FindResource("Link"),
            Content = new TextBlock { Text = "▴", FontSize = 14 },
            Focusable = false, Padding = new Thickness(8, 0, 8, 0), ToolTip = "Свернуть",
        };
        collapse.Click += (_, _) => Urgent.ToggleCollapsed();
        // The collapse button is added first and docked right; the date line, as the last child,
        // fills the rest of the DockPanel.
        DockPanel.SetDock(collapse, Dock.Right);
        header.Children.Add(collapse);
        header.Children.Add(Ui.Text(
            $"{message.Source} · {message.Date:d MMMM, HH:mm}" +
            (Urgent.More > 0 ? $" · ещё {Urgent.More}" : ""),
            12, "Muted"));
        stack.Children.Add(header);
        stack.Children.Add(Ui.Text(message.Title, 15, "Ink", FontWeights.SemiBold, true)
            .With(t => t.Margin = new Thickness(0, 4, 0, 4)));
        stack.Children.Add(Ui.Text(message.Body, 14, "Ink", wrap: true));
        // MarkRead updates Urgent's list, raises Changed (which rebuilds this bubble) and sends
        // the mark to the server.
        var ok = Ui.Button("Понятно", Urgent.MarkRead, primary: true);
        // A non-focusable button does not take keyboard focus when clicked, leaving focus in the
        // window's content.
        ok.Focusable = false;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(ok);
        root.Children.Add(stack);
        Child = root;
    }
}

using System.Windows;
using System.Windows.Controls;

namespace VdiClient;

/// <summary>
/// Основа всех диалогов: заголовок со значком, поля и низ с кнопками «Отмена» и главным действием.
/// </summary>
internal abstract class FormDialog : Window
{
    /// <summary>Поля диалога.</summary>
    protected StackPanel Fields { get; } = new();

    /// <summary>Низ: слева — кнопки, которые добавит диалог, справа — <see cref="Buttons"/>.</summary>
    protected DockPanel Footer { get; } = new() { LastChildFill = false, Margin = new Thickness(0, 26, 0, 0) };

    /// <summary>«Отмена» и главное действие, по порядку.</summary>
    protected StackPanel Buttons { get; } = new() { Orientation = Orientation.Horizontal };

    /// <summary>
    /// Default button: Enter and a click both reach Submit only through its Click handler, so
    /// disabling it also blocks Enter.
    /// </summary>
    protected Button Primary { get; }

    /// <summary>Знак «идёт работа»; скрыт, пока диалог его не покажет.</summary>
    protected FrameworkElement Working { get; } = new ProgressBar
    {
        IsIndeterminate = true, Width = 48, Height = 4, Visibility = Visibility.Hidden,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
    };

    protected FormDialog(string title, string glyph, string? subtitle, string primary, double width)
    {
        Title = title;
        Width = width;
        // Only the height follows content, so fields added by subclass constructors grow the
        // window while the width stays as passed.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // A resource reference rather than a fixed brush, so a theme switch repaints the
        // background.
        SetResourceReference(BackgroundProperty, "Panel");
        Theme.Attach(this);

        var header = new DockPanel();
        var icon = Ui.IconBox(Ui.Glyph(glyph, 20, "Green").Centered(), true);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 0, 16, 0);
        header.Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, 18, "Ink", FontWeights.SemiBold, true));
        if (subtitle is not null)
            text.Children.Add(Ui.Text(subtitle, 13, "Muted", wrap: true).With(t => t.Margin = new Thickness(0, 4, 0, 0)));
        header.Children.Add(text);

        // IsCancel makes Escape and this button close a dialog shown with ShowDialog, returning
        // false.
        var cancel = new Button
        {
            Content = "Отмена", IsCancel = true, Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)Application.Current.FindResource("Link"),
        };
        Primary = new Button
        {
            Content = primary, IsDefault = true,
            Style = (Style)Application.Current.FindResource("Accent"),
        };
        Primary.Click += (_, _) => Submit();
        Buttons.Children.Add(cancel);
        Buttons.Children.Add(Primary);
        // Both dock right in child order: Buttons take the rightmost slot and Working sits to its
        // left. Subclasses insert left-docked items at index 0 so those stay ahead of these.
        DockPanel.SetDock(Buttons, Dock.Right);
        DockPanel.SetDock(Working, Dock.Right);
        Footer.Children.Add(Buttons);
        Footer.Children.Add(Working);

        var body = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        body.Children.Add(header);
        body.Children.Add(Fields);
        body.Children.Add(Footer);
        Content = body;
    }

    /// <summary>Подпись, поле, подсказка и строка ошибки (скрыта) — в поля диалога.</summary>
    protected (T, TextBlock) Field<T>(string label, T input, string? hint = null) where T : FrameworkElement
    {
        // Every call appends label, input, hint and error line at the end, so fields appear in
        // call order.
        Fields.Children.Add(Ui.Text(label, 13, "Ink", FontWeights.Medium).With(t => t.Margin = new Thickness(0, 18, 0, 6)));
        Fields.Children.Add(input);
        if (hint is not null)
            Fields.Children.Add(Ui.Text(hint, 12, "Muted", wrap: true).With(t => t.Margin = new Thickness(0, 6, 0, 0)));
        // Empty and collapsed, the error line takes no space until ShowError fills it.
        var error = Ui.Text("", 12, "Error", wrap: true);
        error.Margin = new Thickness(0, 6, 0, 0);
        error.Visibility = Visibility.Collapsed;
        Fields.Children.Add(error);
        return (input, error);
    }

    /// <summary>null — ошибки нет; иначе текст под полем и красная рамка поля.</summary>
    protected void ShowError(TextBlock message, Control input, string? text)
    {
        message.Text = text ?? "";
        message.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        input.SetResourceReference(Control.BorderBrushProperty, text is null ? "Line" : "Error");
    }

    /// <summary>Главное действие: кнопка или Enter.</summary>
    protected abstract void Submit();
}

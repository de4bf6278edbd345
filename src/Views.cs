using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using VdiClient.Core;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace VdiClient;

// A two-column grid with 14 px gaps between columns and rows, filled row by row.
internal sealed class UniformGrid2 {
    public Grid Panel { get; } = new();

    private int _count;
    public UniformGrid2() {
        Panel.ColumnDefinitions.Add(new ColumnDefinition());
        Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        Panel.ColumnDefinitions.Add(new ColumnDefinition());
    }

    public void Add(FrameworkElement card) {
        // Two per row; an odd one out stays in the left column.
        int row = _count / 2, column = _count % 2 * 2;
        if (column == 0) {
            // A spacer row goes before every content row but the first, so the card always belongs
            // in the last row definition. For example, the third card (count 2) adds definitions 1
            // and 2 and goes in row 2.
            if (row > 0) Panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            Panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        Grid.SetRow(card, Panel.RowDefinitions.Count - 1);
        Grid.SetColumn(card, column);
        Panel.Children.Add(card);
        _count++;
    }
}

internal static class UiExtensions {
    // Centers the element both ways, so it sizes to its content instead of stretching.
    public static FrameworkElement Centered(this FrameworkElement element) {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }
}

internal sealed class Relay : ICommand {
    private readonly Action _action;
    public Relay(Action action) => _action = action;
    /// <summary>
    /// CanExecute is always true, so the event is never raised and handlers are not kept.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _action();
}

internal sealed record CodeResult(CodeStep Step, string? Message = null);

// The second step at sign-in: a field for the six-digit code from an authenticator app, with a QR
// code, numbered steps and the key for manual entry when the app still has to be linked; pasting
// keeps just the six digits.
internal sealed class SecondFactorDialog : FormDialog {
    private const string Shield = "\uEA18";
    private const string QrGlyph = "\uED14";
    private const string Back = "\uE72B";

    private readonly Func<string, bool, Task<CodeResult>> _submit;
    private readonly TextBox _code;
    private readonly TextBlock _codeMessage;
    private readonly CheckBox? _remember;
    private TextBlock? _secretText;
    private Image? _qr;
    private string? _secret;
    private byte[]? _copied;
    private bool _busy;
    private readonly Button _back;

    // What the caller shows next; there is nothing to report when the code is accepted.
    public string? Note { get; private set; }
    // Whether to show the sign-in page again (otherwise the error stays to retry here).
    public bool Again { get; private set; }

    public SecondFactorDialog(
        LoginChallenge challenge, string login, string rememberDetail, string? note,
        Func<string, bool, Task<CodeResult>> submit)
        : base(challenge.Enroll ? "Привяжите аутентификатор" : "Код из приложения",
            challenge.Enroll ? QrGlyph : Shield,
            challenge.Enroll
                ? "Администратор включил вход с кодом. Один раз привяжите приложение-аутентификатор — дальше при входе понадобится код из него."
                : $"Введите 6 цифр из приложения-аутентификатора для {login}.",
            "Войти", challenge.Enroll ? 660 : 448) {
        _submit = submit;
        UseLayoutRounding = true;

        if (challenge.Enroll)
            Fields.Children.Add(Enrollment(challenge));

        _code = new TextBox {
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 22,
            FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center,
            MaxLength = 6, Padding = new Thickness(8, 6, 8, 6),
        };
        // Input method editors are turned off for the code box, so digits are typed directly.
        InputMethod.SetIsInputMethodEnabled(_code, false);
        // The grouped 123 456 example occupies the code box until the first keystroke.
        var hint = new TextBlock {
            Text = "123 456", FontFamily = _code.FontFamily, FontSize = 22, Foreground = Ui.B("Muted"),
            Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
        };
        var codeBox = new Grid();
        codeBox.Children.Add(_code);
        codeBox.Children.Add(hint);
        // Typed text containing anything but ASCII digits is rejected before it reaches the box.
        // The TextChanged filter below still catches text that arrives another way.
        _code.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        // Pasting is handled here instead of by the text box's own command.
        DataObject.AddPastingHandler(_code, (_, e) => {
            // The paste replaces the whole box instead of inserting at the caret.
            e.CancelCommand();
            // Only the first six digits of the clipboard text are kept; a clipboard with no text
            // leaves the box as it was.
            if (e.DataObject.GetData(DataFormats.UnicodeText) is string text)
                Put(new string(text.Where(char.IsAsciiDigit).Take(6).ToArray()));
        });
        // Anything that isn't a digit is dropped and the code clipped to six digits; the sign-in
        // button is live only for a full code while nothing is being submitted.
        _code.TextChanged += (_, _) => {
            var sixDigits = new string(_code.Text.Where(char.IsAsciiDigit).Take(6).ToArray());
            // Put sets Text, which raises TextChanged again. The second pass takes the else
            // branch, so the hint and the button are updated then.
            if (sixDigits != _code.Text) Put(sixDigits);
            else {
                hint.Visibility = _code.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Working is visible only during a submit, so the button stays off until the
                // answer comes back.
                Primary.IsEnabled = _code.Text.Length == 6 && Working.Visibility != Visibility.Visible;
            }
        };
        var (codeField, message) = Field("Код из приложения", codeBox);
        _codeMessage = message;
        // A note from the caller, such as the reason for showing this dialog again, opens as the
        // field's error.
        if (note is not null) ShowError(_codeMessage, _code, note);

        // Without remembered days there is no checkbox, and the submit always passes false.
        if (challenge.RememberDays > 0) {
            _remember = new CheckBox { Margin = new Thickness(0, 18, 0, 0) };
            var label = new StackPanel();
            label.Children.Add(Ui.Text(RememberText(challenge.RememberDays), 13, "Ink"));
            label.Children.Add(Ui.Text(rememberDetail, 12, "Muted", wrap: true));
            _remember.Content = label;
            Fields.Children.Add(_remember);
        }

        // The first button becomes "Назад", docked on the left of the footer, opposite the
        // sign-in button.
        _back = (Button)Buttons.Children[0];
        Buttons.Children.Remove(_back);
        _back.Content = Ui.Label("Назад", Back);
        _back.Margin = new Thickness(0);
        DockPanel.SetDock(_back, Dock.Left);
        Footer.Children.Insert(0, _back);
        Primary.Content = Ui.Label("Войти", null, true);
        Primary.IsEnabled = false;

        // The code box takes focus, and the QR code is sized for the monitor's scale.
        Loaded += (_, _) => { _code.Focus(); SizeQr(); };
        // The window can't be closed while a code is being submitted.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        // Closing drops the key, the QR code and a copied key still on the clipboard.
        Closed += (_, _) => Forget();
    }

    // The six-digit input box only ever shows a clean digit run.
    private void Put(string digits) {
        _code.Text = digits;
        _code.CaretIndex = digits.Length;
    }

    public static string RememberText(int days) {
        // Russian plural of "день" for the number of days.
        var days10 = days % 10;
        var days100 = days % 100;
        var word = days100 is >= 11 and <= 14 ? "дней"
            : days10 == 1 ? "день"
            : days10 is >= 2 and <= 4 ? "дня"
            : "дней";
        return $"Запомнить это устройство на {days} {word}";
    }

    // The QR code with numbered steps to its right, the key for manual entry and a note below them.
    private FrameworkElement Enrollment(LoginChallenge challenge) {
        // A missing key becomes empty, so Copy does nothing and the key strip shows nothing.
        _secret = challenge.Secret ?? "";
        var pane = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        pane.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pane.ColumnDefinitions.Add(new ColumnDefinition());
        // Malformed rows leave the pane without a QR code; the steps still fill the second column.
        var qrBitmap = QrBitmap(challenge.QrRows);
        if (qrBitmap is not null) {
            _qr = new Image {
                Source = qrBitmap, Width = 200, Height = 200, Stretch = Stretch.Fill,
                SnapsToDevicePixels = true,
            };
            // Nearest-neighbour scaling keeps module edges hard instead of blurring them.
            RenderOptions.SetBitmapScalingMode(_qr, BitmapScalingMode.NearestNeighbor);
            AutomationProperties.SetName(_qr, "QR-код для приложения-аутентификатора");
            pane.Children.Add(new Border {
                Child = _qr, Background = Brushes.White, CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 22, 0),
            });
        }

        var steps = new StackPanel();
        Grid.SetColumn(steps, 1);
        steps.Children.Add(Step(1, "Откройте приложение-аутентификатор: Google Authenticator, Яндекс\u00A0Ключ, «Пароли» на\u00A0iPhone и\u00A0Mac."));
        steps.Children.Add(Step(2, "Отсканируйте QR-код телефоном."));
        steps.Children.Add(Step(3, "Введите 6 цифр, которые покажет приложение."));
        var manual = Ui.Text("Не получается отсканировать — введите ключ вручную (тип — «по времени»).", 12,
            "Muted", wrap: true);
        manual.Margin = new Thickness(0, 10, 0, 8);
        steps.Children.Add(manual);

        var keyStrip = new DockPanel();
        // The handler is attached after creation because it needs the button itself to swap its
        // label.
        var copy = Ui.Link("Скопировать", () => { });
        copy.Click += (_, _) => Copy(copy);
        copy.VerticalAlignment = VerticalAlignment.Center;
        copy.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(copy, Dock.Right);
        keyStrip.Children.Add(copy);
        _secretText = new TextBlock {
            Text = Grouped(_secret),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 15,
            FontWeight = FontWeights.SemiBold, Foreground = Ui.B("Ink"),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        };
        keyStrip.Children.Add(_secretText);
        steps.Children.Add(new Border {
            Child = keyStrip, Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), BorderBrush = Ui.B("Line"), Background = Ui.B("Bg"),
        });

        var note = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var bulb = Ui.Glyph(Ui.Warning, 13, "NoticeIcon");
        bulb.VerticalAlignment = VerticalAlignment.Top;
        bulb.Margin = new Thickness(0, 1, 8, 0);
        DockPanel.SetDock(bulb, Dock.Left);
        note.Children.Add(bulb);
        note.Children.Add(Ui.Text("QR каждый раз новый: если уже начинали привязку, удалите прежнюю запись Pribenex в\u00A0аутентификаторе.", 12,
            "NoticeIcon", wrap: true));
        steps.Children.Add(note);

        pane.Children.Add(steps);
        return pane;
    }

    private static FrameworkElement Step(int n, string text) {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var number = Ui.Text($"{n}.", 13, "Green", FontWeights.SemiBold);
        number.Width = 18;
        DockPanel.SetDock(number, Dock.Left);
        row.Children.Add(number);
        row.Children.Add(Ui.Text(text, 13, "Ink", wrap: true));
        return row;
    }

    // Four characters to the group, as the authenticator app shows them.
    private static string Grouped(string secret) =>
        string.Join(' ', Enumerable.Range(0, (secret.Length + 3) / 4)
            .Select(i => secret.Substring(i * 4, Math.Min(4, secret.Length - i * 4))));

    // The server's QR rows ('0' and '1', from 21 to 177 square) as a grayscale bitmap with a white
    // margin of four modules: black modules on white. Malformed rows give no bitmap.
    private static WriteableBitmap? QrBitmap(IReadOnlyList<string>? rows) {
        // Rows must form a square: every row is as long as the row count.
        if (rows is null or { Count: < 21 or > 177 } || rows.Any(r => r.Length != rows.Count ||
                r.Any(c => c is not ('0' or '1'))))
            return null;
        var side = rows.Count;
        // For example, 21 rows give a 29 × 29 bitmap. Gray8 has one byte per pixel, so the stride
        // is the width.
        var size = side + 8;
        var pixels = new byte[size * size];
        // Every pixel starts white, and only '1' modules are set to 0.
        Array.Fill(pixels, (byte)255);
        for (var y = 0; y < side; y++)
            for (var x = 0; x < side; x++)
                if (rows[y][x] == '1') pixels[(y + 4) * size + x + 4] = 0;
        var bitmap = new WriteableBitmap(size, size, 96, 96, PixelFormats.Gray8, null);
        bitmap.WritePixels(new Int32Rect(0, 0, size, size), pixels, size, 0);
        // Freezing makes the bitmap read-only, so it can be shared with the Image.
        bitmap.Freeze();
        return bitmap;
    }

    // Scales the QR code by a whole number of device pixels per module (at least two), close to
    // 200 px, so the modules stay sharp at the monitor's scale.
    private void SizeQr() {
        if (_qr?.Source is not BitmapSource bitmap) return;
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // At 150% scale with a 29 px bitmap, 200 × 1.5 / 29 ≈ 10.3 rounds to 10. The width is 10 ×
        // 29 / 1.5 ≈ 193 DIP, exactly 290 device pixels.
        var zoom = Math.Max(2, Math.Round(200 * scale / bitmap.PixelWidth));
        _qr.Width = _qr.Height = zoom * bitmap.PixelWidth / scale;
    }

    private void Copy(Button button) {
        if (string.IsNullOrEmpty(_secret)) return;
        try {
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, _secret);
            // Keep the key out of clipboard monitors, clipboard history and the cloud clipboard;
            // if the clipboard can't be set, nothing is copied.
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream([0, 0, 0, 0]));
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream([0, 0, 0, 0]));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream([0, 0, 0, 0]));
            // With true, the data stays on the clipboard after the application exits, which is why
            // the timed wipe and Forget follow up.
            Clipboard.SetDataObject(data, true);
        }
        catch (Exception) { return; }
        // After two minutes the clipboard is cleared if it still holds the key.
        var hash = _copied = SHA256.HashData(Encoding.UTF8.GetBytes(_secret));
        var wipe = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        // Stopping first makes the timer fire once.
        wipe.Tick += (_, _) => { wipe.Stop(); WipeClipboard(hash); };
        wipe.Start();
        button.Content = Ui.Label("Скопировано");
        var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        back.Tick += (_, _) => { back.Stop(); button.Content = Ui.Label("Скопировать"); };
        back.Start();
    }

    // Clears the clipboard only if its text still hashes to the copied key, so anything copied
    // since is kept.
    private static void WipeClipboard(byte[] hash) {
        try {
            // Clipboard access can throw while another process holds it. The wipe is then skipped
            // without an error.
            if (Clipboard.ContainsText() && SHA256.HashData(Encoding.UTF8.GetBytes(Clipboard.GetText()))
                    .AsSpan().SequenceEqual(hash))
                Clipboard.Clear();
        }
        catch (Exception) { }
    }

    protected override async void Submit() {
        // Ignored unless the sign-in button is live and the code is complete, so a code is never
        // sent twice.
        if (!Primary.IsEnabled || _code.Text.Length != 6) return;
        Primary.IsEnabled = false;
        _back.IsEnabled = false;
        // Blocks closing the window until the submit finishes.
        _busy = true;
        Working.Visibility = Visibility.Visible;
        ShowError(_codeMessage, _code, null);
        CodeResult result;
        try {
            result = await _submit(_code.Text, _remember?.IsChecked == true);
        } finally {
            _busy = false;
            _back.IsEnabled = true;
        }
        // Hidden, unlike Collapsed, keeps the indicator's space, so the layout doesn't shift.
        Working.Visibility = Visibility.Hidden;
        // Done closes with true. Again and Retry close with false and pass the message through
        // Note. Any other step keeps the dialog open for a new code.
        switch (result.Step) {
            case CodeStep.Done:
                DialogResult = true;
                break;
            case CodeStep.Again or CodeStep.Retry:
                Again = result.Step == CodeStep.Again;
                Note = result.Message;
                DialogResult = false;
                break;
            default:
                // Clearing raises TextChanged while Working is hidden, so the button stays off
                // until six digits are entered again.
                _code.Clear();
                ShowError(_codeMessage, _code, result.Message);
                _code.Focus();
                break;
        }
    }

    private void Forget() {
        // Clears the key and the QR code from the dialog, the code box, and a copy of the key
        // still on the clipboard.
        if (_secretText is not null) _secretText.Text = "";
        if (_qr is not null) _qr.Source = null;
        _secret = null;
        _code.Clear();
        if (_copied is not null) WipeClipboard(_copied);
    }
}

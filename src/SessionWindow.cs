using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VdiClient.Core;

namespace VdiClient;

/// Окно рабочего места: рабочий стол в окне или на весь экран (один монитор, выбранный
/// или все сразу), клавиатура и мышь уходят в сеанс, панель сверху — флешки, Ctrl+Alt+Del,
/// отключение и ход копирования из удалённого буфера обмена.
internal sealed class SessionWindow : Window
{
    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    const uint MAPVK_VK_TO_VSC_EX = 4;
    const int WM_MOUSEHWHEEL = 0x020E;

    readonly RdpSession _session = new();
    readonly RdpLaunch _launch;
    readonly string _resourceId;
    readonly bool _fullScreen;
    readonly WindowMemory.Rect32? _box;     // физические пиксели: полный экран
    readonly int _boxDpi;
    readonly Image _image = new() { Stretch = Stretch.Fill };
    readonly Grid _root = new() { Background = Brushes.Black };
    readonly Border _connecting;
    readonly TextBlock _status;
    readonly DispatcherTimer _resize = new() { Interval = TimeSpan.FromMilliseconds(400) };
    WriteableBitmap? _bitmap;
    bool _shareOnInsert;
    bool _ime;
    bool _started;
    bool _ended;
    bool _leaving;
    bool _closed;

    public SessionWindow(RdpLaunch launch, string name, bool fullScreen, string resourceId,
        MonitorLayout? layout, DisplayMonitor? monitor)
    {
        _launch = launch;
        _resourceId = resourceId;
        _fullScreen = fullScreen;
        Title = name;
        Background = Brushes.Black;
        Theme.Attach(this);
        var drivesWord = launch.Drives?.Split(',')[0];
        _shareOnInsert = drivesWord is "@volumes" or "@volumes-insert";

        // Куда встаёт окно: рамка раскладки, монитор, основной экран или прошлое место окна.
        if (fullScreen)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            if (layout is not null)
                (_box, _boxDpi) = (Rect(layout.Left, layout.Top, layout.Width, layout.Height), layout.PrimaryDpi);
            else if (monitor is not null)
                (_box, _boxDpi) = (Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height), monitor.Dpi);
            else if (MonitorApi.List().FirstOrDefault(m => m.Primary) is { } primary)
                (_box, _boxDpi) = (Rect(primary.Left, primary.Top, primary.Right - primary.Left, primary.Bottom - primary.Top), primary.Dpi);
            else
                WindowState = WindowState.Maximized;
        }
        else if (WindowMemory.Saved(resourceId) is { } saved)
            _box = saved;
        else
        {
            WindowMemory.SizeFirstTime(this);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        SourceInitialized += (_, _) =>
        {
            if (_box is { } box) WindowMemory.Place(this, box);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(Hook);
        };

        _root.Children.Add(_image);
        _connecting = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0)),
            Child = new TextBlock { Text = "Подключаюсь…", FontSize = 16, Foreground = Brushes.White }.Centered(),
        };
        _root.Children.Add(_connecting);
        _status = Ui.Text("", 12, "Muted");
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Margin = new Thickness(12, 0, 4, 0);
        _status.Visibility = Visibility.Collapsed;
        _root.Children.Add(Bar(name, layout));
        _root.Children.Add(new UrgentBubble());
        Content = _root;

        _session.Connected += () => Dispatcher.BeginInvoke(() => _connecting.Visibility = Visibility.Collapsed);
        _session.LoggedIn += () => Dispatcher.BeginInvoke(() => _connecting.Visibility = Visibility.Collapsed);
        _session.Ended += reason => Dispatcher.BeginInvoke(() => OnEnded(reason));
        _session.PointerChanged += image => Dispatcher.BeginInvoke(() => _image.Cursor = PointerCursor(image));
        _session.ClipboardFiles += files => Dispatcher.BeginInvoke(() =>
            Status(files.Count == 0 ? null : $"В буфере обмена файлов: {files.Count} — можно вставить"));
        _session.ClipboardProgress += (done, total, file, error) => Dispatcher.BeginInvoke(() =>
            Status(error ?? $"Копирую {file}: {Mb(done)} из {Mb(total)} МБ", error is not null));

        Loaded += (_, _) => Start();
        Activated += (_, _) => _session.SyncLocks(Keyboard.IsKeyToggled(Key.Scroll),
            Keyboard.IsKeyToggled(Key.NumLock), Keyboard.IsKeyToggled(Key.CapsLock), false);
        Deactivated += (_, _) => _session.ReleaseAll();
        PreviewKeyDown += (_, e) => OnKey(e, true);
        PreviewKeyUp += (_, e) => OnKey(e, false);
        PreviewTextInput += (_, e) =>
        {
            if (!_ime) return;
            foreach (var rune in e.Text.EnumerateRunes()) _session.Unicode((uint)rune.Value);
            e.Handled = true;
        };
        _image.MouseMove += (_, e) => Move(e.GetPosition(_image));
        _image.MouseDown += (_, e) => { _image.CaptureMouse(); OnButton(e, true); };
        _image.MouseUp += (_, e) => { OnButton(e, false); if (Mouse.LeftButton == MouseButtonState.Released) _image.ReleaseMouseCapture(); };
        _image.MouseWheel += (_, e) => _session.Wheel(true, e.Delta);
        _resize.Tick += (_, _) =>
        {
            _resize.Stop();
            var (width, height, scale) = ClientSize();
            _session.Resize(width, height, scale);
        };
        SizeChanged += (_, _) => { if (_started && !_fullScreen) { _resize.Stop(); _resize.Start(); } };
        CompositionTarget.Rendering += Render;
        Closing += (_, e) =>
        {
            if (!_leaving && _started && !_ended && MessageBox.Show(this,
                    $"Отключиться от «{name}»? Программы на рабочем месте продолжат работать.",
                    "Pribenex", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }
            if (!_fullScreen && WindowMemory.Current(this) is { } rect) WindowMemory.Save(_resourceId, rect);
        };
        Closed += (_, _) =>
        {
            _closed = true;
            CompositionTarget.Rendering -= Render;
            _resize.Stop();
            _session.Dispose();
        };
    }

    /// Выход с сервера или установка обновления: отключиться и закрыть окно без вопросов.
    public void CloseForSignOut()
    {
        _leaving = true;
        _session.Disconnect();
        Close();
    }

    void Start()
    {
        var (width, height, scale) = _fullScreen && _box is { } box
            ? (box.Width, box.Height, _boxDpi * 100 / 96)
            : ClientSize();
        var error = _session.Start(_launch with { Width = width, Height = height, Scale = scale });
        if (error is null)
        {
            _started = true;
            return;
        }
        SupportInfo.LastError = error;
        MessageBox.Show(this, error, "Не удалось подключиться", MessageBoxButton.OK, MessageBoxImage.Warning);
        _leaving = true;
        Dispatcher.BeginInvoke(Close);
    }

    void OnEnded(string? reason)
    {
        if (_closed) return;
        if (reason is not null && reason.StartsWith(RdpSession.Notice, StringComparison.Ordinal))
        {
            Status(reason[RdpSession.Notice.Length..]);
            return;
        }
        _ended = true;
        if (reason is not null)
        {
            SupportInfo.LastError = reason;
            MessageBox.Show(this, reason, "Сеанс прерван", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Close();
    }

    /// Размер клиентской области в физических пикселях и масштаб в процентах.
    (int Width, int Height, int Scale) ClientSize()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return ((int)Math.Round(_root.ActualWidth * dpi.DpiScaleX), (int)Math.Round(_root.ActualHeight * dpi.DpiScaleY),
            (int)Math.Round(dpi.PixelsPerInchX * 100 / 96));
    }

    /// Новое из кадра — в растр, только изменённый прямоугольник.
    void Render(object? sender, EventArgs e)
    {
        var dirty = _session.CopyDirty((width, height) =>
        {
            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            {
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                _image.Source = _bitmap;
            }
            _bitmap.Lock();
            return _bitmap.BackBuffer;
        }, out _, out _, out _);
        if (dirty is not { } d || _bitmap is null) return;
        _bitmap.AddDirtyRect(new Int32Rect(d.x, d.y, d.w, d.h));
        _bitmap.Unlock();
    }

    void OnKey(KeyEventArgs e, bool pressed)
    {
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        _ime = key == Key.ImeProcessed;
        if (_ime) { e.Handled = false; return; }             // текст придёт через TextInput
        if (key == Key.Pause) { if (pressed) _session.Pause(); return; }
        var code = MapVirtualKey((uint)KeyInterop.VirtualKeyFromKey(key), MAPVK_VK_TO_VSC_EX);
        if (code == 0) return;
        _session.Scancode((byte)code, (code & 0xFF00) is 0xE000 or 0xE100, pressed);
    }

    void Move(Point point)
    {
        if (_image.ActualWidth <= 0 || _image.ActualHeight <= 0) return;
        _session.MouseMove((int)(point.X * _session.DesktopWidth / _image.ActualWidth),
            (int)(point.Y * _session.DesktopHeight / _image.ActualHeight));
    }

    // Номер кнопки — как в MouseButton: левая 0, средняя 1, правая 2, X1 3, X2 4.
    void OnButton(MouseButtonEventArgs e, bool pressed)
    {
        Move(e.GetPosition(_image));
        _session.MouseButton((int)e.ChangedButton, pressed);
        e.Handled = true;
    }

    nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WM_MOUSEHWHEEL && _image.IsMouseOver)
        {
            _session.Wheel(false, (short)((long)wParam >> 16));
            handled = true;
        }
        return 0;
    }

    /// Панель сеанса: у верхнего края, в раскладке на все мониторы — над основным экраном.
    FrameworkElement Bar(string name, MonitorLayout? layout)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Ui.Text(name, 13, "Ink", FontWeights.SemiBold).With(t =>
        {
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(6, 0, 10, 0);
        }));
        var volumes = Ui.Link("Флешки", () => { }, Ui.Folder, 12, "Ink");
        volumes.Click += (_, _) => VolumesMenu(volumes).IsOpen = true;
        row.Children.Add(volumes);
        row.Children.Add(Ui.Link("Ctrl+Alt+Del", _session.CtrlAltDel, Ui.Key, 12, "Ink"));
        row.Children.Add(Ui.Link("Отключиться", _session.Disconnect, Ui.Close, 12, "Ink"));
        row.Children.Add(_status);
        var bar = new Border
        {
            Child = row, Background = Ui.B("Panel"), BorderBrush = Ui.B("Line"),
            BorderThickness = new Thickness(1, 0, 1, 1), CornerRadius = new CornerRadius(0, 0, 9, 9),
            Padding = new Thickness(8, 3, 8, 3), Opacity = 0.94,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        };
        Panel.SetZIndex(bar, 40);
        // Полоса верхнего края основного экрана, не закрытая экраном выше.
        if (layout?.Screens.FirstOrDefault(s => s.Left == 0 && s.Top == 0) is { Width: > 0 } primary
            && ScreenEdges.TopEdges(layout.Screens).FirstOrDefault(e => e.Screen == primary) is { Width: > 0 } edge)
        {
            var scale = layout.PrimaryDpi / 96.0;
            return new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness((edge.Left - layout.Left) / scale, (edge.Top - layout.Top) / scale, 0, 0),
                Width = edge.Width / scale, Children = { bar },
            }.With(g => Panel.SetZIndex(g, 40));
        }
        return bar;
    }

    ContextMenu VolumesMenu(UIElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target };
        var list = _session.Volumes() ?? [];
        foreach (var volume in list)
        {
            var item = new MenuItem { Header = volume.Name, IsCheckable = true, IsChecked = volume.Shared, ToolTip = volume.Path };
            item.Click += (_, _) => item.IsChecked = _session.ShareVolume(volume.Path, !volume.Shared) ? !volume.Shared : volume.Shared;
            menu.Items.Add(item);
        }
        if (list.Count == 0) menu.Items.Add(new MenuItem { Header = "Флешек нет", IsEnabled = false });
        menu.Items.Add(new Separator());
        var onInsert = new MenuItem { Header = "Подключать при вставке", IsCheckable = true, IsChecked = _shareOnInsert };
        onInsert.Click += (_, _) => { _shareOnInsert = !_shareOnInsert; _session.ShareOnInsert(_shareOnInsert); };
        menu.Items.Add(onInsert);
        return menu;
    }

    void Status(string? text, bool error = false)
    {
        _status.Text = text ?? "";
        _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Muted");
        _status.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0");

    static WindowMemory.Rect32 Rect(int left, int top, int width, int height)
        => new() { Left = left, Top = top, Right = left + width, Bottom = top + height };

    /// Указатель рабочего места: null — обычная стрелка, скрытый — никакого.
    static Cursor PointerCursor(PointerImage? image)
    {
        if (image is null) return Cursors.Arrow;
        if (image.IsHidden) return Cursors.None;
        // Файл .cur в памяти: 32-битный BGRA снизу вверх и пустая маска AND.
        int width = image.Width, height = image.Height, mask = (width + 31) / 32 * 4 * height;
        int size = 40 + width * height * 4 + mask;
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            w.Write((short)0); w.Write((short)2); w.Write((short)1);
            w.Write((byte)width); w.Write((byte)height); w.Write((byte)0); w.Write((byte)0);
            w.Write((short)image.HotspotX); w.Write((short)image.HotspotY); w.Write(size); w.Write(22);
            w.Write(40); w.Write(width); w.Write(height * 2); w.Write((short)1); w.Write((short)32);
            w.Write(0); w.Write(width * height * 4 + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            for (var y = height - 1; y >= 0; y--) w.Write(image.Bgra, y * width * 4, width * 4);
            w.Write(new byte[mask]);
        }
        stream.Position = 0;
        return new Cursor(stream);
    }
}

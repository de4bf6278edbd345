using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VdiClient.Core;

/// <summary>То, что нужно для запуска RDP-сеанса.</summary>
public sealed record RdpLaunch(
    string Target,
    string User,
    string Domain,
    string Password,
    int Width,
    int Height,
    int Scale,
    string GatewayUrl,
    string Ticket,
    bool Clipboard = true,
    string? LogFile = null,
    string? Drives = null,
    string? Monitors = null,
    bool ViaGateway = false);

/// <summary>Том сеанса: имя, локальный путь и флаг «расшарен».</summary>
public sealed record VolumeInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("shared")] bool Shared);

/// <summary>
/// Один активный RDP-сеанс. Буфер кадра держим тут; ядро присылает в него
/// обновления через колбэки.
/// </summary>
public sealed class RdpSession : IDisposable
{
    /// <summary>
    /// Zero means the session was never started or is already disposed. Every public call checks it
    /// first.
    /// </summary>
    private nint _handle;
    /// <summary>
    /// Lets the static callbacks find this instance through ctx. It is freed in OnRelease, or in
    /// Start when no session was created.
    /// </summary>
    private GCHandle _self;
    /// <summary>
    /// Guards the pixels, size and dirty rectangle. The callbacks write from the core's thread,
    /// while CopyDirty reads from the caller's thread.
    /// </summary>
    private readonly object _lock = new();
    private byte[] _pixels = Array.Empty<byte>();
    private int _width, _height;
    /// <summary>
    /// An empty dirty rectangle is left = top = int.MaxValue and right = bottom = 0, so the first
    /// Min and Max calls replace it.
    /// </summary>
    private int _dirtyLeft = int.MaxValue, _dirtyTop = int.MaxValue, _dirtyRight, _dirtyBottom;
    private bool _sizeChanged;

    /// <summary>Префикс причины разрыва, которая является уведомлением.</summary>
    public const string Notice = "\u0001";

    public event Action? Connected;
    public event Action? LoggedIn;
    /// <summary>null — отключение, результат которого уже озвучен через UI;
    /// строка с префиксом "\u0001" — уведомление, которое UI показывает, но не удаляет вкладку.
    /// Остальное — сама причина разрыва.</summary>
    public event Action<string?>? Ended;
    /// <summary>null для неизвестного указателя — UI возвращает системный вид.</summary>
    public event Action<PointerImage?>? PointerChanged;
    public event Action<List<string>>? ClipboardFiles;
    public event Action<long, long, string?, string?>? ClipboardProgress;

    public int DesktopWidth { get { lock (_lock) return _width; } }
    public int DesktopHeight { get { lock (_lock) return _height; } }

    /// <summary>Запустить сеанс. null — запущен, иначе текст ошибки ядра.</summary>
    public unsafe string? Start(RdpLaunch launch)
    {
        _self = GCHandle.Alloc(this);
        var callbacks = new Native.Callbacks
        {
            Ctx = GCHandle.ToIntPtr(_self),
            OnFrame = &OnFrame,
            OnPointer = &OnPointer,
            OnEvent = &OnEvent,
            OnRelease = &OnRelease,
            OnUpdate = &OnUpdate,
        };
        // Пароль уходит отдельно, не в JSON конфигурации.
        var config = JsonSerializer.Serialize(launch with { Password = "" });
        _handle = Native.vdi_session_start(Encoding.UTF8.GetBytes(config + "\0"),
            Encoding.UTF8.GetBytes(launch.Password + "\0"), callbacks, out var error);
        if (_handle != 0) return null;
        // No session exists, so the handle is released here.
        _self.Free();
        return Native.TakeString(error) ?? "сеанс не запущен";
    }

    /// <summary>Нажатие/отпускание клавиши. extended — расширенный набор (со стрелками и т.п.).</summary>
    public void Scancode(byte code, bool extended, bool pressed)
    {
        if (_handle != 0) Native.Scancode(_handle, code, extended, pressed);
    }

    /// <summary>Прислать хосту состояние блокировок вместо их нажатия.</summary>
    public void SyncLocks(bool scroll, bool num, bool caps, bool kana)
    {
        if (_handle != 0) Native.SyncLocks(_handle, scroll, num, caps, kana);
    }

    /// <summary>Клавиша PAUSE/Break.</summary>
    public void Pause()
    {
        if (_handle != 0) Native.Pause(_handle);
    }

    /// <summary>Ввод произвольного символа Unicode.</summary>
    public void Unicode(uint codepoint)
    {
        if (_handle != 0) Native.Unicode(_handle, codepoint);
    }

    /// <summary>Координаты в 16-битных единицах экрана хоста (0..65535).</summary>
    public void MouseMove(int x, int y)
    {
        // Clamping before the ushort cast pins out-of-range values to the edge instead of wrapping
        // them: -5 becomes 0, and 70000 becomes 65535.
        if (_handle != 0) Native.MouseMove(_handle, (ushort)Math.Clamp(x, 0, 65535), (ushort)Math.Clamp(y, 0, 65535));
    }

    public void MouseButton(int button, bool pressed)
    {
        if (_handle != 0) Native.MouseButton(_handle, button, pressed);
    }

    /// <summary>vertical=true — вертикальная прокрутка, иначе — горизонтальная.
    /// Знак units — направление.</summary>
    public void Wheel(bool vertical, int units)
    {
        // 40000 units become 32767, not a wrapped negative value.
        if (_handle != 0) Native.Wheel(_handle, vertical, (short)Math.Clamp(units, short.MinValue, short.MaxValue));
    }

    /// <summary>Перезапросить канал display на новый размер и масштаб без нарушения подключения.</summary>
    public void Resize(int width, int height, int scale)
    {
        // The values are cast without clamping, so callers keep width and height within 0..65535.
        if (_handle != 0) Native.Resize(_handle, (ushort)width, (ushort)height, (uint)scale);
    }

    /// <summary>Послать хосту Ctrl+Alt+Del.</summary>
    public void CtrlAltDel()
    {
        if (_handle != 0) Native.CtrlAltDel(_handle);
    }

    /// <summary>Сбросить залипшие модификаторы и кнопки на хосте. Зовут, когда
    /// окно теряет фокус: окно перехватывает первое нажатие после активации, и при быстрой
    /// комбинации пары отпусканий приходят без пар — Ctrl на хосте остаётся залипшим.</summary>
    public void ReleaseAll()
    {
        if (_handle != 0) Native.ReleaseAll(_handle);
    }

    /// <summary>Разорвать сеанс.</summary>
    public void Disconnect()
    {
        if (_handle != 0) Native.Disconnect(_handle);
    }

    /// <summary>Тома этого сеанса; локальные пути к ним замапит хост.</summary>
    public List<VolumeInfo>? Volumes()
    {
        if (_handle == 0) return null;
        string? json = Native.TakeString(Native.Volumes(_handle));
        return json is null ? null : JsonSerializer.Deserialize<List<VolumeInfo>>(json);
    }

    /// <summary>Расшарить или убрать том path; false — такого тома нет
    /// или сеанс закрыт.</summary>
    public bool ShareVolume(string path, bool share)
    {
        return _handle != 0 && Native.ShareVolume(_handle, path, share);
    }

    /// <summary>Включить или выключить расшаривание накопителей при вставке в этом сеансе.</summary>
    public void ShareOnInsert(bool on)
    {
        if (_handle != 0) Native.ShareOnInsert(_handle, on);
    }

    public void Dispose()
    {
        // A second call does nothing. The GCHandle is not freed here; OnRelease frees it.
        if (_handle == nint.Zero) return;
        Native.Free(_handle);
        _handle = nint.Zero;
    }

    /// <summary>Копирует изменённую область кадра в растр: target(width, height)
    /// возвращает указатель на его память нужного размера; null — изменений
    /// нет. resized — размер сменился между вызовами.</summary>
    public unsafe (int x, int y, int w, int h)? CopyDirty(Func<int, int, nint> target, out bool resized, out int width, out int height)
    {
        lock (_lock)
        {
            // The resize flag is reported and cleared even when there is nothing to copy.
            resized = _sizeChanged;
            _sizeChanged = false;
            width = _width;
            height = _height;
            if (_dirtyRight <= _dirtyLeft || _dirtyBottom <= _dirtyTop || _width == 0) return null;
            int x = _dirtyLeft, y = _dirtyTop, w = _dirtyRight - _dirtyLeft, h = _dirtyBottom - _dirtyTop;
            // target gets the full desktop size. The copy assumes its memory holds width*height*4
            // bytes with a row stride of width*4. Example: row 10, x 5, width 1920 gives the
            // offset (10*1920+5)*4 = 76820.
            nint dst = target(_width, _height);
            if (dst != nint.Zero)
            {
                fixed (byte* src = _pixels)
                    for (int row = y; row < y + h; row++)
                    {
                        long offset = ((long)row * _width + x) * 4;
                        Buffer.MemoryCopy(src + offset, (void*)(dst + (nint)offset), (long)w * 4, (long)w * 4);
                    }
            }
            // The rectangle is reset even when target returned zero, so that region is not offered
            // again.
            _dirtyLeft = _dirtyTop = int.MaxValue;
            _dirtyRight = _dirtyBottom = 0;
            return (x, y, w, h);
        }
    }

    private unsafe void ApplyUpdate(uint* px, int x, int y, int w, int h, int dw, int dh)
    {
        lock (_lock)
        {
            // сменилось разрешение хоста — перевыделяем буфер
            if (dw != _width || dh != _height)
            {
                _width = dw;
                _height = dh;
                _pixels = new byte[dw * dh * 4];
                _sizeChanged = true;
                _dirtyLeft = _dirtyTop = int.MaxValue;
                _dirtyRight = _dirtyBottom = 0;
            }
            // An update that does not fit the current desktop is dropped whole.
            if (x + w > _width || y + h > _height) return;
            fixed (byte* dst = _pixels)
                for (int row = 0; row < h; row++)
                    Buffer.MemoryCopy(px + row * w, dst + ((long)(y + row) * _width + x) * 4, (long)w * 4, (long)w * 4);
            // The dirty area grows as a bounding box. Example: updates at (0,0,10,10) and
            // (100,50,20,20) give left 0, top 0, right 120, bottom 70.
            _dirtyLeft = Math.Min(_dirtyLeft, x);
            _dirtyTop = Math.Min(_dirtyTop, y);
            _dirtyRight = Math.Max(_dirtyRight, x + w);
            _dirtyBottom = Math.Max(_dirtyBottom, y + h);
        }
    }

    /// <summary>
    /// A whole frame is handled as one update that covers the full desktop.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnFrame(nint ctx, uint* pixels, ushort width, ushort height)
        => From(ctx).ApplyUpdate(pixels, 0, 0, width, height, width, height);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnUpdate(nint ctx, uint* pixels, ushort x, ushort y, ushort w, ushort h, ushort dw, ushort dh)
        => From(ctx).ApplyUpdate(pixels, x, y, w, h, dw, dh);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnPointer(nint ctx, int kind, byte* rgba, ushort width, ushort height, ushort hx, ushort hy)
    {
        // A bitmap of zero size counts as unknown, which gives null and the system cursor. ToArray
        // copies the bytes out of the core's buffer.
        PointerImage? image = kind switch
        {
            Native.PointerHidden => PointerImage.Hidden,
            Native.PointerBitmap when width > 0 && height > 0 => new PointerImage(new ReadOnlySpan<byte>(rgba, width * height * 4).ToArray(), width, height, hx, hy),
            _ => null,
        };
        From(ctx).PointerChanged?.Invoke(image);
    }

    /// <summary>kind — код события ядра. Вызывается из потока ядра —
    /// шелл переносит события в UI-поток.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnEvent(nint ctx, int kind, byte* text)
    {
        var session = From(ctx);
        // text may be a null pointer, which gives a null message.
        string? message = Marshal.PtrToStringUTF8((nint)text);
        switch (kind)
        {
            case Native.EventConnected: session.Connected?.Invoke(); break;
            case Native.EventLoginComplete: session.LoggedIn?.Invoke(); break;
            // пустая причина или отключение пользователем — null, иначе уведомление с префиксом Notice
            case Native.EventTerminated when session.Ended is not null: session.Ended(message is null or "" or "user initiated disconnect" ? null : Notice + message); break;
            // A failure always ends the session with some reason. An empty message gets the
            // generic one.
            case Native.EventFailed: session.Ended?.Invoke(string.IsNullOrEmpty(message) ? "сеанс прерван" : message); break;
            // JSON {"files":[...]} — список файлов из удалённого буфера обмена
            case Native.EventClipboardFiles when message is not null:
                // Errors are logged, not thrown, because an exception must not leave an
                // UnmanagedCallersOnly method.
                try
                {
                    using var json = JsonDocument.Parse(message);
                    // GetString gives null for JSON null elements, so the list may contain nulls.
                    var files = json.RootElement.GetProperty("files").EnumerateArray()
                        .Select(f => f.GetString()).ToList();
                    session.ClipboardFiles?.Invoke(files);
                }
                catch (Exception ex) { Log.Info($"буфер: список файлов не разобран: {ex.Message}"); }
                break;
            // JSON {"done","total","name"} — ход копирования файлов; {"error"} — ошибка копирования
            case Native.EventClipboardProgress when message is not null:
                try
                {
                    using var json = JsonDocument.Parse(message);
                    var root = json.RootElement;
                    if (root.TryGetProperty("error", out var err)) session.ClipboardProgress?.Invoke(0, 0, null, err.GetString());
                    else session.ClipboardProgress?.Invoke(root.GetProperty("done").GetInt64(),
                                                           root.GetProperty("total").GetInt64(),
                                                           root.TryGetProperty("name", out var fn) && fn.ValueKind == JsonValueKind.String ? fn.GetString() : null,
                                                           null);
                }
                catch (Exception ex) { Log.Info($"буфер: ход копирования не разобран: {ex.Message}"); }
                break;
        }
    }

    private static RdpSession From(nint ctx) => (RdpSession)GCHandle.FromIntPtr(ctx).Target!;

    // Ядро больше не тронет ctx — освобождаем GCHandle.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnRelease(nint ctx)
    {
        // The handle is freed only if it is still allocated.
        var self = GCHandle.FromIntPtr(ctx);
        if (self.IsAllocated) self.Free();
    }
}

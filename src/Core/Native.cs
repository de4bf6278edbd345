/*
 * Declares the entry points of the native vdi_core library that runs a remote session, plus the
 * constants and callback table that cross the boundary. Most calls take the nint session handle
 * that vdi_session_start returns. Strings returned by the core are copied and released through
 * TakeString, while strings sent to it go as UTF-8 byte arrays.
 */
using System.Runtime.InteropServices;

namespace VdiClient.Core;

static partial class Native
{
    public const int EventConnected = 1, EventLoginComplete = 2, EventTerminated = 3,
        EventFailed = 4, EventClipboardFiles = 6, EventClipboardProgress = 7;

    // Pointer kinds as the core reports them.
    public const int PointerDefault = 0, PointerHidden = 1, PointerBitmap = 2;

    /// <summary>
    /// The runtime adds the platform's file prefix and extension when resolving this name.
    /// </summary>
    private const string Lib = "vdi_core";

    /// <summary>
    /// Passed by value to vdi_session_start, so field order and types must match the core's own
    /// callback table; every entry is an unmanaged Cdecl function pointer.
    /// </summary>
    public struct Callbacks
    {
        public nint Ctx;

        public unsafe delegate* unmanaged[Cdecl]<nint, uint*, ushort, ushort, void> OnFrame;
        public unsafe delegate* unmanaged[Cdecl]<nint, int, byte*, ushort, ushort,
            ushort, ushort, void> OnPointer;
        public unsafe delegate* unmanaged[Cdecl]<nint, int, byte*, void> OnEvent;
        public unsafe delegate* unmanaged[Cdecl]<nint, void> OnRelease;
        public unsafe delegate* unmanaged[Cdecl]<nint, uint*, ushort, ushort,
            ushort, ushort, ushort, ushort, void> OnUpdate;
    }

    [LibraryImport(Lib, EntryPoint = "vdi_session_pause")]
    public static partial void Pause(nint session);

    [LibraryImport(Lib, EntryPoint = "vdi_session_unicode")]
    public static partial void Unicode(nint session, uint codepoint);

    /// <summary>
    /// Coordinates are unsigned 16-bit, so they range from 0 to 65535.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "vdi_session_mouse_move")]
    public static partial void MouseMove(nint session, ushort x, ushort y);

    [LibraryImport(Lib, EntryPoint = "vdi_session_resize")]
    public static partial void Resize(nint session, ushort width, ushort height, uint scale);

    [LibraryImport(Lib, EntryPoint = "vdi_session_ctrl_alt_del")]
    public static partial void CtrlAltDel(nint session);

    [LibraryImport(Lib, EntryPoint = "vdi_session_release_all")]
    public static partial void ReleaseAll(nint session);

    [LibraryImport(Lib, EntryPoint = "vdi_session_disconnect")]
    public static partial void Disconnect(nint session);

    [LibraryImport(Lib, EntryPoint = "vdi_session_free")]
    public static partial void Free(nint session);

    [LibraryImport(Lib, EntryPoint = "vdi_session_volumes")]
    public static partial nint Volumes(nint session);

    [LibraryImport(Lib, EntryPoint = "vdi_string_free")]
    public static partial void StringFree(nint text);

    /// <summary>
    /// Only the message carries a length; key and signature have none, and Ed25519 fixes them at 32
    /// and 64 bytes, so the arrays are expected to be exactly those sizes.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "vdi_verify_ed25519")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool VerifyEd25519(byte[] key, byte[] message, nuint messageLength,
        byte[] signature);

    /// <summary>
    /// Each bool in these imports crosses as a single byte (U1), matching a one-byte native bool
    /// instead of a four-byte BOOL.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "vdi_session_scancode")]
    public static partial void Scancode(nint session, byte code,
        [MarshalAs(UnmanagedType.U1)] bool extended, [MarshalAs(UnmanagedType.U1)] bool pressed);

    [LibraryImport(Lib, EntryPoint = "vdi_session_sync_locks")]
    public static partial void SyncLocks(nint session,
        [MarshalAs(UnmanagedType.U1)] bool scroll, [MarshalAs(UnmanagedType.U1)] bool num,
        [MarshalAs(UnmanagedType.U1)] bool caps, [MarshalAs(UnmanagedType.U1)] bool kana);

    [LibraryImport(Lib, EntryPoint = "vdi_session_mouse_button")]
    public static partial void MouseButton(nint session, int button,
        [MarshalAs(UnmanagedType.U1)] bool pressed);

    [LibraryImport(Lib, EntryPoint = "vdi_session_wheel")]
    public static partial void Wheel(nint session,
        [MarshalAs(UnmanagedType.U1)] bool vertical, short units);

    [LibraryImport(Lib, EntryPoint = "vdi_session_share_on_insert")]
    public static partial void ShareOnInsert(nint session,
        [MarshalAs(UnmanagedType.U1)] bool on);

    /// <summary>Путь уходит в ядро строкой UTF-8 с нулём в конце.</summary>
    public static bool ShareVolume(nint session, string path, bool share)
        => vdi_session_share_volume(session, System.Text.Encoding.UTF8.GetBytes(path + "\0"), share);

    /// <summary>
    /// Takes ownership of a string allocated by the core: the text is copied into a managed string
    /// and the native buffer is released with StringFree, so the pointer must not be used or freed
    /// again afterwards. A zero pointer returns null without calling StringFree.
    /// </summary>
    public static string? TakeString(nint text)
    {
        if (text == 0)
        {
            return null;
        }
        var value = Marshal.PtrToStringUTF8(text);
        StringFree(text);
        return value;
    }

    /// <summary>
    /// Neither byte array has a length argument, and error is returned through an out pointer.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial nint vdi_session_start(byte[] configJson, byte[] password,
        Callbacks callbacks, out nint error);

    /// <summary>
    /// Called through ShareVolume, which builds the path bytes.
    /// </summary>
    [LibraryImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool vdi_session_share_volume(nint session, byte[] path,
        [MarshalAs(UnmanagedType.U1)] bool share);
}

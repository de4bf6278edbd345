/*
 * Starts RdpSession from a fixed RdpLaunch and checks what the session window relies on: Start
 * returns null when it succeeds, LoggedIn arrives within five seconds, CopyDirty fills a buffer
 * the caller supplies, drive folders come back as volumes, and Disconnect raises Ended with no
 * reason.
 */
using VdiClient.Core;

namespace VdiClient.Tests;

/// RdpSession через ядро-заглушку, как его запускает окно сеанса.
public class SessionTests
{
    /// <summary>
    /// Only drives, width and height vary. The 64 by 48 size fixes the 64*48*4-byte buffer used by
    /// the first test.
    /// </summary>
    static RdpLaunch Launch(string? drives = null, int width = 64, int height = 48)
        => new("ws-1", "vdi", "", "secret", width, height, 100, "ws://127.0.0.1/gateway", "ticket", true, null, drives, null, true);

    [Fact]
    public void StartConnectsAndTheFirstCopyTakesTheWholeFrame()
    {
        using var session = new RdpSession();
        using var loggedIn = new ManualResetEventSlim();
        var connected = false;
        session.Connected += () => connected = true;
        session.LoggedIn += () => loggedIn.Set();
        Assert.Null(session.Start(Launch()));
        Assert.True(loggedIn.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(connected);

        var pixels = new byte[64 * 48 * 4];
        (int x, int y, int w, int h)? dirty = null;
        // Frames arrive asynchronously, so this polls up to 100 times at 20 ms, about two seconds
        // in all.
        for (var i = 0; i < 100 && dirty is null; i++, Thread.Sleep(20))
            unsafe
            {
                fixed (byte* target = pixels)
                {
                    var address = (nint)target;
                    // The callback receives the frame size and returns the buffer's address only
                    // when the size fits 4 bytes per pixel; otherwise it returns 0.
                    dirty = session.CopyDirty((w, h) => w * h * 4 == pixels.Length ? address : 0, out _, out _, out _);
                }
            }
        Assert.Equal((0, 0, 64, 48), dirty);
        Assert.Equal([0x5E, 0x7D, 0x2E, 0xFF], pixels[^4..]);
        // With nothing new since the last copy, the call returns null and reports no resize.
        Assert.Null(session.CopyDirty((_, _) => 0, out var resized, out _, out _));
        Assert.False(resized);
    }

    [Fact]
    public void VolumesAreTheDrivesFolders()
    {
        using var session = new RdpSession();
        // Each name=path item after the first becomes a volume that starts out shared; a name may
        // contain spaces and quotes.
        Assert.Null(session.Start(Launch("@volumes-manual,Документы=/home/anna/Документы,Проект \"Б\"=/srv/b")));
        var volumes = session.Volumes()!;
        Assert.Equal([new VolumeInfo("Документы", "/home/anna/Документы", true), new VolumeInfo("Проект \"Б\"", "/srv/b", true)], volumes);
        Assert.True(session.ShareVolume("/srv/b", false));
        Assert.False(session.Volumes()![1].Shared);
        // A path that matches no volume returns false.
        Assert.False(session.ShareVolume("/srv/unknown", true));
    }

    [Fact]
    public void DisconnectEndsWithNoReason()
    {
        using var session = new RdpSession();
        var ended = new List<string?>();
        session.Ended += ended.Add;
        Assert.Null(session.Start(Launch()));
        session.Disconnect();
        Assert.Equal([null], ended);
        // После on_release ядро больше не зовёт колбэки: иначе процесс падает.
        session.Resize(640, 480, 100);
    }
}

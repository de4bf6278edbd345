namespace VdiClient.Core;

/// <summary>Образ указателя, полученный от RDP-сервера в RGBA и хранимый в BGRA.</summary>
public sealed class PointerImage
{
    /// <summary>Курсор скрыт.</summary>
    public static readonly PointerImage Hidden = new([], 0, 0, 0, 0);

    public byte[] Bgra { get; }
    public int Width { get; }
    public int Height { get; }
    public int HotspotX { get; }
    public int HotspotY { get; }

    /// <summary>width == 0 — курсор скрыт.</summary>
    public bool IsHidden => Width == 0;

    /// <summary>
    /// If the length isn't a multiple of four, the last one to three bytes stay unswapped.
    /// </summary>
    public PointerImage(byte[] rgba, int width, int height, int hotspotX, int hotspotY)
    {
        // RGBA переставляются в BGRA — формат кадра шелла, как у PixelFormats.Bgra32.
        for (int i = 0; i + 3 < rgba.Length; i += 4)
            (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
        // The swap runs in place, so Bgra is the caller's array, which now holds BGRA and must not
        // be read again as RGBA.
        Bgra = rgba;
        Width = width;
        Height = height;
        HotspotX = hotspotX;
        HotspotY = hotspotY;
    }
}

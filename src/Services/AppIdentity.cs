/*
 * Resolves a friendly display name and an icon for a process name, using the executable path
 * recorded by Remember in VelrelorState.I.AppPaths. GetAsync runs the lookup on the thread pool
 * and stores the result in Cache under the process name combined with L.Lang, and Cached reads
 * that store without resolving anything. On Windows the name comes from the executable's version
 * resource and the icon from its first icon resource. On Linux both come from parsed .desktop
 * launcher files and icon-theme folders. Otherwise, or when nothing matches, the result is
 * Pretty(name) with no icon.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ServiceLib.Common;
using static ServiceLib.Satra.UsageModel;

namespace v2rayN.Desktop.Velrelor.Services;

public static class AppIdentity
{
    /// <summary>
    /// Icon is null whenever no usable PNG or Windows icon was found.
    /// </summary>
    public record Info(string Name, Bitmap? Icon);

    /// <summary>
    /// Keys are "name|L.Lang" and compare ignoring case, so "Chrome|en" and "chrome|en" share one
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, Info> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parsed launcher entries and the L.Lang value they were built for; both stay null until the
    /// first Linux lookup.
    /// </summary>
    private static List<DesktopEntry>? _desktop;
    private static string? _desktopLang;

    // Last-seen path per process name wins; the map is capped by clearing it.
    public static void Remember(string name, string path)
    {
        // An empty name or path is ignored and leaves the map unchanged.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
        {
            return;
        }
        lock (VelrelorState.I.AppPaths)
        {
            // An unchanged path returns early, so repeated reports of the same process never
            // trigger the clear below.
            if (VelrelorState.I.AppPaths.TryGetValue(name, out var c) && c == path)
            {
                return;
            }
            // The clear runs only when the map already holds 401 entries and a new or changed path
            // arrives; afterwards the map holds just that one entry.
            if (VelrelorState.I.AppPaths.Count > 400)
            {
                VelrelorState.I.AppPaths.Clear();
            }
            VelrelorState.I.AppPaths[name] = path;
        }
    }

    /// <summary>
    /// Returns null until GetAsync has finished for this name under the current L.Lang.
    /// </summary>
    public static Info? Cached(string name)
    {
        lock (Cache)
        {
            return Cache.GetValueOrDefault(name + "|" + L.Lang);
        }
    }

    /// <summary>
    /// The lock is not held during Resolve, so two concurrent calls for the same key can both
    /// resolve, and the later write wins.
    /// </summary>
    public static Task<Info> GetAsync(string name) => Task.Run(() =>
    {
        var key = name + "|" + L.Lang;
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var hit))
            {
                return hit;
            }
        }
        Info info;
        try
        {
            info = Resolve(name);
        }
        catch (Exception ex)
        {
            // The fallback is cached like a real result, so a failed lookup is not retried for
            // this key.
            Logging.SaveLog("satra appid", ex);
            info = new(Pretty(name), null);
        }
        lock (Cache)
        {
            Cache[key] = info;
        }
        return info;
    });

    private static Info Resolve(string name)
    {
        string? path;
        // This locks the same dictionary object as Remember, so the read never overlaps a write or
        // a clear.
        lock (VelrelorState.I.AppPaths)
        {
            path = VelrelorState.I.AppPaths.GetValueOrDefault(name);
        }
        if (OperatingSystem.IsWindows())
        {
            // Pretty(name) stays the result when there is no recorded path, the file is gone, or
            // neither version string fits.
            var nice = Pretty(name);
            Bitmap? icon = null;
            if (path is not null && File.Exists(path))
            {
                var vi = FileVersionInfo.GetVersionInfo(path);
                // FileDescription is the friendly name ("Chrome", "Spotify", "SumatraPDF"); fall back to
                // ProductName when it is empty or overlong.
                var desc = vi.FileDescription?.Trim() ?? "";
                if (desc.Length == 0 || desc.Length > 40)
                {
                    desc = vi.ProductName?.Trim() ?? "";
                }
                // For example, a 50-character FileDescription causes ProductName to be tried; if
                // that is also empty or too long, the name stays Pretty(name).
                if (desc.Length is > 0 and <= 40)
                {
                    nice = desc;
                }
                icon = WinIcon(path);
            }
            return new(nice, icon);
        }
        if (OperatingSystem.IsLinux())
        {
            // The first match tries the path, or the name when no path is recorded; the second try
            // with the bare name runs only when a path existed and found nothing.
            var e = Match(path ?? name, Desktop()) ?? (path is null ? null : Match(name, Desktop()));
            if (e is not null)
            {
                // An entry with an empty Name still supplies its icon, with Pretty(name) as the
                // label.
                return new(e.Name.Length > 0 ? e.Name : Pretty(name), LinuxIcon(e.Icon));
            }
        }
        return new(Pretty(name), null);
    }

    private static List<DesktopEntry> Desktop()
    {
        // Launcher names are read for the current language, so the list is rebuilt whenever L.Lang
        // changes. The language is read once, and the list is stored before its language, so a
        // lookup on another thread never pairs a new language with the old list.
        var lang = L.Lang;
        if (_desktop is not null && _desktopLang == lang)
        {
            return _desktop;
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dirs = (string[])[
            Path.Combine(home, ".local/share/applications"),
            "/usr/share/applications", "/usr/local/share/applications",
            "/var/lib/flatpak/exports/share/applications",
            Path.Combine(home, ".local/share/flatpak/exports/share/applications"),
            "/var/lib/snapd/desktop/applications"
        ];
        var res = new List<DesktopEntry>();
        // Missing directories are skipped, and entries are appended in directory order, with the
        // user's own launchers first.
        foreach (var d in dirs.Where(Directory.Exists))
        {
            // recursive+capped: flatpak exports live in per-app subdirs, and an unreadable file is not an error
            foreach (var f in Directory.EnumerateFiles(d, "*.desktop", SearchOption.AllDirectories).Take(2000))
            {
                try
                {
                    // Files that ParseDesktop rejects with null are not added.
                    if (ParseDesktop(File.ReadAllText(f), f, lang) is { } e)
                    {
                        res.Add(e);
                    }
                }
                catch { }
            }
        }
        _desktop = res;
        _desktopLang = lang;
        return res;
    }

    private static Bitmap? LinuxIcon(string icon)
    {
        // An empty Icon value means the entry names no icon, so no file search runs.
        if (icon.Length == 0)
        {
            return null;
        }
        string? file = null;
        // An absolute icon path is used only if that file exists; it still has to end in .png
        // below.
        if (Path.IsPathRooted(icon))
        {
            file = File.Exists(icon) ? icon : null;
        }
        else
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] roots = [Path.Combine(home, ".local/share/icons"), "/usr/share/icons", "/var/lib/flatpak/exports/share/icons", "/var/lib/snapd/desktop/icons"];
            // The theme loop is outermost, so hicolor at 48x48 is chosen over Yaru at 64x64;
            // within a theme, sizes are tried in the listed order and roots last.
            foreach (var theme in (string[])["hicolor", "Yaru", "Adwaita", "breeze"])
            {
                foreach (var sz in (string[])["64x64", "48x48", "128x128", "96x96", "256x256", "32x32"])
                {
                    foreach (var r in roots)
                    {
                        var p = Path.Combine(r, theme, sz, "apps", icon + ".png");
                        if (File.Exists(p))
                        {
                            file = p;
                            break;
                        }
                    }
                    if (file is not null)
                    {
                        break;
                    }
                }
                if (file is not null)
                {
                    break;
                }
            }
            if (file is null)
            {
                // The pixmaps folders are searched only when no themed icon was found.
                foreach (var p in (string[])["/usr/share/pixmaps/" + icon + ".png", "/var/lib/snapd/desktop/icons/" + icon + ".png"])
                {
                    if (File.Exists(p))
                    {
                        file = p;
                        break;
                    }
                }
            }
        }
        if (file is null || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            return null; // svg/xpm and others: only png is decoded, skip silently
        }
        using var fs = File.OpenRead(file);
        // The PNG is decoded scaled to a width of 64 pixels.
        return Bitmap.DecodeToWidth(fs, 64);
    }

    /// <summary>
    /// Win32 imports used only by WinIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint ExtractIconEx(string file, int index, IntPtr[]? large, IntPtr[]? small, uint n);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr h, out ICONINFO info);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
    [DllImport("gdi32.dll")] private static extern int GetObject(IntPtr h, int size, out BITMAP bm);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr bmp, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    // First icon resource in the module (what Explorer displays); pixels come out as BGRA.
    // Icons without any alpha are treated as fully opaque.
    private static Bitmap? WinIcon(string path)
    {
        var large = new IntPtr[1];
        // Asks for one large icon at index 0; a return of 0 or a null handle means the module has
        // no icon.
        if (ExtractIconEx(path, 0, large, null, 1) == 0 || large[0] == IntPtr.Zero)
        {
            return null;
        }
        var h = large[0];
        try
        {
            // GetIconInfo hands back mask and color bitmaps that the caller must delete, which the
            // inner finally does.
            if (!GetIconInfo(h, out var ii))
            {
                return null;
            }
            try
            {
                // Icons with no color bitmap, which are monochrome, produce no image.
                if (ii.hbmColor == IntPtr.Zero || GetObject(ii.hbmColor, Marshal.SizeOf<BITMAP>(), out var bm) == 0)
                {
                    return null;
                }
                int w = bm.bmWidth, hgt = bm.bmHeight;
                // A negative height requests top-down rows, and 32 bits per pixel with zero
                // compression gives plain 4-byte BGRA pixels.
                var bi = new BITMAPINFOHEADER { biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -hgt, biPlanes = 1, biBitCount = 32 };
                // For example, a 32x32 icon needs 32*32*4 = 4096 bytes.
                var px = new byte[w * hgt * 4];
                var dc = GetDC(IntPtr.Zero);
                try
                {
                    if (GetDIBits(dc, ii.hbmColor, 0, (uint)hgt, px, ref bi, 0) == 0)
                    {
                        return null;
                    }
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, dc);
                }
                var alpha = false;
                for (int i = 3; i < px.Length && !alpha; i += 4)
                {
                    alpha = px[i] != 0;
                }
                // Without this step an all-zero alpha channel would premultiply every color to 0
                // and the icon would render invisible.
                if (!alpha)
                {
                    for (int i = 3; i < px.Length; i += 4)
                    {
                        px[i] = 255;
                    }
                }
                // Avalonia's Premul format expects color already scaled by alpha; for example,
                // blue 200 with alpha 128 becomes 200*128/255 = 100 in integer arithmetic.
                for (int i = 0; i < px.Length; i += 4)
                {
                    var a = px[i + 3];
                    if (a != 255)
                    {
                        px[i] = (byte)(px[i] * a / 255);
                        px[i + 1] = (byte)(px[i + 1] * a / 255);
                        px[i + 2] = (byte)(px[i + 2] * a / 255);
                    }
                }
                var wb = new WriteableBitmap(new PixelSize(w, hgt), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
                using var fb = wb.Lock();
                for (int y = 0; y < hgt; y++)
                {
                    // Rows are copied one at a time because the framebuffer's RowBytes can be
                    // larger than w*4.
                    Marshal.Copy(px, y * w * 4, fb.Address + (y * fb.RowBytes), w * 4);
                }
                return wb;
            }
            finally
            {
                if (ii.hbmColor != 0)
                {
                    DeleteObject(ii.hbmColor);
                }
                if (ii.hbmMask != 0)
                {
                    DeleteObject(ii.hbmMask);
                }
            }
        }
        finally
        {
            // The icon handle is destroyed only after its bitmaps are released, and this also runs
            // on every early return.
            DestroyIcon(h);
        }
    }

    /// <summary>
    /// These structs mirror the native Win32 layouts; field order and sizes must match for
    /// GetIconInfo, GetObject and GetDIBits to fill them correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool fIcon; public int x, y; public IntPtr hbmMask, hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public IntPtr bmBits; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER { public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount; public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant; }
}

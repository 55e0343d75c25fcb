/*
 * Geometry and persistence helpers for the main window's placement. HitTest and HitTestClient map
 * a point to WM_NCHITTEST-style codes for resize edges and a draggable caption. DefaultPlacement
 * sizes a first-run window from a work area. TryLoad reads the JSON file, rejects unusable sizes
 * and passes the rest through Normalize, which keeps the window on a work area. Save writes the
 * placement back.
 */
using System.Drawing;
using System.Text.Json;

namespace LANSARIA.Configurator;

public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized);

public static class WindowGeometry
{
    /// <summary>
    /// These values match the Win32 WM_NCHITTEST codes HTCLIENT, HTCAPTION and HTLEFT through
    /// HTBOTTOMRIGHT.
    /// </summary>
    public const int HtClient = 1;
    public const int HtCaption = 2;
    public const int HtLeft = 10;
    public const int HtRight = 11;
    public const int HtTop = 12;
    public const int HtTopLeft = 13;
    public const int HtTopRight = 14;
    public const int HtBottom = 15;
    public const int HtBottomLeft = 16;
    public const int HtBottomRight = 17;

    /// <summary>屏幕坐标命中测试的默认边距（像素）。</summary>
    public const int DefaultBorder = 8;

    /// <summary>客户区四边与四角的缩放手柄宽度（像素）。</summary>
    public const int ResizeGrip = 7;

    /// <summary>
    /// HitTestClient treats the top 31 px as caption, except the rightmost 138 px, which are left
    /// for the window buttons.
    /// </summary>
    public const int TitleBarHeight = 31;
    public const int WindowButtonsWidth = 138;

    /// <summary>
    /// Normalize's default lower bounds; they are smaller than the restore limits, which gate only
    /// saved values.
    /// </summary>
    public const int MinWidth = 1024;
    public const int MinHeight = 640;

    /// <summary>无保存状态时的初始逻辑尺寸。</summary>
    public const int DefaultWidth = 1480;
    public const int DefaultHeight = 920;

    /// <summary>防御被误写的过小保存值：加载时拒绝。</summary>
    public const int MinRestoreWidth = 1200;
    public const int MinRestoreHeight = 800;

    /// <summary>窗口状态路径：优先取环境变量 LANSARIA_WINDOW_STORE，否则位于本地应用数据目录下。</summary>
    public static string StorePath
    {
        get
        {
            string? overridePath = Environment.GetEnvironmentVariable("LANSARIA_WINDOW_STORE");
            // A relative override is resolved against the current directory.
            if (!string.IsNullOrWhiteSpace(overridePath)) return System.IO.Path.GetFullPath(overridePath);
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANSARIA", "Configurator", "window.json");
        }
    }

    /// <summary>默认尺寸取工作区 80%，限制在 1200x800 与 1480x920 之间，
    /// 在首个工作区内居中放置。</summary>
    public static WindowPlacement DefaultPlacement(IReadOnlyList<Rectangle> workAreas)
    {
        Rectangle area = workAreas.Count > 0 ? workAreas[0] : new Rectangle(0, 0, 1920, 1080);
        // A 1920x1040 area gives 1536, capped to 1480, and 832, which is kept; the window is
        // placed at (220, 104). On a 1366x728 area the size is raised to 1200x800, and the
        // negative vertical slack is floored to 0, so the window extends past the bottom.
        int width = Math.Min(DefaultWidth, Math.Max(MinRestoreWidth, (int)(area.Width * 0.8)));
        int height = Math.Min(DefaultHeight, Math.Max(MinRestoreHeight, (int)(area.Height * 0.8)));
        return new WindowPlacement(area.Left + Math.Max(0, (area.Width - width) / 2),
            area.Top + Math.Max(0, (area.Height - height) / 2), width, height, false);
    }

    /// <summary>
    /// 客户区坐标命中测试：<see cref="ResizeGrip"/> 以内的边与角路由到对应方向的缩放；
    /// 顶部 <see cref="TitleBarHeight"/> 以内、窗口按钮区以外归标题栏；其余为客户区。
    /// </summary>
    public static int HitTestClient(Point clientPoint, Size clientSize,
        int resizeGrip = ResizeGrip, int titleBarHeight = TitleBarHeight,
        int windowButtonsWidth = WindowButtonsWidth)
    {
        // The grip pixel itself counts (<=, >=). Corners are tested before single edges, so a
        // point inside two grips resizes diagonally. With width 1480, caption-band points at X
        // 1342 or more return client.
        bool left = clientPoint.X <= resizeGrip;
        bool right = clientPoint.X >= clientSize.Width - resizeGrip;
        bool top = clientPoint.Y <= resizeGrip;
        bool bottom = clientPoint.Y >= clientSize.Height - resizeGrip;
        if (left && top) return HtTopLeft;
        if (right && top) return HtTopRight;
        if (left && bottom) return HtBottomLeft;
        if (right && bottom) return HtBottomRight;
        if (left) return HtLeft;
        if (right) return HtRight;
        if (top) return HtTop;
        if (bottom) return HtBottom;
        if (clientPoint.Y <= titleBarHeight && clientPoint.X < clientSize.Width - windowButtonsWidth)
            return HtCaption;
        return HtClient;
    }

    /// <summary>
    /// 屏幕坐标命中测试，四边使用统一边距。
    /// </summary>
    public static int HitTest(Rectangle bounds, Point screenPoint, int border = DefaultBorder)
    {
        // Points outside the bounds report client. Right and Bottom are exclusive, so each band is
        // exactly border pixels wide: with 8, X covers Left..Left+7 and Right-8..Right-1.
        if (!bounds.Contains(screenPoint)) return HtClient;
        bool left = screenPoint.X < bounds.Left + border;
        bool right = screenPoint.X >= bounds.Right - border;
        bool top = screenPoint.Y < bounds.Top + border;
        bool bottom = screenPoint.Y >= bounds.Bottom - border;
        if (top && left) return HtTopLeft;
        if (top && right) return HtTopRight;
        if (bottom && left) return HtBottomLeft;
        if (bottom && right) return HtBottomRight;
        if (left) return HtLeft;
        if (right) return HtRight;
        if (top) return HtTop;
        if (bottom) return HtBottom;
        return HtClient;
    }

    /// <summary>施加最小尺寸约束并把窗口限制在与其相交的工作区内；
    /// 不与任何工作区相交时居中放到首个工作区。</summary>
    public static WindowPlacement Normalize(
        WindowPlacement placement, IReadOnlyList<Rectangle> workAreas,
        int minWidth = MinWidth, int minHeight = MinHeight)
    {
        int width = Math.Max(minWidth, placement.Width);
        int height = Math.Max(minHeight, placement.Height);
        Rectangle candidate = new(placement.X, placement.Y, width, height);
        // 尺寸同时缩到所选工作区的可用范围内。
        Rectangle area = workAreas.FirstOrDefault(area => area.IntersectsWith(candidate));
        if (area.Width <= 0 || area.Height <= 0)
        {
            area = workAreas.Count > 0 ? workAreas[0] : new Rectangle(0, 0, 1920, 1080);
            return new WindowPlacement(area.Left + Math.Max(0, (area.Width - width) / 2),
                area.Top + Math.Max(0, (area.Height - height) / 2),
                Math.Min(width, area.Width), Math.Min(height, area.Height),
                placement.Maximized);
        }
        // The upper bound is floored at the area start because Math.Clamp throws when max < min.
        // For an area 0..1920, X 1800 with width 1480 clamps to 440; width 2500 gives left 0 and
        // width 1920.
        int left = Math.Clamp(candidate.Left, area.Left, Math.Max(area.Left, area.Right - width));
        int top = Math.Clamp(candidate.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
        return new WindowPlacement(left, top, Math.Min(width, area.Width),
            Math.Min(height, area.Height), placement.Maximized);
    }

    public static void Save(string path, WindowPlacement placement)
    {
        // A bare file name has no directory part. Write failures are not caught here.
        string? directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
        System.IO.File.WriteAllText(path,
            JsonSerializer.Serialize(placement, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static WindowPlacement? TryLoad(string path, IReadOnlyList<Rectangle> workAreas, out string? error)
    {
        error = null;
        // A missing file returns null with no error, which separates first run from a bad file.
        if (!System.IO.File.Exists(path)) return null;
        try
        {
            WindowPlacement? loaded = JsonSerializer.Deserialize<WindowPlacement>(System.IO.File.ReadAllText(path));
            if (loaded is null || loaded.Width <= 0 || loaded.Height <= 0)
            {
                error = "window.json 内容无效";
                return null;
            }
            // For example, a saved 1100x900 is rejected with a message.
            if (loaded.Width < MinRestoreWidth || loaded.Height < MinRestoreHeight)
            {
                // 过小的保存值直接拒绝，由调用方回落默认尺寸。
                error = $"保存尺寸 {loaded.Width}x{loaded.Height} 小于有效下限 {MinRestoreWidth}x{MinRestoreHeight}，已回落默认尺寸";
                return null;
            }
            return Normalize(loaded, workAreas);
        }
        catch (Exception ex) when (ex is System.IO.IOException or JsonException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return null;
        }
    }
}

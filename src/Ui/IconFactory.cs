/*
 * Builds the tray icon and screenshot images with GDI+ and WPF rendering. ForLevel, FromColor and
 * RenderTrayPreview turn a health level and optional hardware readings into colors, then call
 * Render once per frame size. ForLevel and FromColor get those sizes from TraySizes and pack the
 * frames through ToMultiSizeIcon and EncodeIcoFrame into an in-memory .ico, while the preview
 * keeps one frame and enlarges it. The window and screen capture helpers produce bitmaps that
 * SaveTrayComposite and SaveHoverComposite stack vertically onto a dark canvas with gold titles
 * and save as PNG. The class holds no mutable state, and returned bitmaps and icons belong to the
 * caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrivoRo.Core;
using Application = System.Windows.Application;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Pen = System.Drawing.Pen;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Drawing.Point;

namespace BrivoRo.Ui;

/// <summary>
/// Draws the notification-area icon.
///
/// The glyph says CPU and GPU at once: a small pill with two temperature
/// bars inside it — the left bar is the CPU, the right bar is the GPU — and
/// a status dot in one corner for the overall health level.
///
/// Bar colors come from one shared scale, so "both bars green" and "both
/// bars red" mean the same thing in every layout.
/// </summary>
public static class IconFactory
{
    // #0F0F11
    static readonly Color Bg     = Color.FromArgb(15, 15, 17);
    /// <summary>
    /// Dark color for the 16-px divider, the rings around the status dot and game marker, and
    /// nothing else; it keeps those marks separated from bright bars.
    /// </summary>
    static readonly Color Ink    = Color.FromArgb(15, 15, 17);
    /// <summary>
    /// Hairline outline color: the whole background fill of the 16-px frame and the 1-px stroke
    /// around the larger capsules.
    /// </summary>
    static readonly Color Border = Color.FromArgb(43, 45, 52);
    /// <summary>
    /// Bar color used when a temperature reading is null, so a missing sensor never looks like a
    /// cool or hot one.
    /// </summary>
    static readonly Color Unavailable = Color.FromArgb(58, 61, 70);
    /// <summary>
    /// Fill for the game-attention marker in both render paths.
    /// </summary>
    static readonly Color GameGold = Color.FromArgb(242, 193, 78);

    /// <summary>
    /// Build a multi-size icon for the given health level. Frames of 24 px and up
    /// also carry the hotter of the CPU and GPU temperatures as a number.
    /// </summary>
    public static Icon ForLevel(HealthLevel level, HardwareSnapshot? hardware = null, bool gameAttention = false)
    {
        // A null snapshot, CPU reading or GPU gives the Unavailable color for that bar rather than
        // an exception.
        var cpuHeat = BrushForCpu(hardware?.CpuTempC);
        var gpuHeat = BrushForGpu(hardware?.Gpu?.TempC);
        // Picks the hotter reading, rounding the GPU's double: CPU 65 and GPU 68.6 give 69, CPU 71
        // and GPU 68.6 give 71. With only one reading that one is used; with neither the value is
        // null and no number is drawn.
        int? embedHotterTemp = hardware?.CpuTempC is { } c && hardware.Gpu is { } g1
            ? (c >= g1.TempC ? c : (int)Math.Round(g1.TempC))
            : hardware?.CpuTempC
              ?? (hardware?.Gpu is { } g2 ? (int)Math.Round(g2.TempC) : null);

        // Frames are collected so the finally block can dispose every bitmap, including ones
        // already made if a later size or the icon packing throws.
        var frames = new List<Bitmap>();
        try
        {
            foreach (var size in TraySizes())
            {
                var bmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
                // Only frames of 24 px and up get the temperature number; at 16 or 20 px the text
                // would not fit over the bars.
                Render(bmp, cpuHeat, gpuHeat, StatusColor(level), gameAttention,
                    hotterTemp: size >= 24 ? embedHotterTemp : null);
                frames.Add(bmp);
            }
            return ToMultiSizeIcon(frames);
        }
        finally
        {
            // Safe to dispose here because ToMultiSizeIcon has already copied every frame's pixels
            // into the icon bytes.
            foreach (var frame in frames) frame.Dispose();
        }
    }

    /// <summary>
    /// Build an icon from explicit colors; both bars use the heat color.
    /// </summary>
    public static Icon FromColor(Color status, Color? heat = default, bool gameAttention = false)
    {
        // With no heat color both bars use GameGold; the one value feeds both bars and no number is
        // stamped.
        var bars = heat ?? GameGold;
        var frames = new List<Bitmap>();
        try
        {
            foreach (var size in TraySizes())
            {
                var bmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
                Render(bmp, bars, bars, status, gameAttention);
                frames.Add(bmp);
            }
            return ToMultiSizeIcon(frames);
        }
        finally
        {
            foreach (var frame in frames) frame.Dispose();
        }
    }

    /// <summary>The installed application icon, for window title bars and the taskbar.</summary>
    public static Icon AppIcon()
    {
        try
        {
            // Loads the embedded .ico from the application's resources; any failure, including no
            // running Application, falls through to the drawn icon.
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/BrivoRo.ico"));
            if (info?.Stream != null) return new Icon(info.Stream);
        }
        catch { }
        // Fallback: a freshly drawn green icon with both bars in the Unavailable color, since no
        // hardware snapshot is passed.
        return ForLevel(HealthLevel.Green);
    }

    /// <summary>
    /// Render a window to PNG without <c>CopyFromScreen</c>.
    /// </summary>
    public static void SaveWindowPng(Window window, string path)
    {
        window.UpdateLayout();
        // Sizes are in device-independent units rounded up, with a 1-px floor so a collapsed
        // window still yields a valid bitmap.
        var w = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        var h = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        // Rendering at 96 DPI makes the PNG one pixel per device-independent unit, whatever the
        // monitor's scale.
        var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        target.Render(window);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        // Creates the destination folder first so File.Create cannot fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    public static Bitmap RenderWindowBitmap(Window window)
    {
        window.UpdateLayout();
        // Unlike SaveWindowPng, this scales by the window's DPI so the bitmap is in physical
        // pixels: a 400-unit-wide window at 150% gives 600 px.
        var dpi = VisualTreeHelper.GetDpi(window);
        var w = Math.Max(1, (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX));
        var h = Math.Max(1, (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY));
        var target = new RenderTargetBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        target.Render(window);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        // Round-trips through PNG to turn the WPF bitmap into a GDI+ Bitmap that the composite
        // methods can draw.
        using var loaded = new Bitmap(ms);
        // Copying into a new Bitmap detaches the result from the memory stream, which is disposed
        // when the method returns.
        return new Bitmap(loaded);
    }

    /// <summary>Same composite as the tray render path, but one dynamic frame (status + bars).</summary>
    public static Bitmap RenderTrayPreview(
        int size,
        HealthLevel level,
        HardwareSnapshot? hardware,
        bool gameAttention,
        int zoom = 8)
    {
        var cpu = BrushForCpu(hardware?.CpuTempC);
        var gpu = BrushForGpu(hardware?.Gpu?.TempC);
        int? hot = null;
        // Applies the same hotter-reading rule and 24-px threshold as ForLevel, so the preview
        // matches the live tray frame.
        if (size >= 24)
            hot = hardware?.CpuTempC is { } c && hardware.Gpu is { } g1
                ? (c >= g1.TempC ? c : (int)Math.Round(g1.TempC))
                : hardware?.CpuTempC
                  ?? (hardware?.Gpu is { } g2 ? (int)Math.Round(g2.TempC) : null);

        using var bmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        Render(bmp, cpu, gpu, StatusColor(level), gameAttention, hot);
        // The source bitmap is disposed by its using declaration, so even the unzoomed result must
        // be a copy.
        if (zoom <= 1) return new Bitmap(bmp);

        var scaled = new Bitmap(size * zoom, size * zoom, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Nearest-neighbour with half-pixel offset keeps each source pixel a crisp
            // zoom-by-zoom block: a 16-px frame at zoom 8 becomes 128 px with no blur or
            // half-pixel shift.
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.SmoothingMode = SmoothingMode.None;
            g.DrawImage(bmp, new Rectangle(0, 0, scaled.Width, scaled.Height));
        }
        return scaled;
    }

    /// <summary>Grab a screen rectangle (physical pixels) as a bitmap.</summary>
    public static Bitmap? GrabScreen(Rectangle r)
    {
        // Empty or negative rectangles return null instead of letting the Bitmap constructor
        // throw.
        if (r.Width < 1 || r.Height < 1) return null;
        Bitmap? bmp = null;
        try
        {
            bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            // Copies from physical screen coordinates, so the rectangle must already be in device
            // pixels.
            g.CopyFromScreen(r.Location, Point.Empty, r.Size, CopyPixelOperation.SourceCopy);
            return bmp;
        }
        catch
        {
            // Any capture failure also yields null, so callers treat "nothing captured" and
            // "capture failed" alike; the unused bitmap is released.
            bmp?.Dispose();
            return null;
        }
    }

    public static Bitmap ScaleNearest(Bitmap src, int factor)
    {
        // Factors below 1 are raised to 1, so the result is never smaller than the source.
        factor = Math.Max(1, factor);
        var scaled = new Bitmap(src.Width * factor, src.Height * factor, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(scaled);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.SmoothingMode = SmoothingMode.None;
        g.DrawImage(src, new Rectangle(0, 0, scaled.Width, scaled.Height));
        return scaled;
    }

    public static void SaveTrayComposite(
        Bitmap windowBmp,
        Bitmap? notifyBmp,
        Bitmap? overflowBmp,
        Bitmap? liveZoomBmp,
        IReadOnlyList<(string Label, Bitmap Bmp)> previews,
        string path)
    {
        const int margin = 56;
        const int gap = 18;

        using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var captionFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);

        // Notification-area and flyout captures are drawn at twice their size; a missing capture
        // counts as 0 wide and high.
        var notifyW = notifyBmp?.Width * 2 ?? 0;
        var notifyH = notifyBmp?.Height * 2 ?? 0;
        var overflowW = overflowBmp?.Width * 2 ?? 0;
        var overflowH = overflowBmp?.Height * 2 ?? 0;
        // The live zoom image is drawn at its own size, having already been scaled by its
        // producer.
        var liveZoomW = liveZoomBmp?.Width ?? 0;
        var liveZoomH = liveZoomBmp?.Height ?? 0;
        var previewsRowH = 0;
        var previewsRowW = 0;
        foreach (var (_, bmp) in previews)
        {
            previewsRowH = Math.Max(previewsRowH, bmp.Height);
            // Each preview adds 16 px of spacing, trailing one included: two 128-px previews make
            // a 288-px row.
            previewsRowW += bmp.Width + 16;
        }

        // Canvas width is the widest section plus 56 px, 28 on each side; the live zoom reserves
        // 280 px to its right for its caption.
        var width = Math.Max(
            Math.Max(Math.Max(Math.Max(windowBmp.Width, notifyW), overflowW), liveZoomW + 280),
            previewsRowW) + 56;

        // Height must match the drawing order below or the canvas clips: the 56-px margin covers
        // the top 28 px and the first title, each optional section adds the gap and a 28-px title,
        // previews add 22 px for captions, and 28 px pads the bottom.
        var height =
            margin + windowBmp.Height +
            (notifyBmp != null ? gap + 28 + notifyH : 0) +
            (overflowBmp != null ? gap + 28 + overflowH : 0) +
            (liveZoomBmp != null ? gap + 28 + liveZoomH : 0) +
            (previews.Count > 0 ? gap + 28 + previewsRowH + 22 : 0) +
            28;

        using var canvas = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(canvas);
        g.Clear(Color.FromArgb(0x14, 0x14, 0x16));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;

        using var goldBrush = new SolidBrush(Color.FromArgb(0xF2, 0xC1, 0x4E));
        using var axisBrush = new SolidBrush(Color.FromArgb(0xA7, 0xAA, 0xB4));
        using var border = new Pen(Color.FromArgb(0xF2, 0xC1, 0x4E), 2f);

        var y = 28;
        // The local function advances the shared y cursor, so every title pushes the next section
        // down by 28 px.
        void Label(string text)
        {
            g.DrawString(text, titleFont, goldBrush, 28, y);
            y += 28;
        }

        Label("DD Watchdog");
        g.DrawImage(windowBmp, 28, y, windowBmp.Width, windowBmp.Height);
        y += windowBmp.Height;

        if (notifyBmp != null)
        {
            y += gap;
            Label("Notification area (2×)");
            g.DrawImage(notifyBmp, 28, y, notifyW, notifyH);
            y += notifyH;
        }

        if (overflowBmp != null)
        {
            y += gap;
            Label("Hidden icons flyout (2×)");
            g.DrawImage(overflowBmp, 28, y, overflowW, overflowH);
            y += overflowH;
        }

        if (liveZoomBmp != null)
        {
            y += gap;
            Label("Live tray icon (8×)  —  left CPU, right GPU");
            // The 2-px frame sits 2 px outside the image on every side, hence the -2 offset and +4
            // size.
            g.DrawRectangle(border, 26, y - 2, liveZoomBmp.Width + 4, liveZoomBmp.Height + 4);
            g.DrawImage(liveZoomBmp, 28, y, liveZoomBmp.Width, liveZoomBmp.Height);
            g.DrawString("Captured from the notification area.", captionFont, axisBrush,
                28 + liveZoomBmp.Width + 16, y + 8);
            y += liveZoomH;
        }

        if (previews.Count > 0)
        {
            y += gap;
            Label("Tray icon  —  left CPU, right GPU  (same color scale as the pills)");
            // Previews run left to right with the same 16-px step used when measuring the row
            // width.
            var x = 28;
            foreach (var (label, bmp) in previews)
            {
                g.DrawRectangle(border, x - 2, y - 2, bmp.Width + 4, bmp.Height + 4);
                g.DrawImage(bmp, x, y, bmp.Width, bmp.Height);
                g.DrawString(label, captionFont, axisBrush, x, y + bmp.Height + 2);
                x += bmp.Width + 16;
            }
            y += previewsRowH;
        }

        // The directory is created before saving so a new output path does not make Save throw.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        canvas.Save(path, ImageFormat.Png);
    }

    /// <summary>Tooltip popup + both tray slots + window — for hover captures.</summary>
    public static void SaveHoverComposite(
        Bitmap windowBmp,
        Bitmap? popupBmp,
        Bitmap? notifyBmp,
        Bitmap? overflowBmp,
        string path)
    {
        const int margin = 56;
        using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var captionFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);

        // The popup is pre-scaled to an owned bitmap, disposed at the end, so its 2× size is known
        // for both layout and drawing.
        var popupScaled = popupBmp != null ? ScaleNearest(popupBmp, 2) : null;
        var popupW = popupScaled?.Width ?? 0;
        var popupH = popupScaled?.Height ?? 0;
        var notifyW = notifyBmp?.Width * 2 ?? 0;
        var notifyH = notifyBmp?.Height * 2 ?? 0;
        var overflowW = overflowBmp?.Width * 2 ?? 0;
        var overflowH = overflowBmp?.Height * 2 ?? 0;
        // Width follows the same rule as SaveTrayComposite: widest section plus 28 px on each
        // side.
        var width = Math.Max(Math.Max(Math.Max(windowBmp.Width, popupW), notifyW), overflowW) + 56;
        // Each optional section adds 46 px, the 18-px gap plus a 28-px title, before its own
        // height; the order matches the drawing below.
        var height = margin + windowBmp.Height +
                     (popupScaled != null ? 46 + popupH : 0) +
                     (notifyBmp != null ? 46 + notifyH : 0) +
                     (overflowBmp != null ? 46 + overflowH : 0) + 28;

        using var canvas = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(canvas);
        g.Clear(Color.FromArgb(0x14, 0x14, 0x16));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;

        using var goldBrush = new SolidBrush(Color.FromArgb(0xF2, 0xC1, 0x4E));
        using var border = new Pen(Color.FromArgb(0xF2, 0xC1, 0x4E), 2f);

        var y = 28;
        void Label(string text)
        {
            g.DrawString(text, titleFont, goldBrush, 28, y);
            y += 28;
        }

        Label("DD Watchdog");
        g.DrawImage(windowBmp, 28, y, windowBmp.Width, windowBmp.Height);
        y += windowBmp.Height;

        if (popupScaled != null)
        {
            y += 18;
            Label("Tray hover popup (2×)  —  CPU / GPU text uses the pill color scale");
            g.DrawRectangle(border, 26, y - 2, popupScaled.Width + 4, popupScaled.Height + 4);
            g.DrawImage(popupScaled, 28, y, popupScaled.Width, popupScaled.Height);
            y += popupH;
        }

        if (notifyBmp != null)
        {
            y += 18;
            Label("Notification area (2×)");
            g.DrawImage(notifyBmp, 28, y, notifyW, notifyH);
            y += notifyH;
        }

        if (overflowBmp != null)
        {
            y += 18;
            Label("Hidden icons flyout (2×)");
            g.DrawImage(overflowBmp, 28, y, overflowW, overflowH);
            y += overflowH;
        }

        // Releases the scaled popup copy; the caller's bitmaps are left undisposed.
        popupScaled?.Dispose();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        canvas.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Any level other than Yellow or Red, Green included, gets the default color.
    /// </summary>
    internal static Color StatusColor(HealthLevel level) => level switch
    {
        HealthLevel.Yellow => Color.FromArgb(240, 138, 62),
        HealthLevel.Red => Color.FromArgb(229, 83, 75),
        _ => Color.FromArgb(76, 195, 138),
    };

    /// <summary>
    /// Readings are mapped through the shared TempScale so tray bars use the same scale as the rest
    /// of the UI; null maps to Unavailable.
    /// </summary>
    static Color BrushForCpu(int? c) => c is { } t
        ? ToColor(TempScale.ForCpu(t))
        : Unavailable;

    static Color BrushForGpu(double? c) => c is { } t
        ? ToColor(TempScale.ForGpu(t))
        : Unavailable;

    static Color ToColor(TempScale.Rgb rgb) => Color.FromArgb(rgb.R, rgb.G, rgb.B);

    /// <summary>
    /// Frame sizes for the ICO: 16, 24 and 32 px plus the system's small icon
    /// size, so high-DPI taskbars get a matching frame instead of a scaled one.
    /// </summary>
    static int[] TraySizes()
    {
        // The sorted set drops a duplicate when the system small icon size is already 16, 24 or 32
        // and keeps frames in ascending order.
        var set = new SortedSet<int> { 16, 24, 32 };
        try
        {
            // Values below 16 are raised to 16, so a 125% display reporting 20 adds a 20-px frame.
            var small = Math.Max(16, System.Windows.Forms.SystemInformation.SmallIconSize.Width);
            set.Add(SnapSize(small));
        }
        catch { }
        // If reading SystemInformation throws, the icon still carries the three fixed sizes.
        return set.ToArray();
    }

    /// <summary>
    /// Sizes snap up to 16, 20, 24 or 32; larger ones pass through but are capped at 64, so 40
    /// stays 40 and 80 becomes 64.
    /// </summary>
    static int SnapSize(int px) => px switch
    {
        <= 16 => 16,
        <= 20 => 20,
        <= 24 => 24,
        <= 32 => 32,
        _ => Math.Clamp(px, 16, 64),
    };

    /// <summary>
    /// CPU/GPU layout: a dark capsule with a CPU half on the left and a GPU half
    /// on the right. The status dot gets a dark ring and sits in the bottom-right
    /// corner; the game marker sits bottom-left.
    /// The 16-px frame draws solid rectangles without anti-aliasing.
    /// </summary>
    static void Render(
        Bitmap bmp,
        Color cpu,
        Color gpu,
        Color status,
        bool gameAttention,
        int? hotterTemp = null)
    {
        // Frames are square, so the width alone sets all geometry.
        var s = bmp.Width;
        using var g = Graphics.FromImage(bmp);
        // Clears to transparent so corners outside the capsule stay see-through in the icon.
        g.Clear(Color.Transparent);
        g.CompositingMode = CompositingMode.SourceOver;
        g.PixelOffsetMode = PixelOffsetMode.Half;

        // Frames of 16 px or less take a pixel-exact path; larger ones use the anti-aliased
        // capsule below.
        if (s <= 16)
        {
            // 16-px tray: no anti-aliased capsule — solid halves on a border
            // fill, split by a dark divider.
            g.SmoothingMode = SmoothingMode.None;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;

            using (var hairline = new SolidBrush(Border))
                g.FillRectangle(hairline, 0, 0, s, s);

            // For s = 16, half is 8: the CPU fill covers x 1–7, the GPU fill x 8–14, and the
            // divider on x 8 leaves a 1-px border all round.
            var half = s / 2;
            using (var left = new SolidBrush(cpu))
                g.FillRectangle(left, 1, 1, half - 1, s - 2);
            using (var right = new SolidBrush(gpu))
                g.FillRectangle(right, half, 1, s - half - 1, s - 2);
            using (var divider = new Pen(Ink))
                g.DrawLine(divider, half, 1, half, s - 2);

            // A 4-px status square at (11, 11) in the 16-px frame, 1 px in from the bottom-right
            // edge; its ring uses size minus 1 because DrawRectangle covers width plus one pixel.
            var dotSize = 4;
            var squareX = s - dotSize - 1;
            var squareY = s - dotSize - 1;
            using (var dotFill = new SolidBrush(status))
                g.FillRectangle(dotFill, squareX, squareY, dotSize, dotSize);
            using (var dotRing = new Pen(Ink))
                g.DrawRectangle(dotRing, squareX, squareY, dotSize - 1, dotSize - 1);

            // The game marker is a 3-px square 1 px from the bottom-left, ringed the same way as
            // the status square.
            if (gameAttention)
            {
                using var gold = new SolidBrush(GameGold);
                g.FillRectangle(gold, 1, s - 3 - 1, 3, 3);
                using var goldRing = new Pen(Ink);
                g.DrawRectangle(goldRing, 1, s - 3 - 1, 2, 2);
            }
            return;
        }

        // From here on every size scales proportionally, with floors that keep parts visible in
        // small frames.
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Geometry: outer capsule, then two inner lobes with a small gutter.
        var insetX = Math.Max(1.25f, s * 0.07f);
        // Example for s = 32: inset and gutter are 2.24, each lobe 12.64 wide and 27.52 high, and
        // the corner radius 4.48.
        var gutter = Math.Max(1.5f, s * 0.07f);
        var lobeW = (s - insetX * 2 - gutter) / 2f;
        var lobeH = s - insetX * 2;
        var corner = Math.Max(1.75f, s * 0.14f);

        // The capsule is filled first, the outline stroked over it, then the lobes drawn on top,
        // so the bars hide the capsule inside the inset.
        using (var capsule = new SolidBrush(Bg))
        using (var path = Rounded(0, 0, s, s, corner + 1))
            g.FillPath(capsule, path);

        // The stroke path is inset by half a pixel so the 1-px pen falls on whole pixels.
        using (var stroke = new Pen(Border, 1f))
        using (var path = Rounded(0.5f, 0.5f, s - 1, s - 1, corner + 0.5f))
            g.DrawPath(stroke, path);

        using (var left = new SolidBrush(cpu))
        using (var path = Rounded(insetX, insetX, lobeW, lobeH, corner))
            g.FillPath(left, path);

        using (var right = new SolidBrush(gpu))
        using (var path = Rounded(insetX + lobeW + gutter, insetX, lobeW, lobeH, corner))
            g.FillPath(right, path);

        // Status corner dot. Bright status hues have no contrast against a
        // red or orange bar — the ring is what makes it readable on any
        // background.
        var dot = Math.Max(5f, s * 0.28f);
        // For s = 32 the dot is 8.96 across at x and y of 20.8, overlapping the GPU lobe's
        // lower-right corner.
        var margin = Math.Max(1.2f, s * 0.07f);
        var dotX = s - margin - dot;
        var dotY = s - margin - dot;
        using (var fill = new SolidBrush(status))
            g.FillEllipse(fill, dotX, dotY, dot, dot);
        // Ring width grows with size, 1.6 px at s = 32, with a floor of 1 px.
        using (var ring = new Pen(Ink, Math.Max(1f, s / 20f)))
            g.DrawEllipse(ring, dotX, dotY, dot, dot);

        if (gameAttention)
        {
            // The game marker mirrors the status dot into the bottom-left corner at a smaller
            // scale, overlapping the CPU lobe.
            var gDot = Math.Max(3.5f, s * 0.20f);
            var gx = margin;
            var gy = s - margin - gDot;
            using var gold = new SolidBrush(GameGold);
            g.FillEllipse(gold, gx, gy, gDot, gDot);
            using var goldRing = new Pen(Ink, Math.Max(1f, s / 20f));
            g.DrawEllipse(goldRing, gx, gy, gDot, gDot);
        }

        // Temperature stamp: the hotter reading, centered with a dark halo.
        if (hotterTemp is { } t)
        {
            var label = t.ToString();
            // 11-px text for frames of 32 px and up, 8-px text for the 24-px frame.
            var fontPx = s >= 32 ? 11f : 8f;
            using var font = new Font("Segoe UI", fontPx, FontStyle.Bold, GraphicsUnit.Pixel);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // GenericTypographic measures without GDI+ padding, so the centering below uses the
            // glyphs' real extent.
            var measured = g.MeasureString(label, font, PointF.Empty, StringFormat.GenericTypographic);
            var tx = (s - measured.Width) / 2f;
            // The text is lifted 1 px above true center.
            var ty = (s - measured.Height) / 2f - 1f;
            using (var halo = new SolidBrush(Color.FromArgb(230, 15, 15, 17)))
            {
                // Drawing the label eight times at 1-px offsets in all directions makes a dark
                // outline so white digits read on any bar color.
                foreach (var (ox, oy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1), (-1, -1), (1, -1), (-1, 1), (1, 1) })
                    g.DrawString(label, font, halo, tx + ox, ty + oy, StringFormat.GenericTypographic);
            }
            using var fg = new SolidBrush(Color.White);
            g.DrawString(label, font, fg, tx, ty, StringFormat.GenericTypographic);
        }
    }

    static GraphicsPath Rounded(float x, float y, float w, float h, float r)
    {
        // The radius is clamped to half the shorter side so opposite arcs never overlap, with a
        // small floor that keeps every arc's size above zero.
        r = Math.Max(0.1f, Math.Min(r, Math.Min(w, h) / 2f));
        var d = r * 2f;
        var path = new GraphicsPath();
        // Corner arcs are added clockwise from the top-left; CloseFigure joins them with straight
        // edges.
        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + w - d, y, d, d, 270, 90);
        path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        path.AddArc(x, y + h - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Build a .ico containing every frame, so the shell can pick the size it
    /// needs for the current DPI.
    /// </summary>
    static Icon ToMultiSizeIcon(IReadOnlyList<Bitmap> frames)
    {
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // ICO header: a reserved zero, type 1 for icon, then the number of frames.
            bw.Write((short)0);
            bw.Write((short)1);
            bw.Write((short)frames.Count);

            var images = new List<byte[]>(frames.Count);
            foreach (var bmp in frames)
                images.Add(EncodeIcoFrame(bmp));

            // Image data starts after the 6-byte header and one 16-byte directory entry per frame:
            // four frames put the first image at byte 70.
            var offset = 6 + 16 * frames.Count;
            for (var i = 0; i < frames.Count; i++)
            {
                var bmp = frames[i];
                // The one-byte size fields hold 0 to mean 256.
                bw.Write((byte)(bmp.Width == 256 ? 0 : bmp.Width));
                bw.Write((byte)(bmp.Height == 256 ? 0 : bmp.Height));
                bw.Write((byte)0);
                bw.Write((byte)0);
                bw.Write((short)1);
                bw.Write((short)32);
                // Each entry records its image's byte length and absolute offset; the offset then
                // advances by that length so images sit back to back in directory order.
                bw.Write(images[i].Length);
                bw.Write(offset);
                offset += images[i].Length;
            }

            foreach (var image in images)
                bw.Write(image);

            bw.Flush();
        }

        // The stream is rewound so Icon reads from the start of the written bytes.
        ms.Position = 0;
        using var loaded = new Icon(ms);
        // The clone is returned because the loaded icon is disposed with the memory stream it was
        // read from.
        return (Icon)loaded.Clone();
    }

    static byte[] EncodeIcoFrame(Bitmap bmp)
    {
        Bitmap? converted = null;
        var source = bmp;
        // Frames in another pixel format are first redrawn into a 32-bit premultiplied copy, which
        // is disposed in the finally block.
        if (bmp.PixelFormat != PixelFormat.Format32bppPArgb)
        {
            converted = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(converted);
            g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
            source = converted;
        }

        try
        {
            var w = source.Width;
            var h = source.Height;
            var rowBytes = w * 4;
            // The AND-mask rows are one bit per pixel padded to 4 bytes: a 16-px-wide frame needs
            // 4 bytes per row.
            var maskRow = ((w + 31) / 32) * 4;

            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            // BITMAPINFOHEADER (height doubled for XOR + AND masks).
            bw.Write(40);
            bw.Write(w);
            // The height field is doubled because an icon image holds the color rows followed by
            // an equal-height mask.
            bw.Write(h * 2);
            bw.Write((short)1);
            bw.Write((short)32);
            bw.Write(0);
            // Image size covers only the color rows, 4 bytes per pixel with no padding.
            bw.Write(rowBytes * h);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);

            // Locked as straight (non-premultiplied) ARGB, which is what the icon format expects.
            var data = source.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[rowBytes];
                // Rows are written bottom-up, as bitmap DIBs require, reading each through the
                // stride so padding in the locked data is skipped.
                for (var y = h - 1; y >= 0; y--)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, rowBytes);
                    bw.Write(row);
                }
            }
            finally
            {
                source.UnlockBits(data);
            }

            // An all-zero AND mask leaves per-pixel transparency to the alpha channel of the
            // 32-bit color data.
            bw.Write(new byte[maskRow * h]);
            bw.Flush();
            return ms.ToArray();
        }
        finally
        {
            converted?.Dispose();
        }
    }
}

/*
 * Builds a fixed set of rectangular optical regions over the panel and mirrors the windows behind
 * it into each region through DWM thumbnails, each drawn from a displaced, slightly magnified
 * patch of its source window. The constructor lays the regions down once: a stack of full-panel
 * layers shifted along a spiral for scattering, then thin edge strips and corner tiles for the
 * bevel. Refresh collects qualifying windows, registers one thumbnail per region per window
 * whenever that window set changes, and rewrites thumbnail rectangles when the panel or a source
 * window moves. Each thumbnail array stays index-aligned with the region list, so regions must not
 * change after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Reprise.Platform.Windows.Glass;

internal sealed class GlassScene : IDisposable
{
    /// <summary>
    /// Each region reads a source span 1/1.015 of its own size and stretches it back, so a 100 px
    /// region samples about 98.5 px of the window behind.
    /// </summary>
    internal const float Magnification = 1.015f;
    const float ScatteringSigma = 14f;
    /// <summary>
    /// Each layer costs one thumbnail per source window; with up to 80 bevel regions a window can
    /// take up to 208 thumbnails.
    /// </summary>
    const int ScatteringSamples = 128;
    const byte BevelOpacity = 20;
    readonly nint _parent, _foreground;
    readonly Vector2 _size;
    readonly int _sourceMargin;
    readonly List<OpticalRegion> _regions = [];
    readonly List<SourceWindow> _sources = [];
    GlassNativeWindow.Rectangle _lastBounds;
    bool _disposed;

    internal int RegionCount => _regions.Count;
    /// <summary>
    /// Counts only windows whose first thumbnail registered, which is what the backdrop treats as
    /// the effect being available.
    /// </summary>
    internal int SourceCount => _sources.Count(source => source.Thumbnails.Length > 0 && source.Thumbnails[0] != 0);

    internal GlassScene(nint parent, nint foreground, Vector2 size, float scale)
    {
        _parent = parent;
        _foreground = foreground;
        _size = size;
        // Search margin in physical pixels, e.g. scale 1.5 gives ceil(111) = 111, so windows just
        // outside the panel that offset samples can reach are still captured.
        _sourceMargin = (int)MathF.Ceiling(74f * scale);
        AddScatteredBackground(scale, size);
        // Clamped to half the shorter side so edge bands cannot cross; at scale 1 on a 300×100
        // panel, padding is 16 and each of the four bands is 4 px.
        float padding = Math.Min(16f * scale, Math.Min(size.X, size.Y) / 2f);
        float band = padding / 4f;
        for (int i = 0; i < 4; i++)
        {
            float by = i * band;
            AddRegion(scale, padding, by, size.X - padding, by + band, default, BevelOpacity);
            AddRegion(scale, padding, size.Y - by - band, size.X - padding, size.Y - by, default, BevelOpacity);
            AddRegion(scale, by, padding, by + band, size.Y - padding, default, BevelOpacity);
            AddRegion(scale, size.X - by - band, padding, size.X - by, size.Y - padding, default, BevelOpacity);
            // Fills each corner with a 4×4 grid of band-sized tiles, 64 in all, while the strips
            // above give 16, each carrying its own displacement.
            for (int j = 0; j < 4; j++)
            {
                foreach (bool right in new[] { false, true })
                    foreach (bool bottom in new[] { false, true })
                    {
                        float x = right ? size.X - by - band : by;
                        float y = bottom ? size.Y - j * band - band : j * band;
                        AddRegion(scale, x, y, x + band, y + band, default, BevelOpacity);
                    }
            }
        }
    }

    void AddRegion(float scale, float left, float top, float right, float bottom, Vector2 sourceOffset = default, byte opacity = 255)
    {
        // Edges are rounded separately rather than rounding the width, so neighbouring regions
        // that share a float edge meet on the same pixel without gaps or overlap.
        int x = (int)MathF.Round(left), y = (int)MathF.Round(top);
        int width = (int)MathF.Round(right) - x, height = (int)MathF.Round(bottom) - y;
        // Thin bands on small panels can round to zero size; these are dropped, so the region
        // count can be below 208.
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // Displacement is computed in unscaled units at the region's centre and converted back to
        // pixels, keeping the bend the same at any DPI.
        Vector2 displacement = GlassOptics.Displacement(new Vector2(x + width / 2f, y + height / 2f) / scale, _size / scale, 16f) * scale;
        _regions.Add(new OpticalRegion(x, y, width, height, displacement + sourceOffset, opacity));
    }

    void AddScatteredBackground(float scale, Vector2 size)
    {
        // The golden angle, about 2.4 rad, spreads consecutive samples around the circle without
        // lining up.
        float increment = MathF.PI * (3f - MathF.Sqrt(5f));
        float hiddenCdf = 1f - MathF.Exp(-4.5f);
        for (int i = 0; i < ScatteringSamples; i++)
        {
            float percentile = (i + .5f) / ScatteringSamples;
            // Inverse Rayleigh CDF with the top tail cut off: as the percentile nears 1 the log
            // term reaches -4.5, so the largest offset is 14 × 3 = 42 units.
            float distance = ScatteringSigma * MathF.Sqrt(-2f * MathF.Log(1f - percentile * hiddenCdf));
            float angle = i * increment;
            Vector2 offset = new(MathF.Cos(angle), MathF.Sin(angle)); offset *= distance * scale;
            // Opacity 255/(i+1) gives 255, 128, 85, … 2; layered over each other in order, these
            // weights average all layers equally.
            AddRegion(scale, 0, 0, size.X, size.Y, offset, (byte)Math.Round(255d / (i + 1)));
        }
    }

    internal void Refresh(GlassNativeWindow.Rectangle bounds)
    {
        var found = FindSources(bounds);
        // Handles are compared in order, so a change in ordering alone also triggers
        // re-registration.
        bool sequenceChanged = !_sources.Select(source => source.Handle).SequenceEqual(found.Select(source => source.Handle));
        if (sequenceChanged)
        {
            ReleaseSources();
            foreach (var (handle, _) in found)
            {
                nint[] thumbnails = new nint[_regions.Count];
                // Bounds start empty and are set only once the thumbnails get their properties, so a
                // failed size query below is retried on the next call.
                var source = new SourceWindow(handle, default, thumbnails);
                _sources.Add(source);
                for (int i = 0; i < thumbnails.Length; i++)
                {
                    // On a failed registration the rest of the array stays zero; later loops skip
                    // zero entries and SourceCount ignores a source whose first entry is zero.
                    if (DwmRegisterThumbnail(_parent, handle, out thumbnails[i]) < 0)
                    {
                        break;
                    }
                }
            }
        }
        for (int i = 0; i < _sources.Count; i++)
        {
            // found and _sources line up by index here, because they either matched or _sources
            // was just rebuilt from found.
            var source = _sources[i]; var rectangle = found[i].Rectangle;
            // Rewriting hundreds of thumbnails costs native calls, so work is skipped unless the
            // window set, the source rectangle or the panel moved.
            if (!sequenceChanged && rectangle.Equals(source.Bounds) && bounds.Equals(_lastBounds))
            {
                continue;
            }
            // When the size query fails, Bounds stays stale, so the next call retries this source.
            if (source.Thumbnails.Length == 0 || source.Thumbnails[0] == 0 || DwmQueryThumbnailSourceSize(source.Thumbnails[0], out var nativeSize) < 0)
            {
                continue;
            }
            for (int j = 0; j < _regions.Count; j++)
            {
                nint thumbnail = source.Thumbnails[j];
                if (thumbnail != 0)
                {
                    var properties = Properties(_regions[j], bounds, rectangle, nativeSize);
                    DwmUpdateThumbnailProperties(thumbnail, ref properties);
                }
            }
            // SourceWindow is an immutable record, so the updated copy replaces the list entry.
            _sources[i] = source with { Bounds = rectangle };
        }
        // Stored only after all sources are processed, so every source compares against the same
        // previous panel bounds.
        _lastBounds = bounds;
    }

    List<(nint Handle, GlassNativeWindow.Rectangle Rectangle)> FindSources(GlassNativeWindow.Rectangle bounds)
    {
        var found = new List<(nint, GlassNativeWindow.Rectangle)>();
        var seen = new HashSet<nint>();
        // Follows GetWindow with command 2 from the panel's window; the seen set stops the walk if
        // a handle ever repeats.
        for (nint window = GetWindow(_foreground, GlassNativeWindow.GwHwndNext); window != 0 && seen.Add(window); window = GetWindow(window, GlassNativeWindow.GwHwndNext))
        {
            if (window == _parent || !IsWindowVisible(window) || IsIconic(window))
            {
                continue;
            }
            // A nonzero value read into cloaked means DWM is hiding the window even though
            // IsWindowVisible is true.
            if (DwmGetWindowAttribute(window, 14, out int cloaked, 4) >= 0 && cloaked != 0)
            {
                continue;
            }
            if (!GetWindowRect(window, out var rectangle))
            {
                continue;
            }
            if (rectangle.Right <= bounds.Left - _sourceMargin || rectangle.Left >= bounds.Right + _sourceMargin ||
                rectangle.Bottom <= bounds.Top - _sourceMargin || rectangle.Top >= bounds.Bottom + _sourceMargin)
            {
                continue;
            }
            // Zero-size rectangles would divide by zero when Properties converts to the
            // thumbnail's native size.
            if (rectangle.Right <= rectangle.Left || rectangle.Bottom <= rectangle.Top)
            {
                continue;
            }
            found.Add((window, rectangle));
        }
        // Reversed so sources register in the opposite order to the walk; Refresh's handle
        // comparison depends on this order being stable.
        found.Reverse();
        return found;
    }

    ThumbnailProperties Properties(OpticalRegion region, GlassNativeWindow.Rectangle bounds, GlassNativeWindow.Rectangle source, NativeSize sourceSize)
    {
        const uint Enabled = 0x00000001, Rectangle = 0x00000002, Opacity = 0x00000004, Visible = 0x00000008, ClientOnly = 0x00000010;
        // Screen position that the region's top-left samples: the refracted point inside the panel
        // plus the panel's screen origin.
        Vector2 origin = GlassOptics.SourcePosition(new Vector2(region.Left, region.Top), _size, region.Displacement) + new Vector2(bounds.Left, bounds.Top);
        float left = MathF.Max(source.Left, origin.X), top = MathF.Max(source.Top, origin.Y);
        // The sampled span is clipped to the source window; e.g. origin.X 500, window Left 530 and
        // region width 100 give left 530 and right min(window Right, about 598.5).
        float right = MathF.Min(source.Right, origin.X + region.Width / Magnification), sourceBottom = MathF.Min(source.Bottom, origin.Y + region.Height / Magnification);
        var properties = new ThumbnailProperties
        {
            Flags = Enabled | Rectangle | Opacity | Visible | ClientOnly,
            Opacity = region.Opacity,
            Visible = right > left && sourceBottom > top ? 1 : 0
        };
        // A hidden thumbnail needs no rectangles, which also avoids converting an empty span.
        if (properties.Visible == 0)
        {
            return properties;
        }
        // Window rectangle pixels can differ from the thumbnail's native size, e.g. native 1600
        // over a 1200 px rectangle gives xScale 1.333.
        float xScale = sourceSize.Width / (float)(source.Right - source.Left), yScale = sourceSize.Height / (float)(source.Bottom - source.Top);
        properties.Source = new()
        {
            Left = (int)MathF.Round((left - source.Left) * xScale),
            Top = (int)MathF.Round((top - source.Top) * yScale),
            Right = (int)MathF.Round((right - source.Left) * xScale),
            Bottom = (int)MathF.Round((sourceBottom - source.Top) * yScale)
        };
        // The clipped span is placed at its offset from the sample origin, magnified: with the
        // numbers above, Left = region.Left + round(30 × 1.015) = region.Left + 30.
        properties.Destination = new()
        {
            Left = region.Left + (int)MathF.Round((left - origin.X) * Magnification),
            Top = region.Top + (int)MathF.Round((top - origin.Y) * Magnification),
            Right = region.Left + (int)MathF.Round((right - origin.X) * Magnification),
            Bottom = region.Top + (int)MathF.Round((sourceBottom - origin.Y) * Magnification)
        };
        return properties;
    }

    void ReleaseSources()
    {
        foreach (var source in _sources)
        {
            foreach (nint thumbnail in source.Thumbnails)
            {
                if (thumbnail != 0)
                {
                    DwmUnregisterThumbnail(thumbnail);
                }
            }
        }
        // After clearing, the next Refresh sees a changed handle sequence and re-registers.
        _sources.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        ReleaseSources();
    }

    sealed record OpticalRegion(int Left, int Top, int Width, int Height, Vector2 Displacement, byte Opacity);
    /// <summary>
    /// Thumbnails holds one handle per region, in region order, with zero where registration
    /// failed.
    /// </summary>
    sealed record SourceWindow(nint Handle, GlassNativeWindow.Rectangle Bounds, nint[] Thumbnails);
    [StructLayout(LayoutKind.Sequential)]
    struct NativeSize { public int Width, Height; }
    /// <summary>
    /// Field order and packing must match what DwmUpdateThumbnailProperties reads, or the native
    /// call gets shifted values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct ThumbnailProperties
    {
        public uint Flags;
        public GlassNativeWindow.Rectangle Destination, Source;
        public byte Opacity;
        public int Visible, ClientOnly;
    }

    [DllImport("user32.dll")] static extern nint GetWindow(nint handle, uint command);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] static extern bool IsIconic(nint handle);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint handle, out GlassNativeWindow.Rectangle bounds);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint handle, uint attribute, out int value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmRegisterThumbnail(nint destination, nint source, out nint thumbnail);
    [DllImport("dwmapi.dll")] static extern int DwmQueryThumbnailSourceSize(nint thumbnail, out NativeSize size);
    [DllImport("dwmapi.dll")] static extern int DwmUpdateThumbnailProperties(nint thumbnail, ref ThumbnailProperties properties);
    [DllImport("dwmapi.dll")] static extern int DwmUnregisterThumbnail(nint thumbnail);
}

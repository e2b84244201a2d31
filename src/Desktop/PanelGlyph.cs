/*
 * A single-colour vector icon drawn at IconSize, centred in its bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Reprise.Desktop;

internal static class PanelIcons
{
    internal static readonly Geometry MusicNote = Geometry.Parse(
        "M9 3v10.55A4 4 0 1 0 11 17V7h4V3H9z");
}

internal sealed class PanelGlyph : Control
{
    private IBrush? _foreground = Brushes.Black;

    public Geometry? Icon { get; set; }

    public double IconSize { get; set; } = 16;

    public IBrush? Foreground
    {
        get => _foreground;
        set
        {
            _foreground = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The control always asks for an IconSize square, whatever space it is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(IconSize, IconSize);

    public override void Render(DrawingContext context)
    {
        if (Icon is null) return;
        var bounds = Icon.Bounds;
        // The longer side of the path fills IconSize: bounds of 12 by 16 at IconSize 16 give a
        // scale of 1, and 24 by 16 give 0.667.
        var scale = IconSize / Math.Max(bounds.Width, bounds.Height);
        // The path is moved to the origin, scaled, then moved so the scaled shape sits in the
        // middle of the control's own Bounds.
        var transform = Matrix.CreateTranslation(-bounds.X, -bounds.Y) * Matrix.CreateScale(scale, scale)
            * Matrix.CreateTranslation((Bounds.Width - bounds.Width * scale) / 2, (Bounds.Height - bounds.Height * scale) / 2);
        using (context.PushTransform(transform))
        {
            context.DrawGeometry(_foreground, null, Icon);
        }
    }
}

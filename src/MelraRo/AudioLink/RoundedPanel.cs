/*
 * Paints a rounded card: the whole control is first cleared to the window background, so the
 * corners left outside the path show that colour, then a path of four corner arcs joined by
 * straight edges is filled with the panel's BackColor and outlined in the border colour.
 */
using System.Drawing.Drawing2D;

namespace MelraRo.AudioLink;

/// <summary>
/// A card: a rounded Surface2 panel with a thin border, drawn on the window background.
/// </summary>
internal sealed class RoundedPanel : Panel
{
    private const int Radius = 12;

    public RoundedPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = StudioPalette.Surface2;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(StudioPalette.Background);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = new GraphicsPath();
        // Right and bottom arcs start 2 * Radius in from the far edges, less one pixel so the
        // outline stays inside; a 200 by 100 panel puts them at x 175 and y 75.
        var right = Width - 1 - 2 * Radius;
        var bottom = Height - 1 - 2 * Radius;
        path.AddArc(0, 0, 2 * Radius, 2 * Radius, 180, 90);
        path.AddArc(right, 0, 2 * Radius, 2 * Radius, 270, 90);
        path.AddArc(right, bottom, 2 * Radius, 2 * Radius, 0, 90);
        path.AddArc(0, bottom, 2 * Radius, 2 * Radius, 90, 90);
        path.CloseFigure();
        using var fill = new SolidBrush(BackColor);
        using var border = new Pen(StudioPalette.Border);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(border, path);
    }
}

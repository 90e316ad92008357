namespace MelraRo.AudioLink;

/// <summary>
/// A flat button in the dark theme; the accent colours unless a caller sets its own.
/// </summary>
internal sealed class StudioButton : Button
{
    public StudioButton()
    {
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI Semibold", 9f);
        ForeColor = StudioPalette.Text;
        NormalColor = Color.FromArgb(16, 59, 73);
        HoverColor = Color.FromArgb(21, 78, 96);
        BorderColor = StudioPalette.Accent;
    }

    public Color NormalColor { get => BackColor; set => BackColor = value; }
    public Color HoverColor { get => FlatAppearance.MouseOverBackColor; set => FlatAppearance.MouseOverBackColor = value; }
    public Color BorderColor { get => FlatAppearance.BorderColor; set => FlatAppearance.BorderColor = value; }
}

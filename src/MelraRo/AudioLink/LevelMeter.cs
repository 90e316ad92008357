namespace MelraRo.AudioLink;

/// <summary>
/// A horizontal peak meter. Value runs from 0 to 1; the bar turns to Warning and then Danger near
/// full scale.
/// </summary>
internal sealed class LevelMeter : Control
{
    private float _value;

    public LevelMeter()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = StudioPalette.Background;
    }

    public float Value
    {
        get => _value;
        set
        {
            _value = Math.Max(0f, Math.Min(1f, value));
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var color = _value < 0.75f ? StudioPalette.Success : _value < 0.95f ? StudioPalette.Warning : StudioPalette.Danger;
        using var bar = new SolidBrush(color);
        using var border = new Pen(StudioPalette.Border);
        e.Graphics.FillRectangle(bar, 0, 0, (int)(_value * Width), Height);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}

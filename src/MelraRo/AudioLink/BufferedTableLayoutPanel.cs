namespace MelraRo.AudioLink;

/// <summary>
/// A double-buffered grid, so the cards do not flicker while the window is resized.
/// </summary>
internal sealed class BufferedTableLayoutPanel : TableLayoutPanel
{
    public BufferedTableLayoutPanel() => DoubleBuffered = true;
}

/*
 * Holds the fixed colours that the custom controls share: LevelMeter picks Success, Warning or
 * Danger by level, buttons take Text and Accent, and cards clear to Background before filling with
 * Surface2.
 */
namespace MelraRo.AudioLink;

/// <summary>
/// The dark theme's colours: cards and inputs are Surface2 on the Background.
/// </summary>
internal static class StudioPalette
{
    public static readonly Color Background = Color.FromArgb(9, 14, 21);
    public static readonly Color Surface2 = Color.FromArgb(14, 23, 33);
    public static readonly Color Border = Color.FromArgb(37, 55, 72);
    public static readonly Color Text = Color.FromArgb(229, 236, 243);
    public static readonly Color Muted = Color.FromArgb(136, 153, 170);
    public static readonly Color Accent = Color.FromArgb(77, 201, 240);
    public static readonly Color Success = Color.FromArgb(74, 222, 128);
    public static readonly Color Warning = Color.FromArgb(250, 190, 60);
    public static readonly Color Danger = Color.FromArgb(244, 104, 110);
}

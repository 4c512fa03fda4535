using System.Windows.Media;

namespace DravoLor.Games.BubbleShooter;

/// <summary>
/// The 6 bubble colors, stored as WPF Color values so the renderer doesn't
/// have to parse hex strings every frame.
/// </summary>
internal static class BubblePalette
{
    /// <summary>Bubble colors, indexed 0..5.</summary>
    public static readonly Color[] Colors = new[]
    {
        Color.FromRgb(0xFF, 0x6B, 0x6B),  // red
        Color.FromRgb(0xFF, 0xD9, 0x3D),  // yellow
        Color.FromRgb(0x4D, 0xC0, 0xFF),  // blue
        Color.FromRgb(0x6E, 0xE7, 0x8A),  // green
        Color.FromRgb(0xB3, 0x8B, 0xFF),  // purple
        Color.FromRgb(0xFF, 0x8B, 0xC4),  // pink
    };
}

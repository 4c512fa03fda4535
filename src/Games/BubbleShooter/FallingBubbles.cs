namespace DravoLor.Games.BubbleShooter;

/// <summary>A bubble being popped, with its color, position and the
/// moment the pop started.</summary>
internal sealed class PoppingBubble
{
    /// <summary>
    /// Palette index 0..5, not a WPF Color.
    /// </summary>
    public int Color;
    public double X;
    public double Y;
    /// <summary>
    /// UTC, compared against DateTime.UtcNow in TickAnimations.
    /// </summary>
    public DateTime Start;

    public PoppingBubble(int color, double x, double y, DateTime start)
    { Color = color; X = x; Y = y; Start = start; }
}

/// <summary>A bubble independent of the grid, falling under gravity until
/// it leaves the bottom of the playfield. <see cref="Done"/> is set by the
/// state's tick when the bubble exits the visible area.</summary>
internal sealed class FallingBubble
{
    public int Color;
    public double X;
    public double Y;
    /// <summary>
    /// Pixels per tick. Vy grows by the gravity constant on each tick.
    /// </summary>
    public double Vx;
    public double Vy;
    public bool Done;

    /// <summary>
    /// Must stay a class, because TickAnimations mutates each instance inside a foreach.
    /// </summary>
    public FallingBubble(int color, double x, double y, double vx, double vy)
    { Color = color; X = x; Y = y; Vx = vx; Vy = vy; }
}

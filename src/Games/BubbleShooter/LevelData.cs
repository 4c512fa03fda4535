namespace DravoLor.Games.BubbleShooter;

/// <summary>
/// One precomputed level, produced by LevelGenerator for level N.
/// </summary>
internal sealed class LevelData
{
    /// <summary>2D array indexed [row][col]. -1 = empty cell, 0..5 =
    /// bubble color slot. Always sized [MaxRows][Cols] even when
    /// fewer rows are populated, the inactive rows stay -1.</summary>
    public required int[,] Grid { get; init; }
    /// <summary>
    /// The generator's row target. Shaped layouts can fill up to two rows beyond it, e.g. a 12-row
    /// diamond also fills rows 12 and 13.
    /// </summary>
    public required int Rows { get; init; }
    /// <summary>Number of bubble colors used in this level (3..6).</summary>
    public required int ColorCount { get; init; }
    /// <summary>Number of shots allowed for this level.</summary>
    public required int ShotLimit { get; init; }
    /// <summary>
    /// Clamped to 1..TotalLevels by the generator.
    /// </summary>
    public required int Level { get; init; }
}

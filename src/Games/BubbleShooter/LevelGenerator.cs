using System;

namespace DravoLor.Games.BubbleShooter;

/// <summary>
/// Deterministic procedural level generator. The same level number always
/// produces an identical layout.
/// </summary>
internal static class LevelGenerator
{
    public const int TotalLevels = 1000;

    /// <summary>Generate a bubble grid for level N. Most levels use a
    /// random fill that gets denser with the level number. Levels divisible
    /// by 50, 25, 10 and 7 swap in shaped layouts (diamond, heart, triangle,
    /// stripes) to give the campaign a sense of progression beyond just
    /// "more rows."</summary>
    public static LevelData Generate(int level)
    {
        if (level < 1) level = 1;
        if (level > TotalLevels) level = TotalLevels;
        // Seeded from the level number alone. Every fill and the top-row fix draw from this one
        // sequence, so reordering calls changes the layouts.
        var rng = new Random(level * 7919 + 31337);

        // Difficulty curve:
        //  - Level 1: 3 colors, 4 rows, 60 shots
        //  - Level 100: 4 colors, 7 rows
        //  - Level 240+: 6 colors; rows capped at 12 from level 240
        //  - Level 1000: 6 colors, 12 rows, 25 shots
        int colorCount = 3 + level / 80;
        // Reaches the cap of 6 at level 240 (3 + 240/80).
        if (colorCount > BubblePalette.Colors.Length) colorCount = BubblePalette.Colors.Length;
        int rows = 4 + level / 30;                     // grows steeply with level
        // E.g. level 100 gives 4 + 3 = 7 rows. Level 240 reaches the cap of 12.
        if (rows > 12) rows = 12;
        double density = 0.55 + level * 0.0006;        // 0.55 -> 0.98
        // The cap is reached around level 717.
        if (density > 0.98) density = 0.98;
        // Bottoms out at 25 from level 875.
        int shotLimit = Math.Max(60 - level / 25, 25); // 60 @1 -> 25 @1000

        var grid = new int[HexGrid.MaxRows, HexGrid.Cols];
        // A new int array is all 0, which is a colour, so every cell must be set to -1 explicitly.
        for (int r = 0; r < HexGrid.MaxRows; r++)
            for (int c = 0; c < HexGrid.Cols; c++) grid[r, c] = -1;

        // Themed levels swap the random fill for a recognizable shape.
        if (level % 50 == 0) FillDiamond(grid, rows, colorCount, rng);
        else if (level % 25 == 0) FillHeart(grid, rows, colorCount, rng);
        else if (level % 10 == 0) FillTriangle(grid, rows, colorCount, rng);
        else if (level % 7 == 0) FillStripes(grid, rows, colorCount, rng);
        else FillRandom(grid, rows, density, colorCount, rng);

        // Always seed at least one populated cell in the top row. An
        // unlucky seed could otherwise give an empty top row, so a random
        // cell in row 0 is filled.
        bool anyPopulated = false;
        // Row 0 is the only anchor for FindDisconnectedFromTop. With it empty, the first pop would
        // drop the whole board.
        for (int c = 0; c < HexGrid.MaxColForRow(0); c++)
            if (grid[0, c] >= 0) { anyPopulated = true; break; }
        if (!anyPopulated) grid[0, rng.Next(HexGrid.MaxColForRow(0))] = rng.Next(colorCount);

        return new LevelData
        {
            Grid = grid,
            Rows = rows,
            ColorCount = colorCount,
            ShotLimit = shotLimit,
            Level = level
        };
    }

    /// <summary>Rectangle fill with the requested density, used for the
    /// default level shape.</summary>
    private static void FillRandom(int[,] grid, int rows, double density, int colorCount, Random rng)
    {
        for (int r = 0; r < rows; r++)
        {
            int cols = HexGrid.MaxColForRow(r);
            for (int c = 0; c < cols; c++)
            {
                if (rng.NextDouble() < density) grid[r, c] = rng.Next(colorCount);
            }
        }
    }

    /// <summary>Diamond silhouette centered on row rows/2. Color cycles
    /// deterministically per cell (r + c) % colorCount so the diamond
    /// doesn't come out as one homogeneous block.</summary>
    private static void FillDiamond(int[,] grid, int rows, int colorCount, Random rng)
    {
        // E.g. level 50 has rows 5 and centre row 2, giving widths 1, 3, 5, 3, 1. Rows 5 and 6
        // then get a single cell each, as half stays 0.
        int centerRow = rows / 2;
        int centerCol = 6; // slightly right of center on a 12-wide board
        for (int r = 0; r < Math.Min(rows + 2, HexGrid.MaxRows); r++)
        {
            int dist = Math.Abs(r - centerRow);
            int half = Math.Max(centerRow - dist, 0);
            int cols = HexGrid.MaxColForRow(r);
            for (int c = 0; c < cols; c++)
            {
                if (Math.Abs(c - centerCol) <= half)
                    grid[r, c] = (r + c) % colorCount;
            }
        }
    }

    /// <summary>Triangle with apex at top, growing by one column on
    /// each side per row.</summary>
    private static void FillTriangle(int[,] grid, int rows, int colorCount, Random rng)
    {
        int centerCol = 6;
        for (int r = 0; r < Math.Min(rows + 1, HexGrid.MaxRows); r++)
        {
            // E.g. level 10 has rows 4, giving widths 1, 3, 5, 7, 9 over rows 0..4.
            int half = r; // 1 col per side per row
            int cols = HexGrid.MaxColForRow(r);
            for (int c = 0; c < cols; c++)
            {
                if (Math.Abs(c - centerCol) <= half)
                    grid[r, c] = r % colorCount; // one color per row
            }
        }
    }

    /// <summary>Heart silhouette - two humps flanking a center notch in the
    /// first three rows, then a narrowing triangle below. Each bubble gets
    /// a random color.</summary>
    private static void FillHeart(int[,] grid, int rows, int colorCount, Random rng)
    {
        int centerCol = 6;
        for (int r = 0; r < Math.Min(rows + 2, HexGrid.MaxRows); r++)
        {
            int cols = HexGrid.MaxColForRow(r);
            for (int c = 0; c < cols; c++)
            {
                bool show = false;
                int dx = c - centerCol;
                // Rows 0..2 fill cols 3..5 and 7..9, leaving col 6 empty.
                if (r < 3)
                {
                    // First three rows: skip the center col (notch in the heart)
                    if (dx >= -3 && dx <= -1 || dx >= 1 && dx <= 3) show = true;
                }
                else if (r < rows)
                {
                    // E.g. level 25 has rows 4: row 3 gets widen 1, which is cols 5..7. Rows 4 and
                    // 5 stay empty because r < rows fails.
                    int widen = Math.Max(rows - r, 1);
                    if (Math.Abs(dx) <= widen) show = true;
                }
                if (show)
                {
                    grid[r, c] = rng.Next(colorCount);
                }
            }
        }
    }

    /// <summary>Horizontal stripes, each row a single random color, so the
    /// player sees obvious chain opportunities.</summary>
    private static void FillStripes(int[,] grid, int rows, int colorCount, Random rng)
    {
        for (int r = 0; r < rows; r++)
        {
            int cols = HexGrid.MaxColForRow(r);
            // One draw per row, so each row is completely filled with a single colour.
            int pickedColor = rng.Next(colorCount);
            for (int c = 0; c < cols; c++)
                grid[r, c] = pickedColor;
        }
    }
}

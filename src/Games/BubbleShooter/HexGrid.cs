using System;
using System.Collections.Generic;

namespace DravoLor.Games.BubbleShooter;

/// <summary>
/// Grid math for hex bubble layouts. Each grid cell can be occupied by a
/// bubble (color 0..5) or empty (-1). Even rows start half a bubble in
/// from the left edge, odd rows a full bubble in, so each bubble center
/// sits in the gap between two bubbles of the row above/below.
///
/// Pixel space: origin top-left, x right, y down. Bubbles are circles
/// of radius <see cref="Radius"/> = 18.
/// </summary>
internal static class HexGrid
{
    /// <summary>Number of columns. 432 / 36 = 12 cells wide.</summary>
    public const int Cols = 12;

    /// <summary>Maximum supported rows.</summary>
    public const int MaxRows = 16;

    /// <summary>Bubble radius in pixels.</summary>
    public const double Radius = 18;

    /// <summary>Vertical center-to-center distance between rows. For
    /// triangular packing of radius-R circles, the rows are
    /// 2R * sin(60) = R * sqrt(3) apart.</summary>
    public static readonly double VerticalStep = Radius * Math.Sqrt(3);

    /// <summary>The pixel width of the playfield: 12 cells at 36px each = 432.
    /// Even rows hold 12 cells, odd rows 11.</summary>
    public const double BoardWidth = 432;

    /// <summary>Vertical extent of the playfield, computed from the max
    /// row count plus the bubble radius. Both canvas and click-coordinate
    /// math use this so they can never drift out of sync.</summary>
    public static readonly double BoardHeight =
        MaxRows * VerticalStep + Radius;

    /// <summary>
    /// Also the column pitch in GetCenter.
    /// </summary>
    public const double Diameter = Radius * 2;

    /// <summary>Pixel center of cell (row, col). Odd rows are shifted right
    /// by one radius relative to even rows so the layout tessellates like a
    /// honeycomb.</summary>
    public static (double x, double y) GetCenter(int row, int col)
    {
        // E.g. (0,0) maps to (18, 18) and (1,0) to (36, about 49.2). Odd row col 10 is centred at
        // 396. A col 11 would be centred at 432, past BoardWidth, hence one fewer cell.
        var offset = row % 2 == 0 ? Radius : Radius * 2;
        double x = col * Diameter + offset;
        double y = Radius + row * VerticalStep;
        return (x, y);
    }

    /// <summary>Inverse of <see cref="GetCenter"/>: map a pixel coordinate
    /// back to the closest grid cell. Makes a rough guess, then tests the
    /// surrounding 3x3 cells to catch edge cases near row boundaries.</summary>
    public static (int row, int col) NearestCell(double x, double y)
    {
        // Rough row guess first, then refine by testing 3x3.
        int row = (int)Math.Round((y - Radius) / VerticalStep);
        // The column guess uses the guessed row's offset, so it can be off by one along with the
        // row. The 3x3 search corrects both.
        var off = row % 2 == 0 ? Radius : Radius * 2;
        int col = (int)Math.Round((x - off) / Diameter);
        var best = (row, col);
        var bestDist = double.MaxValue;
        for (int dr = -1; dr <= 1; dr++)
        {
            for (int dc = -1; dc <= 1; dc++)
            {
                int r = row + dr, c = col + dc;
                if (r < 0 || c < 0) continue; // rows/cols can't go negative
                var (cx, cy) = GetCenter(r, c);
                double d = (cx - x) * (cx - x) + (cy - y) * (cy - y);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = (r, c);
                }
            }
        }
        // There is no upper bound check, and the result can exceed MaxRows or the row's column
        // count. Callers run IsValid.
        return best;
    }

    /// <summary>True if (row, col) lies inside the grid.</summary>
    public static bool IsValid(int row, int col)
        => row >= 0 && row < MaxRows && col >= 0 && col < MaxColForRow(row);

    /// <summary>Even rows have all <see cref="Cols"/> cells. Odd rows have
    /// one fewer because they are shifted right.</summary>
    public static int MaxColForRow(int row) => row % 2 == 0 ? Cols : Cols - 1;

    /// <summary>Yields the 6 cells adjacent to (row, col) in hex
    /// layout. The neighbor directions depend on row parity, that's
    /// inherent to the staggered tessellation.</summary>
    public static System.Collections.Generic.IEnumerable<(int row, int col)>
        Neighbors(int row, int col)
    {
        // Can yield off-grid coordinates at the edges, so callers filter with IsValid.
        yield return (row, col - 1);
        yield return (row, col + 1);
        // Even rows sit half a bubble left of their odd neighbours, so their diagonal neighbours
        // are col-1 and col. Odd rows use col and col+1.
        if (row % 2 == 0)
        {
            yield return (row - 1, col - 1);
            yield return (row - 1, col);
            yield return (row + 1, col - 1);
            yield return (row + 1, col);
        }
        else
        {
            yield return (row - 1, col);
            yield return (row - 1, col + 1);
            yield return (row + 1, col);
            yield return (row + 1, col + 1);
        }
    }
}

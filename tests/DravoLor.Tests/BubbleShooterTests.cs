using DravoLor.Games.BubbleShooter;

namespace DravoLor.Tests;

/// <summary>The bubble rules of GameState and HexGrid, on levels built here.</summary>
public class BubbleShooterTests
{
    /// <summary>
    /// Every cell starts empty (-1) except the given bubbles, on a two-row, two-colour level.
    /// </summary>
    static GameState NewGame(int shots, params (int row, int col, int color)[] bubbles)
    {
        var grid = new int[HexGrid.MaxRows, HexGrid.Cols];
        for (int r = 0; r < HexGrid.MaxRows; r++)
            for (int c = 0; c < HexGrid.Cols; c++) grid[r, c] = -1;
        foreach (var (r, c, color) in bubbles) grid[r, c] = color;
        return new GameState(new LevelData { Grid = grid, Rows = 2, ColorCount = 2, ShotLimit = shots, Level = 1 });
    }

    static void Fly(GameState s, double x, double y)
    {
        s.ShootAt(x, y);
        // Ticks until the shot lands. The 1000-tick cap means a shot that never lands fails the
        // asserts instead of hanging the test.
        for (int i = 0; i < 1000 && !s.TickShoot(); i++) { }
    }

    [Fact]
    public void NearestCellInvertsGetCenterOnEvenAndOddRows()
    {
        foreach (var (r, c) in new[] { (0, 0), (1, 0), (1, 10), (7, 5), (15, 11 - 1) })
        {
            var (x, y) = HexGrid.GetCenter(r, c);
            // A point 5 px off the centre must still map back to the same cell.
            Assert.Equal((r, c), HexGrid.NearestCell(x + 5, y - 5));
        }
        Assert.False(HexGrid.IsValid(1, 11));
    }

    [Fact]
    public void ShotSnapsToTheGridAndPlayContinues()
    {
        var s = NewGame(5, (0, 0, 0));
        Fly(s, 198, 0);
        Assert.Equal(0, s.Grid[0, 5]);
        Assert.Equal(GameStatus.Aiming, s.Status);
        Assert.Equal(4, s.ShotsRemaining);
        Assert.Equal(0, s.LastShotPopped);
    }

    [Fact]
    public void ThreeOfAColourPopAndClearingTheBoardWins()
    {
        var s = NewGame(5, (0, 5, 0), (0, 6, 0));
        Fly(s, HexGrid.BoardWidth / 2, 0);
        Assert.Equal(3, s.LastShotPopped);
        // Three popped bubbles give a score of 30.
        Assert.Equal(30, s.Score);
        Assert.Equal(3, s.Popping.Count);
        Assert.Equal(GameStatus.Won, s.Status);
    }

    [Fact]
    public void BubblesLeftHangingFallAndScore()
    {
        var s = NewGame(5, (0, 0, 0), (0, 5, 1));
        // Colours are set from the colour actually loaded, so the shot always matches the pair at
        // (0,5) and (0,6), whichever colour the game drew.
        int c = s.CurrentColor, other = 1 - c;
        s.Grid[0, 0] = other;
        s.Grid[0, 5] = c;
        s.Grid[0, 6] = c;
        s.Grid[1, 6] = other;
        Fly(s, HexGrid.BoardWidth / 2, 0);
        Assert.Equal(3, s.LastShotPopped);
        Assert.Equal(1, s.LastShotCombo);
        Assert.Single(s.Falling);
        Assert.Equal(-1, s.Grid[1, 6]);
        Assert.Equal(other, s.Grid[0, 0]);
        // The three popped bubbles score 30 and the single bubble that falls scores 50.
        Assert.Equal(30 + 50, s.Score);
        Assert.Equal(GameStatus.Aiming, s.Status);
    }

    [Fact]
    public void RunningOutOfShotsLoses()
    {
        var s = NewGame(1, (0, 0, 0));
        Fly(s, 198, 0);
        Assert.Equal(GameStatus.Lost, s.Status);
        s.ShootAt(198, 0);
        Assert.Equal(GameStatus.Lost, s.Status);
    }
}

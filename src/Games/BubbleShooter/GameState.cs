namespace DravoLor.Games.BubbleShooter;

/// <summary>Aiming = waiting for the next click. Shooting = flying.
/// Resolving = the shot is being wrapped up. Won/Lost are terminal.</summary>
internal enum GameStatus { Aiming, Shooting, Resolving, Won, Lost }

/// <summary>Authoritative gameplay state, created per level. Mutations are
/// deliberately procedural rather than event-driven to keep the timing
/// predictable - the UI drives the loop by calling <see cref="TickShoot"/>
/// and <see cref="TickAnimations"/>.</summary>
internal sealed class GameState
{
    /// <summary>
    /// Pixels per tick. Kept below TouchDistance (34.2) so a shot cannot step past a bubble between
    /// two collision checks.
    /// </summary>
    private const double BubbleSpeed = 14;
    /// <summary>
    /// Counts the bubble just landed, so two matching connected neighbours are enough.
    /// </summary>
    private const int MinClusterSize = 3;
    /// <summary>
    /// Wall-clock milliseconds, unlike falling bubbles, which move per tick.
    /// </summary>
    private const double PopDurationMs = 280;
    /// <summary>
    /// Added to Vy on every animation tick.
    /// </summary>
    private const double Gravity = 0.6;
    /// <summary>
    /// With MaxRows 16, any bubble in row 14 or 15 loses the level.
    /// </summary>
    private const int DangerRow = 14;
    /// <summary>
    /// 18 * 1.9 = 34.2 px. Shared by TickShoot and PredictTrajectory so the aiming line stops where
    /// a real shot collides.
    /// </summary>
    private const double TouchDistance = HexGrid.Radius * 1.9;

    private readonly Random _rng;

    /// <summary>2D array indexed [row][col]. -1 = empty. 0..5 = bubble color.
    /// Always sized [<see cref="HexGrid.MaxRows"/>, <see cref="HexGrid.Cols"/>]
    /// even when fewer rows are populated.</summary>
    public int[,] Grid { get; }

    public LevelData Level { get; }
    public GameStatus Status { get; private set; } = GameStatus.Aiming;

    /// <summary>How many shots the player can fire before they lose.</summary>
    public int ShotsRemaining { get; private set; }
    public int ShotsTaken { get; private set; }

    /// <summary>Current bubble at the bottom-center, ready to fire.</summary>
    public int CurrentColor { get; private set; }
    /// <summary>Next bubble, shown so the player can plan.</summary>
    public int NextColor { get; private set; }

    /// <summary>Active shot, only meaningful while <see cref="Status"/> is
    /// Shooting.</summary>
    public double ShootX { get; set; }
    public double ShootY { get; set; }
    public double ShootVx { get; set; }
    public double ShootVy { get; set; }
    public int Score { get; private set; }
    /// <summary>Bubbles popped by the most recent shot.</summary>
    public int LastShotPopped { get; private set; } = 0;
    /// <summary>Floating bubbles dropped by the most recent shot.</summary>
    public int LastShotCombo { get; private set; } = 0;

    /// <summary>Bubbles that have just been popped, in their pop animation
    /// phase. They are removed after 280 ms.</summary>
    public List<PoppingBubble> Popping { get; } = new();

    /// <summary>Disconnected bubbles falling off-screen.</summary>
    public List<FallingBubble> Falling { get; } = new();

    public GameState(LevelData level)
    {
        Level = level;
        // Copied so that play never alters the level's own grid.
        Grid = (int[,])level.Grid.Clone();
        ShotsRemaining = level.ShotLimit;
        // Seeded from the level, not the clock. Must exist before the PickAvailableColor calls
        // below.
        _rng = new Random(level.Level * 1117 + 9001);
        // Grid must already be copied, because PickAvailableColor reads the board.
        CurrentColor = PickAvailableColor();
        NextColor = PickAvailableColor();
        ResetShooter();
    }

    /// <summary>Positions the shooter back at bottom-center, at rest.</summary>
    public void ResetShooter()
    {
        ShootX = HexGrid.BoardWidth / 2.0;
        ShootY = HexGrid.BoardHeight - HexGrid.Radius;
        ShootVx = 0;
        ShootVy = 0;
    }

    /// <summary>Aim-and-shoot in one call. Computes the launch vector from
    /// the shooter position to the target, normalizes to a fixed speed,
    /// flips state to Shooting.</summary>
    public void ShootAt(double targetX, double targetY)
    {
        // Ignores clicks while a shot is in flight or after Won/Lost.
        if (Status != GameStatus.Aiming) return;
        var dx = targetX - ShootX;
        var dy = targetY - ShootY;
        // Don't allow shooting downwards or horizontal-only: anything
        // below slightly-up-from-horizontal is treated as up-ish.
        if (dy > -1) dy = -1;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001) return;
        // Speed is always BubbleSpeed, however far away the click was.
        ShootVx = dx / len * BubbleSpeed;
        ShootVy = dy / len * BubbleSpeed;
        Status = GameStatus.Shooting;
    }

    /// <summary>Advances the shooting bubble by one frame and resolves
    /// landing if it has hit anything. Returns true once the shot has
    /// been resolved, false while it is still in flight.</summary>
    public bool TickShoot()
    {
        // Returns false when not shooting, so the UI can call this every frame.
        if (Status != GameStatus.Shooting) return false;

        ShootX += ShootVx;
        ShootY += ShootVy;

        // Side walls bounce.
        const double leftWall = HexGrid.Radius;
        var rightWall = HexGrid.BoardWidth - HexGrid.Radius;
        // The position is clamped to the wall before Vx flips, so the next tick does not detect
        // the same wall and flip back.
        if (ShootX - HexGrid.Radius < 0)       { ShootX = leftWall; ShootVx = -ShootVx; }
        else if (ShootX + HexGrid.Radius > HexGrid.BoardWidth) { ShootX = rightWall; ShootVx = -ShootVx; }

        // Top wall: always lands here - bubbles can't escape upward.
        if (ShootY - HexGrid.Radius <= 0) { return SnapToGrid(); }

        // Bubble-bubble hit: only the 3x3 neighborhood around the nearest
        // cell is checked.
        var (centerRow, centerCol) = HexGrid.NearestCell(ShootX, ShootY);
        // All six hex neighbours of a cell lie within row ±1 and col ±1, so this window covers
        // every bubble the shot can touch.
        for (int dr = -1; dr <= 1; dr++)
        {
            for (int dc = -1; dc <= 1; dc++)
            {
                var r = centerRow + dr;
                var c = centerCol + dc;
                if (!HexGrid.IsValid(r, c)) continue;
                if (Grid[r, c] < 0) continue;
                var (cx, cy) = HexGrid.GetCenter(r, c);
                var ddx = cx - ShootX;
                var ddy = cy - ShootY;
                var dist2 = ddx * ddx + ddy * ddy;
                // Touching distance is slightly less than 2 * R.
                if (dist2 < TouchDistance * TouchDistance)
                {
                    return SnapToGrid();
                }
            }
        }

        // Bubble off the bottom - counts as consumed.
        if (ShootY > HexGrid.BoardHeight + HexGrid.Diameter) return EndShot();
        return false;
    }

    /// <summary>Drops the travelling bubble into the grid cell closest to
    /// its current position, runs pop + drop logic, and ends the turn.
    /// If the closest cell is occupied, we walk to a nearby empty cell.</summary>
    private bool SnapToGrid()
    {
        var (row, col) = HexGrid.NearestCell(ShootX, ShootY);
        // The nearest cell can be occupied or off-grid when the shot already overlaps a bubble at
        // detection time.
        if (!HexGrid.IsValid(row, col) || Grid[row, col] >= 0)
        {
            // Fallback: scan downward off the closest cell looking for
            // an empty one.
            bool found = false;
            // Checks the same row first, then up to two rows below, left to right, and the first
            // empty cell wins. If the whole 3x5 window is full, the shot is spent without placing
            // a bubble.
            for (int rowOffset = 0; rowOffset <= 2 && !found; rowOffset++)
            {
                for (int colOffset = -2; colOffset <= 2 && !found; colOffset++)
                {
                    var rr = row + rowOffset;
                    var cc = col + colOffset;
                    if (HexGrid.IsValid(rr, cc) && Grid[rr, cc] < 0)
                    {
                        row = rr; col = cc; found = true;
                    }
                }
            }
            if (!found) return EndShot();
        }

        Grid[row, col] = CurrentColor;
        // Reset here so a shot that pops nothing reports 0.
        LastShotPopped = 0;
        LastShotCombo = 0;

        // The cluster includes the bubble just placed.
        var cluster = FindCluster(row, col, CurrentColor);
        if (cluster.Count >= MinClusterSize)
        {
            // Animate-pop each cluster member.
            foreach (var (r, c) in cluster)
            {
                var (cx, cy) = HexGrid.GetCenter(r, c);
                // The colour is read before the cell is cleared.
                Popping.Add(new PoppingBubble(Grid[r, c], cx, cy, DateTime.UtcNow));
                Grid[r, c] = -1;
            }

            // Score: 10 per popped bubble, doubled for big clusters (5+).
            LastShotPopped = cluster.Count;
            // E.g. 4 popped scores 40, and 5 popped scores 100.
            var popScore = cluster.Count * 10;
            if (cluster.Count >= 5) popScore *= 2;
            Score += popScore;

            // A pop can detach bubbles from the top; those fall.
            var floaters = FindDisconnectedFromTop();
            LastShotCombo = floaters.Count;

            // Animate-drop floating bubbles with a slight horizontal drift.
            for (int i = 0; i < floaters.Count; i++)
            {
                var (fr, fc) = floaters[i];
                var (cx, cy) = HexGrid.GetCenter(fr, fc);
                // Cycles -0.5, 0, +0.5 px per tick by list position.
                var driftX = ((i % 3) - 1) * 0.5;
                Falling.Add(new FallingBubble(Grid[fr, fc], cx, cy, driftX, 0));
                Grid[fr, fc] = -1;
            }
            // E.g. popping 5 and dropping 3 scores 100 + 150 = 250.
            Score += floaters.Count * 50;
        }

        return EndShot();
    }

    /// <summary>Called every UI tick. Expires finished pop animations and
    /// moves falling bubbles under gravity until they leave the board.</summary>
    public void TickAnimations()
    {
        var now = DateTime.UtcNow;
        // Pops expire by elapsed UTC time. Falling motion below advances once per call.
        Popping.RemoveAll(p => (now - p.Start).TotalMilliseconds > PopDurationMs);
        // FallingBubble is a class, so the changes made in this loop persist.
        foreach (var f in Falling)
        {
            f.Vy += Gravity;
            f.X += f.Vx;
            f.Y += f.Vy;
            if (f.Y > HexGrid.BoardHeight + HexGrid.Diameter * 2) f.Done = true;
        }
        // Removal is done after the loop, because removing from a List inside its foreach throws.
        Falling.RemoveAll(f => f.Done);
    }

    /// <summary>Predicts the shooter's path including wall bounces, for the
    /// UI to draw a dotted aiming line. Returns the start point, each bounce
    /// point and the end point. Stops at maxBounces, at the top wall, or
    /// when the path hits a bubble.</summary>
    public List<(double x, double y)> PredictTrajectory(double targetX, double targetY, int maxBounces = 4)
    {
        var pts = new List<(double, double)> { (ShootX, ShootY) };
        var dx = targetX - ShootX;
        var dy = targetY - ShootY;
        if (dy > -1) dy = -1;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001) return pts;

        double ux = dx / len, uy = dy / len;
        var px = ShootX;
        var py = ShootY;
        int bounces = 0;
        int safetyTicks = 1500; // 2 px per tick, 1500 ticks = 3000 px of path
        for (int t = 0; t < safetyTicks; t++)
        {
            // Steps of 2 px rather than BubbleSpeed, so the drawn end point can sit a few pixels
            // short of where a real shot stops.
            px += ux * 2;
            py += uy * 2;
            // Mirrors TickShoot's clamp-then-flip, and records each bounce point.
            if (px - HexGrid.Radius < 0)
            {
                px = HexGrid.Radius;
                ux = -ux;
                pts.Add((px, py));
                bounces++;
                // The line ends at the last allowed bounce.
                if (bounces >= maxBounces) break;
            }
            else if (px + HexGrid.Radius > HexGrid.BoardWidth)
            {
                px = HexGrid.BoardWidth - HexGrid.Radius;
                ux = -ux;
                pts.Add((px, py));
                bounces++;
                if (bounces >= maxBounces) break;
            }
            // Hit the top wall - stop here.
            if (py - HexGrid.Radius <= 0)
            {
                pts.Add((px, py));
                break;
            }
            // Check grid collision near current cell
            var (row, col) = HexGrid.NearestCell(px, py);
            bool collided = false;
            for (int dr = -1; dr <= 1 && !collided; dr++)
            {
                for (int dc = -1; dc <= 1 && !collided; dc++)
                {
                    int rr = row + dr, cc = col + dc;
                    if (!HexGrid.IsValid(rr, cc) || Grid[rr, cc] < 0) continue;
                    var (cx, cy) = HexGrid.GetCenter(rr, cc);
                    double ddx = cx - px, ddy = cy - py;
                    if (ddx * ddx + ddy * ddy < TouchDistance * TouchDistance)
                        collided = true;
                }
            }
            if (collided)
            {
                pts.Add((px, py));
                break;
            }
        }
        return pts;
    }

    /// <summary>Wraps up the current shot: decrement shots, check for
    /// win/loss, promote NextColor, reset shooter.</summary>
    private bool EndShot()
    {
        // Resolving is transient, because every branch below overwrites it.
        Status = GameStatus.Resolving;
        ShotsRemaining--;
        ShotsTaken++;

        // Checked first, so clearing the board with the last shot wins.
        if (IsBoardCleared())
        {
            Status = GameStatus.Won;
            return true;
        }
        if (HasBubbleBelow(DangerRow))
        {
            // Reaching the danger row loses before the shot count is checked.
            Status = GameStatus.Lost;
            return true;
        }
        // E.g. with ShotLimit 60, the 60th shot ends the level unless it cleared the board.
        if (ShotsRemaining <= 0)
        {
            Status = GameStatus.Lost;
            return true;
        }

        // Only reached when play continues. Won and Lost leave the colours and the shooter as they
        // were.
        CurrentColor = NextColor;
        NextColor = PickAvailableColor();
        ResetShooter();
        Status = GameStatus.Aiming;
        return true;
    }

    /// <summary>Empty check (= win condition).</summary>
    private bool IsBoardCleared()
    {
        for (int r = 0; r < HexGrid.MaxRows; r++)
        {
            for (int c = 0; c < HexGrid.Cols; c++)
            {
                if (Grid[r, c] >= 0) return false;
            }
        }
        return true;
    }

    /// <summary>True if any populated cell exists at or below the given
    /// row. Used for the loss check when the bubbles reach the danger row.</summary>
    private bool HasBubbleBelow(int row)
    {
        // Scans from the given row to MaxRows - 1. With DangerRow 14, that is rows 14 and 15.
        for (int r = row; r < HexGrid.MaxRows; r++)
            for (int c = 0; c < HexGrid.Cols; c++)
                if (Grid[r, c] >= 0) return true;
        return false;
    }

    /// <summary>BFS cluster detection. Walks the hex neighborhood, only
    /// traversing cells matching the target color. Returns the full flood
    /// fill so the whole group can be popped at once.</summary>
    private List<(int row, int col)> FindCluster(int row, int col, int color)
    {
        var visited = new HashSet<(int, int)>();
        var queue = new Queue<(int, int)>();
        var found = new List<(int, int)>();
        queue.Enqueue((row, col));
        visited.Add((row, col));

        while (queue.Count > 0)
        {
            var (r, c) = queue.Dequeue();
            if (!HexGrid.IsValid(r, c)) continue;
            // Neighbours are colour-filtered before they are queued, so this check only matters
            // for the start cell. A mismatched start gives an empty result.
            if (Grid[r, c] != color) continue;
            found.Add((r, c));
            foreach (var (nr, nc) in HexGrid.Neighbors(r, c))
            {
                if (!HexGrid.IsValid(nr, nc)) continue;
                if (visited.Contains((nr, nc))) continue;
                if (Grid[nr, nc] != color) continue;
                visited.Add((nr, nc));
                queue.Enqueue((nr, nc));
            }
        }

        return found;
    }

    /// <summary>After a pop, walks the populated grid from the top row
    /// (initial roots) via neighbor edges. Anything not reached is
    /// detached and must fall.</summary>
    private List<(int row, int col)> FindDisconnectedFromTop()
    {
        var reached = new HashSet<(int, int)>();
        var queue = new Queue<(int, int)>();
        // Roots: any column in row 0 that has a bubble.
        for (int c = 0; c < HexGrid.MaxColForRow(0); c++)
            if (Grid[0, c] >= 0) { reached.Add((0, c)); queue.Enqueue((0, c)); }

        // Row 0 is the only anchor. An empty row 0 makes every remaining bubble a floater.
        while (queue.Count > 0)
        {
            var (r, c) = queue.Dequeue();
            foreach (var (nr, nc) in HexGrid.Neighbors(r, c))
            {
                if (!HexGrid.IsValid(nr, nc)) continue;
                if (reached.Contains((nr, nc))) continue;
                if (Grid[nr, nc] < 0) continue; // empty cells don't carry connectivity
                reached.Add((nr, nc));
                queue.Enqueue((nr, nc));
            }
        }

        // What wasn't reached = floats.
        var floatingCells = new List<(int, int)>();
        for (int r = 0; r < HexGrid.MaxRows; r++)
        {
            for (int c = 0; c < HexGrid.Cols; c++)
            {
                if (Grid[r, c] < 0) continue;
                if (!reached.Contains((r, c))) floatingCells.Add((r, c));
            }
        }
        return floatingCells;
    }

    /// <summary>Picks a random bubble color that exists on the board right
    /// now. If the board is empty, falls back to any of the level's colors.</summary>
    private int PickAvailableColor()
    {
        var present = new HashSet<int>();
        for (int r = 0; r < HexGrid.MaxRows; r++)
            for (int c = 0; c < HexGrid.Cols; c++)
                if (Grid[r, c] >= 0) present.Add(Grid[r, c]);

        // Only an empty board reaches this, so the draw falls back to the level's colour count.
        if (present.Count == 0) return _rng.Next(Level.ColorCount);
        // Drawing only colours still on the board means a non-empty board never hands out a colour
        // with nothing to match.
        int idx = _rng.Next(present.Count);
        // HashSet doesn't index, so copy to an array to pick by index.
        var arr = new int[present.Count];
        present.CopyTo(arr);
        return arr[idx];
    }
}

using System.IO;
using System.Text.Json;

namespace DravoLor.Games.BubbleShooter;

/// <summary>
/// Persistent player state. Stored as JSON in
/// %LOCALAPPDATA%\DravoLor\bubble_progress.json, in its own file so
/// game progress can be wiped on its own.
/// </summary>
internal sealed class GameProgress
{
    /// <summary>Set of level numbers already completed. Stored as
    /// numbers, not as a contiguous range, so we tolerate someone manually
    /// editing the JSON file.</summary>
    public HashSet<int> CompletedLevels { get; set; } = new();

    /// <summary>Highest level unlocked, capped at LevelGenerator.TotalLevels.
    /// Stored explicitly so a corrupted file recovers gracefully rather
    /// than locking the user out.</summary>
    public int HighestUnlocked { get; set; } = 1;

    /// <summary>
    /// Creates the folder on every access, so Load and Save also work on first run. CreateDirectory
    /// does nothing when the folder already exists.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DravoLor");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "bubble_progress.json");
        }
    }

    /// <summary>Loads progress from disk. Returns a fresh instance on first
    /// run, on any IO/JSON error, or if the file is malformed. We never
    /// throw because failing to read progress shouldn't crash the game.</summary>
    public static GameProgress Load()
    {
        try
        {
            // A missing file is the normal first-run case, not an error.
            if (!File.Exists(FilePath)) return new GameProgress();
            var json = File.ReadAllText(FilePath);
            // Deserialize returns null for a literal JSON null, hence the fallback.
            return JsonSerializer.Deserialize<GameProgress>(json) ?? new GameProgress();
        }
        catch
        {
            return new GameProgress();
        }
    }

    /// <summary>Persists progress. Best-effort, errors are swallowed so
    /// the player never sees a "couldn't save your score" dialog.</summary>
    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(this);
            // Overwrites the whole file with the full current state each time.
            File.WriteAllText(FilePath, json);
        }
        catch { /* tolerated, see XML doc */ }
    }

    /// <summary>Marks a level as completed and bumps the unlock pointer.
    /// Idempotent: completing the same level twice does nothing visible.</summary>
    public void MarkComplete(int level)
    {
        CompletedLevels.Add(level);
        // E.g. completing 5 while HighestUnlocked is 5 gives 6. Completing 3 afterwards leaves it
        // at 6. Completing the last level unlocks nothing further.
        if (level + 1 > HighestUnlocked && level < LevelGenerator.TotalLevels)
            HighestUnlocked = level + 1;
        // Saves on every call, repeated completions included.
        Save();
    }
}

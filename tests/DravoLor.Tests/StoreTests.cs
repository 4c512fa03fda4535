/*
 * Tests three persistent stores by writing real files under LocalApplicationData and reading them
 * back through fresh loads. Each test also damages or reshapes the stored data to check how the
 * store recovers or reports failure. All tests share one data folder for the run, so the chat test
 * uses GUID keys to keep its sessions apart.
 */
using DravoLor.Games.BubbleShooter;

namespace DravoLor.Tests;

/// <summary>GameProgress, ChatHistoryStore and UserSettings on the temporary data folders of TestEnvironment.</summary>
public class StoreTests
{
    /// <summary>
    /// The progress file that the corrupt-file step overwrites directly.
    /// </summary>
    static string ProgressFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor", "bubble_progress.json");

    [Fact]
    public void GameProgressUnlocksRoundTripsAndSurvivesACorruptFile()
    {
        var p = GameProgress.Load();
        p.MarkComplete(1);
        // Completing level 1 twice still unlocks only level 2.
        p.MarkComplete(1);
        Assert.Equal(2, p.HighestUnlocked);
        // Completing the last level does not unlock past a gap, so HighestUnlocked stays 2.
        p.MarkComplete(LevelGenerator.TotalLevels);
        Assert.Equal(2, p.HighestUnlocked);

        // A fresh Load reads from disk, so this proves both completions were saved.
        var back = GameProgress.Load();
        Assert.Equal(2, back.HighestUnlocked);
        Assert.Equal(new[] { 1, LevelGenerator.TotalLevels }, back.CompletedLevels.Order());

        // After broken JSON, Load returns defaults instead of throwing.
        File.WriteAllText(ProgressFile, "{ not json");
        var fresh = GameProgress.Load();
        Assert.Equal(1, fresh.HighestUnlocked);
        Assert.Empty(fresh.CompletedLevels);
    }

    [Fact]
    public void BuildTitleCleansAndCuts()
    {
        // Blank input and a context-only line both fall back to the default title.
        Assert.Equal("Ny chatt", ChatHistoryStore.BuildTitle("  "));
        Assert.Equal("Ny chatt", ChatHistoryStore.BuildTitle("För kontext: tidigare svar\n"));
        Assert.Equal("Sortera en lista", ChatHistoryStore.BuildTitle("**sortera** en lista"));
        // With a limit of 3, "Skriv en" is dropped and the three words kept get an ellipsis.
        Assert.Equal("Rapport om klimatet…", ChatHistoryStore.BuildTitle("Skriv en rapport om klimatet i Sverige idag", 3));
        // A space is added after the period, and the 9-character cap cuts "Hej. Hur" before adding
        // the ellipsis.
        Assert.Equal("Hej. Hur…", ChatHistoryStore.BuildTitle("hej.Hur mår du idag", 4, 9));
    }

    [Fact]
    public void SessionsSaveLoadNewestFirstDeleteAndMigrate()
    {
        var user = "user:" + Guid.NewGuid().ToString("N");
        var old = new ChatSession { Title = "Gammal", LastMessageAt = DateTime.Now.AddDays(-1) };
        var recent = new ChatSession { Title = "Ny", LastMessageAt = DateTime.Now };
        ChatHistoryStore.Save(user, old);
        ChatHistoryStore.Save(user, recent);
        // Saved oldest first but listed by LastMessageAt, newest first.
        Assert.Equal(new[] { "Ny", "Gammal" }, ChatHistoryStore.LoadAll(user).Select(s => s.Title));

        ChatHistoryStore.Delete(user, old.Id);
        Assert.Equal(new[] { "Ny" }, ChatHistoryStore.LoadAll(user).Select(s => s.Title));

        var legacy = "legacy-" + Guid.NewGuid().ToString("N");
        ChatHistoryStore.Save(legacy, new ChatSession { Title = "Importerad" });
        // Migrating a user onto itself moves nothing.
        Assert.Equal(0, ChatHistoryStore.MigrateLegacy(user, user, _ => true));
        // Only sessions matching the predicate move, and the return value counts them.
        Assert.Equal(1, ChatHistoryStore.MigrateLegacy(legacy, user, s => s.Title == "Importerad"));
        Assert.Empty(ChatHistoryStore.LoadAll(legacy));
        Assert.Equal(new[] { "Ny", "Importerad" }.Order(), ChatHistoryStore.LoadAll(user).Select(s => s.Title).Order());
    }

    /// <summary>
    /// Creates the data folder so the settings path can be swapped for a directory.
    /// </summary>
    static string DataFile(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor")).FullName, name);

    [Fact]
    public async Task SettingsWriteReadBackAndReportAFailedWrite()
    {
        Assert.True(UserSettings.SoundEnabled);
        UserSettings.SoundEnabled = false;
        // The verified setters return true only when the value was written.
        Assert.True(await UserSettings.SetProxyUrlVerifiedAsync("http://proxy.lan:3128"));
        Assert.True(await UserSettings.SetSmtpAnomalyToVerifiedAsync("drift@example.se"));
        Assert.Equal(("http://proxy.lan:3128", "drift@example.se", false),
            (UserSettings.ProxyUrl, UserSettings.SmtpAnomalyTo, UserSettings.SoundEnabled));

        // A file that cannot be written (a folder in its place) does not stick.
        File.Delete(DataFile("settings.json"));
        // A directory at the settings path makes the write fail.
        Directory.CreateDirectory(DataFile("settings.json"));
        Assert.False(await UserSettings.SetProxyKeyVerifiedAsync("nyckel"));
        Directory.Delete(DataFile("settings.json"));
    }
}

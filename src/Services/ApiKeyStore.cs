/*
 * Keeps one AI key per provider name in a JSON dictionary. The dictionary is encrypted with DPAPI
 * for the current user and written to a file under LocalApplicationData\DravoLor. Every public
 * call reads and decrypts the file again, and Save and Clear rewrite the whole dictionary. When
 * the current file yields no keys, GetAll migrates a key from the older Gemini-only file and then
 * deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DravoLor.Services;

/// <summary>
/// Per-användare lagring av AI-nycklar. DPAPI Current-User ger
/// hård kryptering (gratis, ingen server) — nyckeln kan bara dekrypteras av
/// samma Windows-användare på samma dator.
/// </summary>
internal static class ApiKeyStore
{
    public const string ProviderGroq = "groq";
    public const string ProviderGemini = "gemini";

    private const string FileName = "apikeys.dat";          // ny (JSON-baserad)
    private const string LegacyGeminiFileName = "gemini.dat"; // gamla formatet: bara Gemini

    /// <summary>
    /// The folder is created on every access, so callers never see a missing directory.
    /// </summary>
    private static string ConfigDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DravoLor");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string ConfigPath => Path.Combine(ConfigDir, FileName);
    private static string LegacyPath => Path.Combine(ConfigDir, LegacyGeminiFileName);

    public static IReadOnlyDictionary<string, string> GetAll()
    {
        // LoadCurrent returns an empty dictionary for a missing, empty, undecryptable or malformed
        // file. All of these count as "no keys" and trigger the migration check.
        var all = LoadCurrent();
        if (all.Count == 0)
        {
            // Migrera från gamla format: bara en ensam Gemini-nyckel
            var legacyKey = LoadLegacyGemini();
            if (legacyKey != null)
            {
                all = new Dictionary<string, string> { [ProviderGemini] = legacyKey };
                // The new file is written before the legacy file is deleted. A failed delete is
                // ignored, while a failure in SaveAll propagates out of GetAll.
                SaveAll(all);
                try { File.Delete(LegacyPath); } catch { }
            }
        }
        return all;
    }

    public static string? Get(string provider)
        => GetAll().TryGetValue(provider, out var key) ? key : null;

    /// <summary>
    /// This is a read-modify-write of the full dictionary. The key is trimmed, but the provider
    /// name is stored as given.
    /// </summary>
    public static void Save(string provider, string key)
        => SaveAll(new Dictionary<string, string>(GetAll(), StringComparer.OrdinalIgnoreCase)
        {
            [provider] = key.Trim()
        });

    public static void Clear(string provider)
    {
        var all = new Dictionary<string, string>(GetAll(), StringComparer.OrdinalIgnoreCase);
        // The file is written only when an entry was actually removed.
        if (all.Remove(provider)) SaveAll(all);
    }

    public static bool HasAnyKey() => GetAll().Count > 0;

    // ── Privat ────────────────────────────────────────────────

    private static Dictionary<string, string> LoadCurrent()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return new();
            var encBytes = File.ReadAllBytes(ConfigPath);
            if (encBytes.Length == 0) return new();
            // No extra entropy is used, so decryption depends only on the Windows user scope.
            var plainBytes = ProtectedData.Unprotect(encBytes, null!, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plainBytes);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        catch { return new(); }
    }

    private static string? LoadLegacyGemini()
    {
        try
        {
            if (!File.Exists(LegacyPath)) return null;
            var encBytes = File.ReadAllBytes(LegacyPath);
            if (encBytes.Length == 0) return null;
            var plainBytes = ProtectedData.Unprotect(encBytes, null!, DataProtectionScope.CurrentUser);
            var key = Encoding.UTF8.GetString(plainBytes);
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }
        catch { return null; }
    }

    private static void SaveAll(IDictionary<string, string> all)
    {
        // Any serialization, DPAPI or IO exception propagates to Save or Clear, unlike the load
        // paths.
        var json = JsonSerializer.Serialize(all);
        var plainBytes = Encoding.UTF8.GetBytes(json);
        var encBytes = ProtectedData.Protect(plainBytes, null!, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(ConfigPath, encBytes);
    }
}

using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravoLor
{
    /// <summary>
    /// The values SettingsWindow shows, kept in one JSON file (settings.json under
    /// LocalApplicationData\DravoLor). Every read goes to the file, so a value shows what is stored.
    /// </summary>
    public static class UserSettings
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor", "settings.json");

        public static bool SoundEnabled { get => Flag("SoundEnabled", true); set => Write("SoundEnabled", value); }
        public static bool ExpandedMode { get => Flag("ExpandedMode", false); set => Write("ExpandedMode", value); }
        public static bool AcceptTerms { get => Flag("AcceptTerms", false); set => Write("AcceptTerms", value); }
        public static string? LegalText => Text("LegalText");
        public static string? TermsText => Text("TermsText");
        public static string? ProxyUrl => Text("ProxyUrl");
        public static string? ProxyKey => Text("ProxyKey");
        public static string? SmtpGmailUser => Text("SmtpGmailUser");
        public static string? SmtpGmailPass => Text("SmtpGmailPass");
        public static string? SmtpGeneralUser => Text("SmtpGeneralUser");
        public static string? SmtpGeneralPass => Text("SmtpGeneralPass");
        public static string? SmtpAnomalyTo => Text("SmtpAnomalyTo");

        public static Task<bool> SetLegalTextVerifiedAsync(string value) => SetVerifiedAsync("LegalText", value);
        public static Task<bool> SetTermsTextVerifiedAsync(string value) => SetVerifiedAsync("TermsText", value);
        public static Task<bool> SetProxyUrlVerifiedAsync(string value) => SetVerifiedAsync("ProxyUrl", value);
        public static Task<bool> SetProxyKeyVerifiedAsync(string value) => SetVerifiedAsync("ProxyKey", value);
        public static Task<bool> SetSmtpGmailUserVerifiedAsync(string value) => SetVerifiedAsync("SmtpGmailUser", value);
        public static Task<bool> SetSmtpGmailPassVerifiedAsync(string value) => SetVerifiedAsync("SmtpGmailPass", value);
        public static Task<bool> SetSmtpGeneralUserVerifiedAsync(string value) => SetVerifiedAsync("SmtpGeneralUser", value);
        public static Task<bool> SetSmtpGeneralPassVerifiedAsync(string value) => SetVerifiedAsync("SmtpGeneralPass", value);
        public static Task<bool> SetSmtpAnomalyToVerifiedAsync(string value) => SetVerifiedAsync("SmtpAnomalyTo", value);

        /// <summary>A missing or unreadable file counts as empty, so every value falls back to its default.</summary>
        private static JsonObject Read()
        {
            try { return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject(); }
            catch { return new JsonObject(); }
        }

        private static bool Flag(string key, bool fallback) =>
            Read()[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

        private static string? Text(string key) =>
            Read()[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

        /// <summary>Writes one value into the file; false when it could not be written.</summary>
        private static bool Write(string key, JsonNode? value)
        {
            try
            {
                var all = Read();
                all[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            catch { return false; }
        }

        /// <summary>Writes the value, reads the file back and tells whether the value stuck.</summary>
        private static Task<bool> SetVerifiedAsync(string key, string value) =>
            Task.Run(() => Write(key, value) && Text(key) == value);
    }

    /// <summary>
    /// The saved sign-in (session.json under LocalApplicationData\DravoLor): the e-mail and name
    /// AuthService's login answered with, and whether the account is an admin.
    /// </summary>
    public static class SessionStore
    {
        internal sealed class SavedSession
        {
            [JsonPropertyName("email")]   public string? Email { get; set; }
            [JsonPropertyName("name")]    public string? FullName { get; set; }
            [JsonPropertyName("isAdmin")] public bool IsAdmin { get; set; }
        }

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor", "session.json");

        internal static SavedSession? Load()
        {
            try { return JsonSerializer.Deserialize<SavedSession>(File.ReadAllText(FilePath)); }
            catch { return null; }
        }

        /// <summary>Signs out: the saved sign-in is deleted.</summary>
        public static void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        }
    }

    /// <summary>The signed-in user, read from the saved sign-in on each use (empty once signed out).</summary>
    public static class UserSession
    {
        public static string? Email => SessionStore.Load()?.Email;
        public static string? FullName => SessionStore.Load()?.FullName;
        public static bool IsAdmin => SessionStore.Load()?.IsAdmin == true;
    }

    /// <summary>Tells the backend that the settings were saved.</summary>
    public static class AdminStateClient
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>Posts the acknowledgement in the background; errors are ignored.</summary>
        public static void PushAck() => _ = Task.Run(async () =>
        {
            try { using var res = await _http.PostAsJsonAsync(AuthService.BaseUrl + "/api/admin/ack", new { email = UserSession.Email ?? "" }); }
            catch { }
        });
    }
}

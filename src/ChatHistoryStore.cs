/*
 * Persists chat sessions as one indented JSON file per session in a folder under the user's
 * application-data directory. Each file is named "<sanitized user id>_<session id>.json", so a
 * filename prefix selects one user's sessions. Save, LoadAll, Delete and MigrateLegacy all build
 * paths through Sanitize in the same way, so changing that scheme would orphan existing files.
 * BuildTitle derives a short display title from message text by stripping prefixes and markup,
 * then keeping a few words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DravoLor
{
    public class ChatSession
    {
        /// <summary>
        /// 32 hex digits without dashes; it becomes the filename suffix.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "Ny chatt";
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public DateTime LastMessageAt { get; set; } = DateTime.Now;
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
    }

    public class ChatMessage
    {
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }

    public static class ChatHistoryStore
    {
        private static readonly string _dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DravoLor", "History");

        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Worked example: "skriv om budget för nästa år och framåt" loses its leading "skriv om ",
        /// keeps four words, "budget för nästa år" (19 chars), is shorter than the cleaned text so
        /// gets "…", and returns "Budget för nästa år…".
        /// </summary>
        public static string BuildTitle(string? text, int maxWords = 4, int maxChars = 30)
        {
            // Null, empty or whitespace input gives the default title.
            if (string.IsNullOrWhiteSpace(text)) return "Ny chatt";

            // Strip us-data, prefix-rad (med taggar), följ-upp-rad och kontext-fras
            string cleaned = System.Text.RegularExpressions.Regex.Replace(text,
                @"\[FÖREGÅENDE[^\]]*\][^\n]*\n?", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned,
                @"\[Användaren svarar på Claudes fråga[^\]]*\][^\n]*\n?", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned,
                @"^(FÖLJ[_ ]?UPP|FOLJ[_ ]?UPP)[^\n]*\n?", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned,
                @"För kontext:[^\n]*\n?", "");
            // Anchored with ^ and no Multiline option, so only a leading instruction verb is
            // removed, together with an optional article and preposition after it.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned,
                "(?i)^(skriv|generera|skapa|ta fram|körni|kör|gör)\\s+(en|ett|rapport)?\\s*(om|med|på|i|kring|angående|med avseende på)?\\s*", "");
            // Adds a space after . ! or ? when a non-space follows directly, unless that is a
            // quote, so "Hej.Du" becomes two words.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned,
                "([.!?])(?!\")(?=\\S)", "$1 ");
            // All whitespace runs, including newlines, collapse to single spaces, so the Split('
            // ') below yields words.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim();
            // Droppa markdown-asterisker som sitter runt hela ord/fraser
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\*+([A-Za-zÅÄÖåäö])", "$1");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"([A-Za-zÅÄÖåäö])\*+", "$1");
            // Remaining runs of two or more asterisks that are not next to a letter become spaces.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\*{2,}", " ").Trim();
            // Text made up only of stripped prefixes or markup falls back to the default title.
            if (string.IsNullOrWhiteSpace(cleaned)) return "Ny chatt";

            var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string result = "";
            int w = 0;
            foreach (var word in words)
            {
                string sep = w == 0 ? "" : " ";
                // The separator counts toward the length only from the second word on; the loop
                // stops at the first word that would pass maxChars or once maxWords words are
                // taken.
                if (result.Length + sep.Length + word.Length > maxChars || w >= maxWords) break;
                result += sep + word;
                w++;
            }
            // If the first word alone is longer than maxChars, the loop adds nothing and the whole
            // first word is used, so the title can exceed maxChars.
            if (string.IsNullOrWhiteSpace(result)) result = words[0];
            // The ellipsis is added whenever any text was cut.
            if (result.Length < cleaned.Length) result = result.TrimEnd() + "…";
            return CapFirst(result)!;
        }

        private static string? CapFirst(string? s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Invariant casing keeps the result independent of the current culture.
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        public static void Save(string userId, ChatSession session)
        {
            // Creates the folder before the first write; it does nothing if the folder already
            // exists.
            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, $"{Sanitize(userId)}_{session.Id}.json");
            // Overwrites any existing file for the same user and session id.
            File.WriteAllText(path, JsonSerializer.Serialize(session, _json));
        }

        public static List<ChatSession> LoadAll(string userId)
        {
            Directory.CreateDirectory(_dir);
            var result = new List<ChatSession>();
            string prefix = Sanitize(userId) + "_";

            foreach (var f in Directory.GetFiles(_dir, prefix + "*.json"))
            {
                // A file that cannot be read or parsed is skipped silently, so one bad file does
                // not hide the others.
                try
                {
                    var json = File.ReadAllText(f);
                    var session = JsonSerializer.Deserialize<ChatSession>(json);
                    if (session != null) result.Add(session);
                }
                catch { }
            }

            // Sorted by LastMessageAt, newest first.
            result.Sort((a, b) => b.LastMessageAt.CompareTo(a.LastMessageAt));
            return result;
        }

        // Migrering: flytta alla sessioner som är tagga med det legacy-userId från äldre
        // versioner (".../UniLlama") under det riktiga Velopack-instansens hash.
        // Returnerar antalet flyttade.
        public static int MigrateLegacy(string previousUserId, string currentUserId,
            Func<ChatSession, bool> isImported)
        {
            // Identical ids, compared ignoring case, mean there is nothing to move, so 0 is
            // returned.
            if (string.Equals(previousUserId, currentUserId, StringComparison.OrdinalIgnoreCase)) return 0;
            Directory.CreateDirectory(_dir);
            string oldPrefix = Sanitize(previousUserId) + "_";
            int moved = 0;
            foreach (var f in Directory.GetFiles(_dir, oldPrefix + "*.json"))
            {
                try
                {
                    var session = JsonSerializer.Deserialize<ChatSession>(File.ReadAllText(f));
                    // Sessions the predicate accepts are saved under the current user and all
                    // others under "anonymous". Save runs before Delete, so a write that throws
                    // skips the delete and leaves the old file in place.
                    Save(isImported(session ?? new ChatSession()) ? currentUserId : "anonymous", session ?? new ChatSession());
                    File.Delete(f);
                    // The count includes sessions moved to "anonymous".
                    moved++;
                }
                catch { }
            }
            return moved;
        }

        public static void Delete(string userId, string sessionId)
        {
            var path = Path.Combine(_dir, $"{Sanitize(userId)}_{sessionId}.json");
            // A missing file is ignored.
            if (File.Exists(path)) File.Delete(path);
        }

        private static string Sanitize(string s)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each character that is invalid in a filename becomes an underscore; for example
            // "a/b" becomes "a_b".
            return new string(s.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}

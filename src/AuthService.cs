/*
 * Talks to the authentication endpoints of a configurable HTTP server. Signup and login post a
 * JSON body and read back an AuthResult, while token checks send a GET with a bearer header. Every
 * call goes through one shared HttpClient with a 15-second timeout. Exceptions are turned into
 * result values, so callers only inspect Ok and Error, or the returned bool. BaseUrl is also read
 * elsewhere to build other request URLs.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravoLor
{
    public static class AuthService
    {
        /// <summary>
        /// Read once, when the class is first used. The environment variable overrides the built-in
        /// default, so changing the variable later in the process has no effect.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("DRAVOLOR_API_URL") ?? "http://203.0.113.10:8080";

        /// <summary>
        /// Shared by all calls in this class; the other classes shown create their own clients per
        /// call.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        public sealed class AuthResult
        {
            [JsonPropertyName("ok")]    public bool Ok { get; set; }
            [JsonPropertyName("error")] public string? Error { get; set; }
            [JsonPropertyName("token")] public string? Token { get; set; }

            [JsonPropertyName("user")]
            public UserSummary? User { get; set; }
        }

        public sealed class UserSummary
        {
            [JsonPropertyName("email")] public string? Email { get; set; }
            [JsonPropertyName("name")]  public string? FullName { get; set; }
        }

        public static Task<AuthResult> SignupAsync(string email, string name, string password, string invite)
        {
            // Null arguments are sent as empty strings, so the server always receives all four
            // fields.
            var body = new
            {
                email    = email ?? "",
                name     = name ?? "",
                password = password ?? "",
                invite   = invite ?? ""
            };
            return PostAsync("/api/auth/signup", body);
        }

        public static Task<AuthResult> LoginAsync(string email, string password)
        {
            var body = new
            {
                email    = email ?? "",
                password = password ?? ""
            };
            return PostAsync("/api/auth/login", body);
        }

        public static async Task<bool> VerifyAsync(string token)
        {
            // Null, empty or whitespace tokens return false without any network call.
            if (string.IsNullOrWhiteSpace(token)) return false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/auth/verify");
                req.Headers.Add("Authorization", "Bearer " + token);
                using var res = await _http.SendAsync(req).ConfigureAwait(false);
                // A token counts as valid only when the status is 2xx and the body parses with ok
                // set to true; a null body also gives false.
                if (!res.IsSuccessStatusCode) return false;
                var r = await res.Content.ReadFromJsonAsync<AuthResult>().ConfigureAwait(false);
                return r?.Ok == true;
            }
            catch
            {
                // Network errors, timeouts and unparsable bodies all collapse to false.
                return false;
            }
        }

        private static async Task<AuthResult> PostAsync(string path, object body)
        {
            try
            {
                using var res = await _http.PostAsJsonAsync(BaseUrl + path, body).ConfigureAwait(false);
                // The body is parsed whatever the status code, so an error response carrying a
                // JSON error field reaches the caller unchanged; a JSON null body falls through to
                // the fixed message below.
                var parsed = await res.Content.ReadFromJsonAsync<AuthResult>().ConfigureAwait(false);
                return parsed ?? new AuthResult { Ok = false, Error = "Tomt svar från server." };
            }
            catch (Exception ex)
            {
                // The exception text becomes Error, so a timeout or a parse failure shows up as
                // text instead of a throw.
                return new AuthResult { Ok = false, Error = ex.Message };
            }
        }
    }
}

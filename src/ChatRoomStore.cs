/*
 * Client-side types and calls for the server's chat-room API, built on AuthService.BaseUrl. Each
 * call creates its own HttpClient with a 15-second timeout and turns exceptions into values
 * instead of throwing. List and members lookups return null, history returns an empty list,
 * create, rename and delete return a RoomResult with Ok false, and transfer returns the error
 * text. Rename, delete and transfer send a bearer token in the header and the caller's email in
 * the JSON body. OfflineMarker holds fixed identifiers for the no-server mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravoLor
{
    public class RoomSummary
    {
        [JsonPropertyName("id")]             public string Id { get; set; } = "";
        [JsonPropertyName("name")]           public string Name { get; set; } = "";
        [JsonPropertyName("ownerEmail")]     public string? OwnerEmail { get; set; }
        [JsonPropertyName("createdAt")]      public long CreatedAt { get; set; }
        [JsonPropertyName("memberCount")]    public int MemberCount { get; set; }
        [JsonPropertyName("approvedCount")]  public int ApprovedCount { get; set; }
        [JsonPropertyName("pendingCount")]   public int PendingCount { get; set; }
    }

    public class RoomListResult
    {
        [JsonPropertyName("ok")]    public bool Ok { get; set; }
        [JsonPropertyName("rooms")] public List<RoomSummary> Rooms { get; set; } = new();
    }

    public class RoomResult
    {
        [JsonPropertyName("ok")]    public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("room")]  public RoomSummary? Room { get; set; }
    }

    public class RoomMembersResult
    {
        [JsonPropertyName("ok")]      public bool Ok { get; set; }
        /// <summary>
        /// Left null when the JSON omits the field or sends null.
        /// </summary>
        [JsonPropertyName("ownerId")] public int? OwnerId { get; set; }
        [JsonPropertyName("members")] public List<RoomMember> Members { get; set; } = new();
    }

    public class RoomMember
    {
        [JsonPropertyName("id")]         public int Id { get; set; }
        [JsonPropertyName("email")]      public string? Email { get; set; }
        [JsonPropertyName("name")]       public string? Name { get; set; }
        [JsonPropertyName("status")]     public string? Status { get; set; }
        [JsonPropertyName("role")]       public string? Role { get; set; }
        [JsonPropertyName("admittedAt")] public long? AdmittedAt { get; set; }
    }

    public class RoomHistoryResult
    {
        [JsonPropertyName("ok")]       public bool Ok { get; set; }
        [JsonPropertyName("messages")] public List<RoomHistoryMessage> Messages { get; set; } = new();
    }

    public class RoomHistoryMessage
    {
        [JsonPropertyName("id")]         public long Id { get; set; }
        [JsonPropertyName("authorId")]   public int? AuthorId { get; set; }
        [JsonPropertyName("authorName")] public string? AuthorName { get; set; }
        [JsonPropertyName("visibility")] public string? Visibility { get; set; }
        /// <summary>
        /// Defaults to "user" when the server omits the role.
        /// </summary>
        [JsonPropertyName("role")]       public string Role { get; set; } = "user";
        [JsonPropertyName("content")]    public string Content { get; set; } = "";
        /// <summary>
        /// Kept as a raw JsonElement, so attachments are not bound to a fixed shape. When the field
        /// is absent it stays default, with ValueKind Undefined.
        /// </summary>
        [JsonPropertyName("att")]        public JsonElement Attachments { get; set; }
        [JsonPropertyName("createdAt")]  public long CreatedAt { get; set; }
    }

    /// <summary>
    /// Tjänar som ett offline-id-läge: när användaren inte är inloggad eller serven är
    /// otillgänglig flyttas alla chattar till personalId=0 (ingen server). När de väl
    /// loggar in /skapar mot serven fungerar det som vanligt utan risk för krock.
    /// </summary>
    public static class OfflineMarker
    {
        public const int PersonalId = 0;
        public const string OwnerEmail = "__offline__";
        public const string OwnerHash = "offline";
    }

    public static class ChatRoomStore
    {
        /// <summary>
        /// Thin public wrapper over ListInternalAsync.
        /// </summary>
        public static Task<RoomListResult?> ListAsync() => ListInternalAsync();

        public static async Task<RoomResult?> CreateAsync(string ownerEmail, string name)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // Sent without an authorization header. The anonymous object serializes to JSON
                // properties named after the variables, ownerEmail and name.
                var res = await http.PostAsJsonAsync(AuthService.BaseUrl + "/api/chatrooms",
                    new { ownerEmail, name }).ConfigureAwait(false);
                // The body is parsed whatever the status, so a server error carrying an error
                // field comes through as a RoomResult; a JSON null body gives null.
                return await res.Content.ReadFromJsonAsync<RoomResult>().ConfigureAwait(false);
            }
            catch (Exception ex) { return new RoomResult { Ok = false, Error = ex.Message }; }
        }

        public static async Task<RoomResult?> RenameAsync(string roomId, string callerEmail, string token, string name)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The token goes in the header, while callerEmail travels in the body next to the
                // new name.
                var res = await http.PostAsJsonAsync(AuthService.BaseUrl + "/api/chatrooms/" + roomId + "/rename",
                    new { callerEmail, name }).ConfigureAwait(false);
                return await res.Content.ReadFromJsonAsync<RoomResult>().ConfigureAwait(false);
            }
            catch (Exception ex) { return new RoomResult { Ok = false, Error = ex.Message }; }
        }

        public static async Task<RoomResult?> DeleteAsync(string roomId, string callerEmail, string token)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Builds the POST as an explicit request message with a JSON body holding only
                // callerEmail.
                var req = new HttpRequestMessage(HttpMethod.Post,
                    AuthService.BaseUrl + "/api/chatrooms/" + roomId + "/delete")
                { Content = JsonContent.Create(new { callerEmail }) };
                var res = await http.SendAsync(req).ConfigureAwait(false);
                return await res.Content.ReadFromJsonAsync<RoomResult>().ConfigureAwait(false);
            }
            catch (Exception ex) { return new RoomResult { Ok = false, Error = ex.Message }; }
        }

        public static async Task<RoomMembersResult?> MembersAsync(string roomId)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // GetFromJsonAsync throws on a non-success status, and the catch turns that into
                // null, so null covers both network and HTTP errors.
                return await http.GetFromJsonAsync<RoomMembersResult>(AuthService.BaseUrl + "/api/chatrooms/" + roomId + "/members").ConfigureAwait(false);
            }
            catch { return null; }
        }

        public static async Task<List<RoomHistoryMessage>> HistoryAsync(string roomId, string ownerHash, int limit = 100)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var res = await http.GetFromJsonAsync<RoomHistoryResult>(
                    AuthService.BaseUrl + "/api/chatrooms/" + roomId + "/history?ownerHash=" + Uri.EscapeDataString(ownerHash) + "&limit=" + limit).ConfigureAwait(false);
                // A null result or a null message list becomes an empty list, so callers never
                // receive null.
                return res?.Messages ?? new List<RoomHistoryMessage>();
            }
            catch { return new List<RoomHistoryMessage>(); }
        }

        public static async Task<string?> TransferAsync(string roomId, string callerEmail, string token, string newOwnerEmail)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var res = await http.PostAsJsonAsync(AuthService.BaseUrl + "/api/chatrooms/" + roomId + "/transfer",
                    new { callerEmail, newOwnerEmail }).ConfigureAwait(false);
                var body = await res.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
                // Gives null when the body has no "error" property, so null means no error was
                // reported. For example {"ok":true} gives null and {"error":"x"} gives "x". A body
                // that is not a JSON object throws, and the catch returns that exception's
                // message.
                return body.TryGetProperty("error", out var e) ? e.GetString() : null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static async Task<RoomListResult?> ListInternalAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // Same null-on-failure behaviour as MembersAsync.
                return await http.GetFromJsonAsync<RoomListResult>(AuthService.BaseUrl + "/api/chatrooms").ConfigureAwait(false);
            }
            catch { return null; }
        }
    }
}

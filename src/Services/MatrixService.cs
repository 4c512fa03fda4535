/*
 * Talks to a Matrix homeserver's client-server HTTP API: account registration and password login,
 * long-poll sync, sending text, image and file messages, creating direct-message rooms, joining
 * rooms, uploading and downloading media, and logout. MatrixClient keeps one HttpClient, the base
 * URL and the current access token. Register or login sets that token, and every authenticated
 * call sends it as a Bearer header. Sync flattens the server's nested JSON into SyncResult,
 * RoomUpdate and RoomMessage objects. MatrixSession carries the login result, and
 * MatrixSessionStore keeps it between runs as a DPAPI-encrypted file for the current Windows user.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DravoLor.Services;

/// <summary>
/// Minimal Matrix CS-API-klient. Bara de mest grundläggande endpoints
/// vi behöver för chat: registrering, inloggning, sync, skicka meddelande.
/// Inte full SDK — bygger bara på HttpClient direkt.
/// </summary>
internal sealed class MatrixClient : IDisposable
{
    /// <summary>
    /// Owned by this client and disposed in Dispose. Its 60-second timeout covers the whole
    /// request, so a sync long-poll must ask the server for less time than that.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Kept without a trailing slash so endpoint paths can be appended directly.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Null or empty means not logged in: RequireAuth rejects authenticated calls,
    /// DownloadMediaAsync sends no Authorization header, and LogoutAsync does nothing.
    /// </summary>
    private string? _accessToken;
    /// <summary>Counts this process's sends, so two sends in the same millisecond get different transaction ids.</summary>
    private static long _txnCounter;

    public MatrixClient(string serverUrl, string? accessToken = null)
    {
        _baseUrl = serverUrl.TrimEnd('/');
        _accessToken = accessToken;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Used to resume a stored session without logging in again; passing null makes authenticated
    /// calls throw until a token is set.
    /// </summary>
    public void SetAccessToken(string? token) => _accessToken = token;

    /// <summary>Registrera ny användare. Returnerar session med token + user_id.</summary>
    public async Task<MatrixSession> RegisterAsync(string username, string password, CancellationToken ct = default)
    {
        // The dummy auth type finishes registration in one request only on servers that ask for no
        // other interactive-auth stage.
        var body = new
        {
            username,
            password,
            auth = new { type = "m.login.dummy" },
        };
        using var resp = await _http.PostAsJsonAsync(_baseUrl + "/_matrix/client/v3/register", body, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            // A gateway page or an empty body gives null here, so the errcode and flows checks are
            // skipped and MatrixError reports the raw body.
            var err = ParseOrNull(json);
            var code = err?["errcode"]?.GetValue<string>();
            // Checked before the status code, so a taken name gets this message even when the
            // server also returns other fields.
            if (code == "M_USER_IN_USE") throw new Exception("Användarnamnet är upptaget — välj ett annat.");
            // A 401 that lists "flows" means the server wants more auth stages than the dummy one
            // sent above.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && err?["flows"] != null)
                throw new Exception(
                    "Servern kräver CAPTCHA eller e-post-verifiering vilket vi inte stödjer än. "
                    + "Logga in på en befintlig Matrix-account istället, eller välj en annan homeserver (t.ex. envs.net, tchncs.de).");
            throw MatrixError("register", resp, json);
        }

        var n = JsonNode.Parse(json) ?? throw new Exception("register: tomt svar");
        // Missing user_id or access_token become empty strings rather than errors. An empty token
        // makes the next authenticated call fail in RequireAuth.
        var session = new MatrixSession
        {
            Server = _baseUrl,
            UserId = n["user_id"]?.GetValue<string>() ?? "",
            AccessToken = n["access_token"]?.GetValue<string>() ?? "",
            DeviceId = n["device_id"]?.GetValue<string>(),
        };
        // The client switches to the new account's token at once, so later calls on this instance
        // act as that user.
        _accessToken = session.AccessToken;
        return session;
    }

    /// <summary>Logga in och välj nya access token.</summary>
    public async Task<MatrixSession> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        // Logs in by user identifier and password. The device display name is what the server
        // shows for the device this login creates.
        var body = new
        {
            type = "m.login.password",
            identifier = new { type = "m.id.user", user = username },
            password,
            initial_device_display_name = "DravoLor",
        };
        using var resp = await _http.PostAsJsonAsync(_baseUrl + "/_matrix/client/v3/login", body, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw MatrixError("login", resp, json);

        var n = JsonNode.Parse(json) ?? throw new Exception("login: tomt svar");
        var session = new MatrixSession
        {
            Server = _baseUrl,
            UserId = n["user_id"]?.GetValue<string>() ?? "",
            AccessToken = n["access_token"]?.GetValue<string>() ?? "",
            DeviceId = n["device_id"]?.GetValue<string>(),
        };
        // Replaces any earlier token on this instance, as RegisterAsync does.
        _accessToken = session.AccessToken;
        return session;
    }

    /// <summary>
    /// Sync som ger rooms, messages och presence. Pollar upp till timeoutMs för new events.
    /// Ska köras i en background-loop på återkommande timer.
    /// </summary>
    public async Task<SyncResult> SyncAsync(string? since, int timeoutMs, CancellationToken ct = default)
    {
        // Throws before any network call when there is no token.
        RequireAuth();
        var url = $"{_baseUrl}/_matrix/client/v3/sync?timeout={timeoutMs}";
        // Without since, the server returns a full initial sync. With the NextBatch of the
        // previous result, it returns only what changed since then.
        if (!string.IsNullOrEmpty(since)) url += "&since=" + Uri.EscapeDataString(since);

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        using var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw MatrixError("sync", resp, json);

        var root = JsonNode.Parse(json) as JsonObject ?? throw new Exception("sync: tomt svar");
        // A missing next_batch becomes "", which the next call treats as no since, so it does a
        // full sync again.
        var nextBatch = root["next_batch"]?.GetValue<string>() ?? "";
        var rooms = new List<RoomUpdate>();

        // Joined rooms
        if (root["rooms"]?["join"] is JsonObject joined)
        {
            // Each joined room gives one RoomUpdate, even when it carries no messages or names.
            foreach (var (roomId, roomNode) in joined)
            {
                // A room entry that is not a JSON object is skipped, not treated as an error.
                if (roomNode is not JsonObject jr) continue;
                var update = new RoomUpdate { RoomId = roomId };

                // State events: member names, room name
                if (jr["state"]?["events"] is JsonArray stateEvents)
                {
                    // State events are read before the timeline, so a name or displayname in the
                    // timeline overwrites the state value from the same batch.
                    foreach (var ev in stateEvents)
                    {
                        var typeStr = ev?["type"]?.GetValue<string>();
                        if (typeStr == "m.room.name") update.Name = ev?["content"]?["name"]?.GetValue<string>();
                        else if (typeStr == "m.room.member")
                        {
                            var sk = ev?["state_key"]?.GetValue<string>();
                            var dn = ev?["content"]?["displayname"]?.GetValue<string>();
                            // Members without a displayname are left out, and a later event for
                            // the same user ID replaces the earlier one.
                            if (!string.IsNullOrEmpty(sk) && !string.IsNullOrEmpty(dn))
                                update.MemberDisplayNames[sk] = dn;
                        }
                    }
                }

                // Timeline events: meddelanden
                if (jr["timeline"]?["events"] is JsonArray timelineEvents)
                {
                    foreach (var ev in timelineEvents)
                    {
                        // Non-object entries are skipped. Only message, room-name and member
                        // events are read; other event types are dropped.
                        if (ev is not JsonObject evObj) continue;
                        var typeStr = evObj["type"]?.GetValue<string>();
                        if (typeStr == "m.room.message")
                        {
                            var content = evObj["content"];
                            var info = content?["info"];
                            // Missing fields default to "" or 0, and optional media fields stay
                            // null. This makes one shape serve text, image and file messages.
                            var msg = new RoomMessage
                            {
                                EventId = evObj["event_id"]?.GetValue<string>() ?? "",
                                Sender = evObj["sender"]?.GetValue<string>() ?? "",
                                Body = content?["body"]?.GetValue<string>() ?? "",
                                MsgType = content?["msgtype"]?.GetValue<string>() ?? "",
                                ServerTs = evObj["origin_server_ts"]?.GetValue<long>() ?? 0,
                                Url = content?["url"]?.GetValue<string>(),
                                MimeType = info?["mimetype"]?.GetValue<string>(),
                                Width = TryGetInt(info, "w"),
                                Height = TryGetInt(info, "h"),
                                Size = TryGetLong(info, "size"),
                            };
                            update.Messages.Add(msg);
                        }
                        else if (typeStr == "m.room.name")
                            update.Name = evObj["content"]?["name"]?.GetValue<string>();
                        else if (typeStr == "m.room.member")
                        {
                            var sk = evObj["state_key"]?.GetValue<string>();
                            var dn = evObj["content"]?["displayname"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(sk) && !string.IsNullOrEmpty(dn))
                                update.MemberDisplayNames[sk] = dn;
                        }
                    }
                }

                // The room is added after all its events are read, keeping the server's room
                // order.
                rooms.Add(update);
            }
        }

        // Invited rooms — auto-accept så DM från andra användare dyker upp i klienten
        if (root["rooms"]?["invite"] is JsonObject invited)
        {
            // Invited rooms are not added to the result. Once joined, they arrive through the join
            // section of a later sync.
            foreach (var (roomId, _) in invited)
            {
                // A failed join is swallowed so that one bad invite does not block the others or
                // the sync result. Cancellation on ct is swallowed here too.
                try { await JoinRoomAsync(roomId, ct); } catch { /* fortsätt med nästa */ }
            }
        }

        return new SyncResult { NextBatch = nextBatch, Rooms = rooms };
    }

    /// <summary>Skicka ett textmeddelande i ett rum (m.text).</summary>
    public async Task SendMessageAsync(string roomId, string text, CancellationToken ct = default)
    {
        RequireAuth();
        // The transaction id is "u", the current Unix time in milliseconds, "." and the send counter.
        var txnId = "u" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "." + Interlocked.Increment(ref _txnCounter);
        // The room ID is escaped because it contains characters such as '!' and ':'.
        var url = $"{_baseUrl}/_matrix/client/v3/rooms/{Uri.EscapeDataString(roomId)}/send/m.room.message/{txnId}";
        var body = new { msgtype = "m.text", body = text };

        using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        using var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw MatrixError("sendMessage", resp, json);
    }

    /// <summary>
    /// Creates a private room marked as direct, invites the target user, and returns the new room's
    /// ID. It throws if the response has no room_id.
    /// </summary>
    public async Task<string> CreateDirectMessageAsync(string targetUserId, CancellationToken ct = default)
    {
        RequireAuth();
        var body = new
        {
            preset = "trusted_private_chat",
            invite = new[] { targetUserId },
            is_direct = true,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/_matrix/client/v3/createRoom")
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        using var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw MatrixError("createRoom", resp, json);
        var roomId = JsonNode.Parse(json)?["room_id"]?.GetValue<string>();
        if (roomId == null) throw new Exception("createRoom: ingen room_id");
        return roomId;
    }

    /// <summary>
    /// Joins a room by ID with an empty JSON body. The response body is only read on failure, to
    /// build the error.
    /// </summary>
    public async Task JoinRoomAsync(string roomId, CancellationToken ct = default)
    {
        RequireAuth();
        var url = _baseUrl + "/_matrix/client/v3/rooms/" + Uri.EscapeDataString(roomId) + "/join";
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(new { }) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw MatrixError("joinRoom", resp, body);
        }
    }

    /// <summary>
    /// Sends no token and does not require login. Any failure, including a non-success status, bad
    /// JSON or cancellation, returns null rather than throwing.
    /// </summary>
    public async Task<string?> GetDisplayNameAsync(string userId, CancellationToken ct = default)
    {
        try
        {
            var url = _baseUrl + "/_matrix/client/v3/profile/" + Uri.EscapeDataString(userId) + "/displayname";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(ct);
            var dn = JsonNode.Parse(json)?["displayname"]?.GetValue<string>();
            return dn;
        }
        catch { return null; }
    }

    public async Task<string> UploadMediaAsync(byte[] bytes, string filename, string mimeType, CancellationToken ct = default)
    {
        RequireAuth();
        var url = _baseUrl + "/_matrix/media/v3/upload?filename=" + Uri.EscapeDataString(filename);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        var contentBase = new ByteArrayContent(bytes);
        // MediaTypeHeaderValue.Parse throws on a malformed mimeType before anything is sent.
        contentBase.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
        req.Content = contentBase;
        using var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw MatrixError("uploadMedia", resp, json);
        var contentUri = JsonNode.Parse(json)?["content_uri"]?.GetValue<string>();
        if (contentUri == null) throw new Exception("uploadMedia: ingen content_uri");
        return contentUri;
    }

    /// <summary>
    /// Posts an m.image event that points at already uploaded media. The filename becomes the
    /// message body, and size and dimensions go in info.
    /// </summary>
    public async Task SendImageAsync(string roomId, string mxcUrl, string filename, string mimeType, long size, int width, int height, CancellationToken ct = default)
    {
        RequireAuth();
        var txnId = "u" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "." + Interlocked.Increment(ref _txnCounter);
        var url = $"{_baseUrl}/_matrix/client/v3/rooms/{Uri.EscapeDataString(roomId)}/send/m.room.message/{txnId}";
        var body = new
        {
            msgtype = "m.image",
            body = filename,
            url = mxcUrl,
            info = new { mimetype = mimeType, size, w = width, h = height },
        };
        using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            throw MatrixError("sendImage", resp, text);
        }
    }

    /// <summary>
    /// Same as SendImageAsync but with msgtype m.file and no dimensions. Each send gets its own
    /// transaction id from the shared counter.
    /// </summary>
    public async Task SendFileAsync(string roomId, string mxcUrl, string filename, string mimeType, long size, CancellationToken ct = default)
    {
        RequireAuth();
        var txnId = "u" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "." + Interlocked.Increment(ref _txnCounter);
        var url = $"{_baseUrl}/_matrix/client/v3/rooms/{Uri.EscapeDataString(roomId)}/send/m.room.message/{txnId}";
        var body = new
        {
            msgtype = "m.file",
            body = filename,
            url = mxcUrl,
            info = new { mimetype = mimeType, size },
        };
        using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            throw MatrixError("sendFile", resp, text);
        }
    }

    public async Task<byte[]> DownloadMediaAsync(string mxcUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(mxcUrl) || !mxcUrl.StartsWith("mxc://"))
            throw new ArgumentException("Inte en mxc:// URL", nameof(mxcUrl));
        var rest = mxcUrl.Substring("mxc://".Length);
        var slash = rest.IndexOf('/');
        if (slash < 0) throw new ArgumentException("Felformad mxc-URL", nameof(mxcUrl));
        var serverName = rest.Substring(0, slash);
        var mediaId = rest.Substring(slash + 1);

        // Matrix 1.11: /media/v3/download fasades ut 2024-07-08,
        // nu ska man använda /client/v1/media/download (kräver auth-token).
        // Faller tillbaka på v3 om v1 inte finns på server.
        var endpoints = new[]
        {
            $"{_baseUrl}/_matrix/client/v1/media/download/{serverName}/{mediaId}",
            $"{_baseUrl}/_matrix/media/v3/download/{serverName}/{mediaId}",
        };

        // The authenticated client media endpoint is tried first, then the older media endpoint.
        // The token is sent to both when one is set, but login is not required.
        foreach (var url in endpoints)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(_accessToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using var resp = await _http.SendAsync(req, ct);
            // Any unsuccessful status moves on to the next URL. Only when both fail is the
            // exception below thrown, and it carries no status code.
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadAsByteArrayAsync(ct);
            if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.MethodNotAllowed)
                continue; // försök nästa endpoint
        }
        throw new HttpRequestException($"Kunde inte ladda ner media (alla endpoints misslyckades)");
    }

    /// <summary>
    /// Reads a numeric field that may be stored as int or long, and returns 0 when the parent or
    /// key is missing or the value is not a JSON value of either type.
    /// </summary>
    private static int TryGetInt(JsonNode? parent, string key)
    {
        var v = parent?[key];
        return v is JsonValue jv && jv.TryGetValue<int>(out var i) ? i :
               v is JsonValue jv2 && jv2.TryGetValue<long>(out var l) ? (int)l : 0;
    }
    /// <summary>
    /// Reads the field as long first and falls back to int, with the same 0 default as TryGetInt.
    /// </summary>
    private static long TryGetLong(JsonNode? parent, string key)
    {
        var v = parent?[key];
        return v is JsonValue jv && jv.TryGetValue<long>(out var l) ? l :
               v is JsonValue jv2 && jv2.TryGetValue<int>(out var i) ? i : 0;
    }

    /// <summary>
    /// Asks the server to end the session without checking the response. Network errors are
    /// ignored, and the token is cleared in finally, so the client is logged out locally whatever
    /// happens.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_accessToken)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/_matrix/client/v3/logout")
            { Content = JsonContent.Create(new { }) };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            await _http.SendAsync(req, ct);
        }
        catch { /* ignorera */ }
        finally { _accessToken = null; }
    }

    /// <summary>
    /// Guard called first by each authenticated method, so a missing token fails fast with
    /// InvalidOperationException instead of a 401 from the server.
    /// </summary>
    private void RequireAuth()
    {
        if (string.IsNullOrEmpty(_accessToken))
            throw new InvalidOperationException("Inte inloggad");
    }

    /// <summary>An error body as JSON, or null when it is empty or not JSON (a gateway's error page).</summary>
    private static JsonNode? ParseOrNull(string body)
    {
        try { return JsonNode.Parse(body); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Builds the exception but does not throw it; callers throw it. For example: "login 403
    /// M_FORBIDDEN: Invalid password".
    /// </summary>
    private static Exception MatrixError(string op, HttpResponseMessage resp, string body)
    {
        var node = ParseOrNull(body);
        var code = node?["errcode"]?.GetValue<string>();
        // When there is no JSON "error" field, the raw body is used, so an HTML error page ends up
        // in the message.
        var msg = node?["error"]?.GetValue<string>() ?? body;
        // Keeps exception messages short: a body over 300 characters is cut to 300 with "..."
        // added.
        if (msg.Length > 300) msg = msg.Substring(0, 300) + "...";
        return new HttpRequestException($"{op} {(int)resp.StatusCode} {code}: {msg}");
    }

    /// <summary>
    /// Disposes the owned HttpClient; the instance must not be used afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Result of one sync: the token to pass as since on the next call, and the joined rooms that
/// appeared in this batch.
/// </summary>
internal sealed class SyncResult
{
    public string NextBatch { get; set; } = "";
    public List<RoomUpdate> Rooms { get; set; } = new();
}

/// <summary>
/// Changes seen for one joined room in one sync batch. Name stays null when no name event was in
/// the batch, so callers should keep the old name in that case.
/// </summary>
internal sealed class RoomUpdate
{
    public string RoomId { get; set; } = "";
    public string? Name { get; set; }
    public List<RoomMessage> Messages { get; set; } = new();
    /// <summary>User ID → displayname för rum state.</summary>
    public Dictionary<string, string> MemberDisplayNames { get; set; } = new();
}

/// <summary>
/// One m.room.message event as read by SyncAsync. Numeric and string fields read 0 or "" when the
/// event lacks them.
/// </summary>
internal sealed class RoomMessage
{
    public string EventId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Body { get; set; } = "";
    public string MsgType { get; set; } = "";
    public long ServerTs { get; set; }
    public string? Url { get; set; }
    public string? MimeType { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long Size { get; set; }

    /// <summary>
    /// A missing timestamp (0) gives the Unix epoch.
    /// </summary>
    public DateTimeOffset Time => DateTimeOffset.FromUnixTimeMilliseconds(ServerTs);
    /// <summary>
    /// An image or file event without a URL counts as neither, so callers never try to download an
    /// empty mxc URL.
    /// </summary>
    public bool IsImage => MsgType == "m.image" && !string.IsNullOrEmpty(Url);
    public bool IsFile => MsgType == "m.file" && !string.IsNullOrEmpty(Url);
}

/// <summary>
/// Login result, and the record saved by MatrixSessionStore. The JSON names fix the stored field
/// names, so renaming a property does not break files already on disk.
/// </summary>
internal sealed class MatrixSession
{
    [System.Text.Json.Serialization.JsonPropertyName("server")]
    public string Server { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("user_id")]
    public string UserId { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }
}

/// <summary>
/// Spara Matrix-session krypterat på disk under ConfigDir.
/// Använder Windows-DPAPI.
/// </summary>
internal static class MatrixSessionStore
{
    private const string FileName = "matrix.dat";

    /// <summary>
    /// Creates the folder on every access, so Save can write without checking whether it exists.
    /// </summary>
    private static string ConfigDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string ConfigPath => Path.Combine(ConfigDir, FileName);

    /// <summary>
    /// Returns null when the file is missing or empty, and also when decrypting or deserializing
    /// fails. One case is a file written by another Windows user, since DPAPI CurrentUser scope
    /// ties the data to that account.
    /// </summary>
    public static MatrixSession? Load()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return null;
            var bytes = File.ReadAllBytes(ConfigPath);
            if (bytes.Length == 0) return null;
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(raw);
            return JsonSerializer.Deserialize<MatrixSession>(json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Serializes, encrypts for the current Windows user and overwrites any earlier file. Errors
    /// are not caught, so they reach the caller.
    /// </summary>
    public static void Save(MatrixSession session)
    {
        var json = JsonSerializer.Serialize(session);
        var raw = Encoding.UTF8.GetBytes(json);
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(raw, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(ConfigPath, protectedBytes);
    }

    /// <summary>
    /// Deletes the stored session. Errors such as a locked file are swallowed.
    /// </summary>
    public static void Clear()
    {
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); } catch { }
    }

    /// <summary>
    /// Checks only that the file is present; Load can still return null for it.
    /// </summary>
    public static bool Exists() => File.Exists(ConfigPath);
}

// Stands in for a Matrix homeserver (client-server API), for src/Services/MatrixService.cs
// (MatrixClient) and BackgroundNotifierService: register (m.login.dummy, M_USER_IN_USE), login,
// logout, sync with since/timeout (joined rooms with state + timeline, invited rooms), createRoom
// with invite/is_direct, join, send, profile displayname and media upload/download (v3 and v1).
// Everything lives in memory. The server name is "127.0.0.1", the host it is served on, so the chat
// completes a bare name in "+ Ny chatt" to a user of this server.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static DravoLor.Stubs.StubHost;

namespace DravoLor.Stubs;

internal static class MatrixHomeserver
{
    private const string Server = "127.0.0.1";

    private sealed class Room
    {
        public string Id = "";
        /// <summary>user id → "invite" or "join".</summary>
        public Dictionary<string, string> Membership = new();
        /// <summary>user id → stream position of the user's join event.</summary>
        public Dictionary<string, int> JoinedAt = new();
        /// <summary>"type|state_key" → the current state event.</summary>
        public Dictionary<string, JsonObject> State = new();
    }

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var passwords = new Dictionary<string, string>();       // localpart → password
        var tokens = new Dictionary<string, string>();          // access token → user id
        var rooms = new Dictionary<string, Room>();
        var events = new List<(string RoomId, JsonObject Ev)>(); // the stream; a position is an index
        var media = new Dictionary<string, (byte[] Bytes, string Type)>();
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        static IResult Err(int status, string code, string msg)
            => Json(new JsonObject { ["errcode"] = code, ["error"] = msg }, status);
        static string Local(string user) => Regex.Replace(user, "^@|:.*$", "");

        // Caller's user id from the bearer token, or the 401 to answer with.
        string? Auth(HttpContext ctx, out IResult? error)
        {
            var h = ctx.Request.Headers.Authorization.ToString();
            error = null;
            if (!h.StartsWith("Bearer ")) { error = Err(401, "M_MISSING_TOKEN", "Missing access token"); return null; }
            lock (gate)
                if (tokens.TryGetValue(h[7..], out var user)) return user;
            error = Err(401, "M_UNKNOWN_TOKEN", "Unrecognised access token");
            return null;
        }

        // Appends an event (under gate) and wakes the waiting syncs.
        void Append(Room room, string sender, string type, JsonObject content, string? stateKey = null)
        {
            var ev = new JsonObject
            {
                ["type"] = type, ["sender"] = sender, ["content"] = content, ["room_id"] = room.Id,
                ["event_id"] = $"${events.Count}:{Server}",
                ["origin_server_ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            if (stateKey is not null)
            {
                ev["state_key"] = stateKey;
                room.State[type + "|" + stateKey] = ev;
                if (type == "m.room.member")
                {
                    var m = content["membership"]!.GetValue<string>();
                    room.Membership[stateKey] = m;
                    if (m == "join") room.JoinedAt[stateKey] = events.Count;
                }
            }
            events.Add((room.Id, ev));
            changed.TrySetResult();
            changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        static JsonArray Copy(IEnumerable<JsonObject> evs) => new(evs.Select(e => (JsonNode)e.DeepClone()).ToArray());

        IResult NewSession(string local)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = $"@{local}:{Server}";
            return Json(new JsonObject
            {
                ["user_id"] = tokens[token], ["access_token"] = token,
                ["device_id"] = "D" + token[..8].ToUpperInvariant(), ["home_server"] = Server,
            });
        }

        app.MapPost("/_matrix/client/v3/register", (JsonObject body) =>
        {
            // Without an auth stage the server first answers with its flows and a session.
            if (body["auth"]?["type"]?.GetValue<string>() != "m.login.dummy")
                return Json(new JsonObject
                {
                    ["session"] = Guid.NewGuid().ToString("N"), ["params"] = new JsonObject(),
                    ["flows"] = new JsonArray(new JsonObject { ["stages"] = new JsonArray("m.login.dummy") }),
                }, 401);
            var local = (body["username"]?.GetValue<string>() ?? "").ToLowerInvariant();
            if (!Regex.IsMatch(local, "^[a-z0-9._=/-]+$")) return Err(400, "M_INVALID_USERNAME", "Invalid username");
            lock (gate)
            {
                if (passwords.ContainsKey(local)) return Err(400, "M_USER_IN_USE", "User ID already taken.");
                passwords[local] = body["password"]?.GetValue<string>() ?? "";
                return NewSession(local);
            }
        });

        app.MapPost("/_matrix/client/v3/login", (JsonObject body) =>
        {
            var local = Local(body["identifier"]?["user"]?.GetValue<string>() ?? "").ToLowerInvariant();
            lock (gate)
                return passwords.TryGetValue(local, out var pw) && pw == body["password"]?.GetValue<string>()
                    ? NewSession(local)
                    : Err(403, "M_FORBIDDEN", "Invalid username or password");
        });

        app.MapPost("/_matrix/client/v3/logout", (HttpContext ctx) =>
        {
            if (Auth(ctx, out var error) is null) return error!;
            lock (gate) tokens.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
            return Json(new JsonObject());
        });

        app.MapGet("/_matrix/client/v3/profile/{userId}/displayname", (string userId) =>
        {
            lock (gate)
                return passwords.ContainsKey(Local(userId))
                    ? Json(new JsonObject { ["displayname"] = Local(userId) })
                    : Err(404, "M_NOT_FOUND", "Profile was not found");
        });

        app.MapGet("/_matrix/client/v3/sync", async (HttpContext ctx, string? since, int? timeout) =>
        {
            var user = Auth(ctx, out var error);
            if (user is null) return error!;
            int from = int.TryParse(since, out var s) ? s : 0;
            Task wake;
            lock (gate) wake = since is not null && from >= events.Count ? changed.Task : Task.CompletedTask;
            // Long poll: wait for a new event or the client's timeout.
            await Task.WhenAny(wake, Task.Delay(Math.Max(timeout ?? 0, 0), ctx.RequestAborted));

            lock (gate)
            {
                var join = new JsonObject();
                var invite = new JsonObject();
                foreach (var room in rooms.Values)
                {
                    room.Membership.TryGetValue(user, out var m);
                    if (m == "invite")
                        invite[room.Id] = new JsonObject { ["invite_state"] = new JsonObject { ["events"] = Copy(room.State.Values) } };
                    if (m != "join") continue;
                    // A room joined inside this window gets its full state and its history from the
                    // start; otherwise only new events.
                    bool fresh = room.JoinedAt[user] >= from;
                    var timeline = events.Skip(fresh ? 0 : from).Where(e => e.RoomId == room.Id).Select(e => e.Ev).ToList();
                    if (!fresh && timeline.Count == 0) continue;
                    // Timelines here are never cut and "limited" is always false, whereas a
                    // homeserver caps each room's timeline and then sets "limited" with a
                    // prev_batch token.
                    join[room.Id] = new JsonObject
                    {
                        ["state"] = new JsonObject { ["events"] = Copy(fresh ? room.State.Values : Enumerable.Empty<JsonObject>()) },
                        ["timeline"] = new JsonObject { ["events"] = Copy(timeline), ["limited"] = false },
                    };
                }
                return Json(new JsonObject
                {
                    ["next_batch"] = events.Count.ToString(),
                    ["rooms"] = new JsonObject { ["join"] = join, ["invite"] = invite },
                });
            }
        });

        app.MapPost("/_matrix/client/v3/createRoom", (HttpContext ctx, JsonObject body) =>
        {
            var user = Auth(ctx, out var error);
            if (user is null) return error!;
            lock (gate)
            {
                var invites = (body["invite"] as JsonArray ?? []).Select(i => i!.GetValue<string>()).ToList();
                var unknown = invites.FirstOrDefault(i => !passwords.ContainsKey(Local(i)) || !i.EndsWith(":" + Server));
                if (unknown is not null) return Err(404, "M_NOT_FOUND", "Unknown user " + unknown);
                var room = new Room { Id = $"!{Guid.NewGuid().ToString("N")[..12]}:{Server}" };
                rooms[room.Id] = room;
                // Only the create, member, name and invite events are written; a homeserver also
                // writes power levels and join rules when it creates a room.
                Append(room, user, "m.room.create", new JsonObject { ["creator"] = user }, "");
                Append(room, user, "m.room.member", new JsonObject { ["membership"] = "join", ["displayname"] = Local(user) }, user);
                if (body["name"]?.GetValue<string>() is { } name)
                    Append(room, user, "m.room.name", new JsonObject { ["name"] = name }, "");
                foreach (var i in invites)
                    Append(room, user, "m.room.member", new JsonObject
                    {
                        ["membership"] = "invite", ["displayname"] = Local(i),
                        ["is_direct"] = body["is_direct"]?.GetValue<bool>() ?? false,
                    }, i);
                return Json(new JsonObject { ["room_id"] = room.Id });
            }
        });

        app.MapPost("/_matrix/client/v3/rooms/{roomId}/join", (HttpContext ctx, string roomId) =>
        {
            var user = Auth(ctx, out var error);
            if (user is null) return error!;
            lock (gate)
            {
                if (!rooms.TryGetValue(roomId, out var room)) return Err(404, "M_NOT_FOUND", "No such room");
                room.Membership.TryGetValue(user, out var m);
                if (m is not ("invite" or "join")) return Err(403, "M_FORBIDDEN", "You are not invited to this room.");
                if (m == "invite")
                    Append(room, user, "m.room.member", new JsonObject { ["membership"] = "join", ["displayname"] = Local(user) }, user);
                return Json(new JsonObject { ["room_id"] = roomId });
            }
        });

        // The txnId is ignored here, so a retried PUT adds a second event, while a Matrix
        // homeserver treats a repeated transaction id from the same device as the same send and
        // returns the first event id.
        app.MapPut("/_matrix/client/v3/rooms/{roomId}/send/{type}/{txnId}", (HttpContext ctx, string roomId, string type, JsonObject body) =>
        {
            var user = Auth(ctx, out var error);
            if (user is null) return error!;
            lock (gate)
            {
                if (!rooms.TryGetValue(roomId, out var room) || room.Membership.GetValueOrDefault(user) != "join")
                    return Err(403, "M_FORBIDDEN", "User not in room");
                Append(room, user, type, body);
                return Json(new JsonObject { ["event_id"] = events[^1].Ev["event_id"]!.GetValue<string>() });
            }
        });

        app.MapPost("/_matrix/media/v3/upload", async (HttpContext ctx) =>
        {
            if (Auth(ctx, out var error) is null) return error!;
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            var id = Guid.NewGuid().ToString("N");
            lock (gate) media[id] = (ms.ToArray(), ctx.Request.ContentType ?? "application/octet-stream");
            return Json(new JsonObject { ["content_uri"] = $"mxc://{Server}/{id}" });
        });

        IResult Download(string server, string id)
        {
            lock (gate)
                return server == Server && media.TryGetValue(id, out var f)
                    ? Results.Bytes(f.Bytes, f.Type)
                    : Err(404, "M_NOT_FOUND", "Media not found");
        }
        // v1 (authenticated media) wants a token; the older v3 path does not.
        app.MapGet("/_matrix/client/v1/media/download/{server}/{id}", (HttpContext ctx, string server, string id)
            => Auth(ctx, out var error) is null ? error! : Download(server, id));
        app.MapGet("/_matrix/media/v3/download/{server}/{id}", (string server, string id) => Download(server, id));
    }
}

// Stands in for the DravoLor backend server behind AuthService.BaseUrl (env DRAVOLOR_API_URL):
// src/AuthService.cs (POST /api/auth/signup and /api/auth/login, GET /api/auth/verify with a
// bearer token), src/ChatRoomStore.cs (/api/chatrooms: list, create, rename, delete, members,
// history, transfer; rename, delete and transfer need the caller's bearer token),
// src/ContactFormWindow.xaml.cs (POST /api/contact) and src/UserSettings.cs (AdminStateClient:
// POST /api/admin/ack after the settings are saved). In memory.
namespace DravoLor.Stubs;

internal static class DravoLorBackend
{
    private sealed class User { public int Id; public string Email = ""; public string Name = ""; public string? Password; }

    private sealed class Room
    {
        public string Id = "", Name = "", Owner = "";
        public long CreatedAt;
        public List<(User User, string Role, long At)> Members = new();
        public List<object> Log = new();
    }

    private record SignupBody(string? Email, string? Name, string? Password, string? Invite);
    private record CreateBody(string? OwnerEmail, string? Name);
    private record CallerBody(string? CallerEmail, string? Name, string? NewOwnerEmail);
    private record AckBody(string? Email);
    private record ContactBody(string? Email, string? Name, string? Subject, string? Body);

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);   // email → user
        var tokens = new Dictionary<string, User>();
        var rooms = new Dictionary<string, Room>();
        var contacts = new List<ContactBody>();
        var acks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // email → acknowledgements

        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);
        // Anyone named by e-mail gets an id; signing up sets the password.
        User Person(string email) => users.TryGetValue(email, out var u) ? u
            : users[email] = new User { Id = users.Count + 1, Email = email, Name = email.Split('@')[0] };
        IResult Signed(User u)
        {
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            tokens[token] = u;
            return Results.Json(new { ok = true, token, user = new { email = u.Email, name = u.Name } });
        }
        object Summary(Room r) => new
        {
            id = r.Id, name = r.Name, ownerEmail = r.Owner, createdAt = r.CreatedAt,
            memberCount = r.Members.Count, approvedCount = r.Members.Count, pendingCount = 0,
        };
        void Log(Room r, User author, string text) => r.Log.Add(new
        {
            id = r.Log.Count + 1, authorId = author.Id, authorName = author.Name, visibility = "all",
            role = "system", content = text, att = Array.Empty<object>(), createdAt = Now(),
        });
        // The signed-in user behind the request's bearer token, or null (call under the gate).
        User? Bearer(HttpContext ctx)
        {
            var h = ctx.Request.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ") && tokens.TryGetValue(h[7..], out var u) ? u : null;
        }
        // Runs an owner-only change on a room for the caller whose token it is, answering
        // 401/404/403 when it does not apply.
        IResult AsOwner(HttpContext ctx, string id, string? caller, Func<Room, User, IResult> change)
        {
            lock (gate)
            {
                if (!string.Equals(Bearer(ctx)?.Email, caller, StringComparison.OrdinalIgnoreCase))
                    return Fail(401, "Ogiltig eller utgången inloggning.");
                if (!rooms.TryGetValue(id, out var r)) return Fail(404, "Rummet finns inte.");
                if (!string.Equals(caller, r.Owner, StringComparison.OrdinalIgnoreCase))
                    return Fail(403, "Bara rummets ägare får göra det.");
                return change(r, Person(r.Owner));
            }
        }

        app.MapPost("/api/auth/signup", (SignupBody b) =>
        {
            if (b.Email is not { } email || !email.Contains('@')) return Fail(400, "Ogiltig e-postadress.");
            if (string.IsNullOrWhiteSpace(b.Name)) return Fail(400, "Ange ditt namn.");
            if ((b.Password ?? "").Length < 8) return Fail(400, "Lösenordet måste ha minst 8 tecken.");
            lock (gate)
            {
                var u = Person(email.Trim());
                if (u.Password is not null) return Fail(409, "Det finns redan ett konto med den e-postadressen.");
                (u.Name, u.Password) = (b.Name.Trim(), b.Password);
                return Signed(u);
            }
        });

        app.MapPost("/api/auth/login", (SignupBody b) =>
        {
            lock (gate)
                return users.TryGetValue(b.Email ?? "", out var u) && u.Password is not null && u.Password == b.Password
                    ? Signed(u) : Fail(401, "Fel e-post eller lösenord.");
        });

        app.MapGet("/api/auth/verify", (HttpContext ctx) =>
        {
            lock (gate)
                return Bearer(ctx) is { } u
                    ? Results.Json(new { ok = true, user = new { email = u.Email, name = u.Name } })
                    : Fail(401, "Ogiltig eller utgången inloggning.");
        });

        app.MapGet("/api/chatrooms", () =>
        {
            lock (gate) return Results.Json(new { ok = true, rooms = rooms.Values.Select(Summary).ToList() });
        });

        app.MapPost("/api/chatrooms", (CreateBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.OwnerEmail) || string.IsNullOrWhiteSpace(b.Name))
                return Fail(400, "Rummet behöver ett namn och en ägare.");
            lock (gate)
            {
                var owner = Person(b.OwnerEmail.Trim());
                var r = new Room { Id = Guid.NewGuid().ToString("N")[..10], Name = b.Name.Trim(), Owner = owner.Email, CreatedAt = Now() };
                r.Members.Add((owner, "owner", r.CreatedAt));
                Log(r, owner, $"{owner.Name} skapade rummet \"{r.Name}\".");
                rooms[r.Id] = r;
                return Results.Json(new { ok = true, room = Summary(r) });
            }
        });

        app.MapPost("/api/chatrooms/{id}/rename", (HttpContext ctx, string id, CallerBody b) => AsOwner(ctx, id, b.CallerEmail, (r, owner) =>
        {
            if (string.IsNullOrWhiteSpace(b.Name)) return Fail(400, "Ange ett namn.");
            Log(r, owner, $"{owner.Name} bytte namn på rummet från \"{r.Name}\" till \"{b.Name.Trim()}\".");
            r.Name = b.Name.Trim();
            return Results.Json(new { ok = true, room = Summary(r) });
        }));

        app.MapPost("/api/chatrooms/{id}/delete", (HttpContext ctx, string id, CallerBody b) => AsOwner(ctx, id, b.CallerEmail, (r, _) =>
        {
            rooms.Remove(r.Id);
            return Results.Json(new { ok = true, room = Summary(r) });
        }));

        app.MapPost("/api/chatrooms/{id}/transfer", (HttpContext ctx, string id, CallerBody b) => AsOwner(ctx, id, b.CallerEmail, (r, owner) =>
        {
            if (string.IsNullOrWhiteSpace(b.NewOwnerEmail)) return Fail(400, "Ange den nya ägarens e-post.");
            var next = Person(b.NewOwnerEmail.Trim());
            r.Members.RemoveAll(m => m.User == next);
            r.Members = r.Members.Select(m => m.User == owner ? (m.User, "member", m.At) : m).ToList();
            r.Members.Add((next, "owner", Now()));
            r.Owner = next.Email;
            Log(r, owner, $"{owner.Name} lämnade över rummet till {next.Name}.");
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/chatrooms/{id}/members", (string id) =>
        {
            lock (gate)
            {
                if (!rooms.TryGetValue(id, out var r)) return Fail(404, "Rummet finns inte.");
                return Results.Json(new
                {
                    ok = true, ownerId = Person(r.Owner).Id,
                    members = r.Members.Select(m => new { id = m.User.Id, email = m.User.Email, name = m.User.Name, status = "approved", role = m.Role, admittedAt = m.At }),
                });
            }
        });

        app.MapGet("/api/chatrooms/{id}/history", (string id, int? limit) =>
        {
            lock (gate)
                return rooms.TryGetValue(id, out var r)
                    ? Results.Json(new { ok = true, messages = r.Log.TakeLast(limit ?? 100).ToList() })
                    : Fail(404, "Rummet finns inte.");
        });

        app.MapPost("/api/contact", (ContactBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Body)) return Fail(400, "Meddelandet är tomt.");
            lock (gate) contacts.Add(b);
            Console.WriteLine($"Kontakt från {b.Email}: {b.Subject} ({b.Body.Length} tecken)");
            return Results.Json(new { ok = true, received = contacts.Count });
        });

        app.MapPost("/api/admin/ack", (AckBody b) =>
        {
            lock (gate)
            {
                var email = b.Email ?? "";
                acks[email] = acks.GetValueOrDefault(email) + 1;
                return Results.Json(new { ok = true, acks = acks[email] });
            }
        });
    }
}

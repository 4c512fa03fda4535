using System.Text;
using DravoLor.Services;

namespace DravoLor.Tests;

/// <summary>The Matrix chat client and the background notifier against the homeserver stand-in.</summary>
public sealed class MatrixTests(MatrixServer server) : IClassFixture<MatrixServer>
{
    [Fact]
    public async Task Register_login_display_name_and_logout()
    {
        using var mx = new MatrixClient(server.Url);
        var first = await mx.RegisterAsync("ada", "hemligt1");
        Assert.Equal("@ada:127.0.0.1", first.UserId);

        // Registering an existing name must fail, and the message must say so rather than return a
        // second session.
        var taken = await Assert.ThrowsAsync<Exception>(() => mx.RegisterAsync("ada", "annat"));
        Assert.Contains("upptaget", taken.Message);

        var session = await mx.LoginAsync("ada", "hemligt1");
        Assert.Equal(first.UserId, session.UserId);
        Assert.Equal("ada", await mx.GetDisplayNameAsync(session.UserId));

        await mx.LogoutAsync();
        // A fresh client holding the logged-out token shows the server itself rejects it, not just
        // the client forgetting it.
        using var stale = new MatrixClient(server.Url, session.AccessToken);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => stale.SyncAsync(null, 0));
        Assert.Contains("401 M_UNKNOWN_TOKEN", ex.Message);
    }

    [Fact]
    public async Task Direct_chat_carries_text_image_and_file()
    {
        using var bo = new MatrixClient(server.Url);
        using var cia = new MatrixClient(server.Url);
        var boSession = await bo.RegisterAsync("bo", "pw");
        var ciaSession = await cia.RegisterAsync("cia", "pw");
        var roomId = await bo.CreateDirectMessageAsync(ciaSession.UserId);
        await bo.SendMessageAsync(roomId, "Välkommen");

        // The empty first sync returns at once, before any invite exists to be seen.
        var invited = await cia.SyncAsync(null, 0);  // sees the invite and joins it
        // Incremental, as the chat loop's: the joined room comes with its history.
        var initial = await cia.SyncAsync(invited.NextBatch, 0);
        // Single, because the first sync joined the only room this user was invited to.
        var room = Assert.Single(initial.Rooms);
        Assert.Equal(roomId, room.RoomId);
        Assert.Equal("bo", room.MemberDisplayNames[boSession.UserId]);
        Assert.Equal("Välkommen", Assert.Single(room.Messages).Body);

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var pdf = Encoding.UTF8.GetBytes("%PDF-1.4 avtal");
        await bo.SendMessageAsync(roomId, "Hej Cia!");
        var pngUrl = await bo.UploadMediaAsync(png, "bild.png", "image/png");
        await bo.SendImageAsync(roomId, pngUrl, "bild.png", "image/png", png.Length, 2, 1);
        var pdfUrl = await bo.UploadMediaAsync(pdf, "avtal.pdf", "application/pdf");
        await bo.SendFileAsync(roomId, pdfUrl, "avtal.pdf", "application/pdf", pdf.Length);

        // Only the three new events, none of the history.
        var next = await cia.SyncAsync(initial.NextBatch, 1000);
        var msgs = Assert.Single(next.Rooms).Messages;
        // Messages come back in send order, so the index checks below rely on it.
        Assert.Equal(["m.text", "m.image", "m.file"], msgs.Select(m => m.MsgType));
        Assert.All(msgs, m => Assert.Equal(boSession.UserId, m.Sender));
        Assert.Equal("Hej Cia!", msgs[0].Body);
        Assert.True(msgs[1].IsImage);
        Assert.Equal(("bild.png", "image/png", 2, 1, (long)png.Length), (msgs[1].Body, msgs[1].MimeType, msgs[1].Width, msgs[1].Height, msgs[1].Size));
        Assert.True(msgs[2].IsFile);
        Assert.Equal(("avtal.pdf", "application/pdf", (long)pdf.Length), (msgs[2].Body, msgs[2].MimeType, msgs[2].Size));
        Assert.Equal(png, await cia.DownloadMediaAsync(msgs[1].Url!));
        Assert.Equal(pdf, await cia.DownloadMediaAsync(msgs[2].Url!));

        // After the last batch there is nothing new, so the room is not listed at all.
        Assert.Empty((await cia.SyncAsync(next.NextBatch, 0)).Rooms);
    }

    [Fact]
    public async Task Notifier_reports_new_messages_from_others_only()
    {
        using var dan = new MatrixClient(server.Url);
        using var eva = new MatrixClient(server.Url);
        var danSession = await dan.RegisterAsync("dan", "pw");
        var evaSession = await eva.RegisterAsync("eva", "pw");
        var roomId = await dan.CreateDirectMessageAsync(evaSession.UserId);
        await eva.SyncAsync(null, 0);
        // Sent before the notifier starts, so its first sync takes this as history and must not
        // report it.
        await dan.SendMessageAsync(roomId, "gammalt");

        var tokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor", "matrix_sync.token");
        var got = new List<(string, string)>();
        var arrived = new TaskCompletionSource();
        using var notifier = new BackgroundNotifierService();
        // The handler may run on the notifier's thread, hence the lock; TrySetResult tolerates a
        // repeat delivery.
        notifier.NewMessage += (sender, text) =>
        {
            lock (got) got.Add((sender, text));
            if (text == "nytt") arrived.TrySetResult();
        };
        notifier.Start(evaSession);
        // The token file is written once the first sync (the history) is through.
        for (int i = 0; i < 500 && !File.Exists(tokenFile); i++) await Task.Delay(20);

        // Sent before "nytt", so once "nytt" has arrived this own message has been seen too and
        // its absence proves the filter.
        await eva.SendMessageAsync(roomId, "eget");
        await dan.SendMessageAsync(roomId, "nytt");
        await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Stopped before reading the list so no late add races the assertion.
        await notifier.StopAsync();
        Assert.Equal([(danSession.UserId, "nytt")], got);
    }
}

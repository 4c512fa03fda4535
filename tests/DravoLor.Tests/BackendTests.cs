namespace DravoLor.Tests;

/// <summary>AuthService and ChatRoomStore against the DravoLor backend stand-in.</summary>
public sealed class BackendTests(BackendServer server) : IClassFixture<BackendServer>
{
    [Fact]
    public async Task Signup_login_and_verify()
    {
        // Every call below goes through AuthService.BaseUrl, so it must be the fixture's server.
        Assert.Equal(server.Url, AuthService.BaseUrl);
        var signup = await AuthService.SignupAsync("anna@example.se", "Anna Berg", "lösenord1", "inbjudan");
        Assert.True(signup.Ok);
        Assert.Equal("Anna Berg", signup.User!.FullName);

        var login = await AuthService.LoginAsync("anna@example.se", "lösenord1");
        Assert.True(login.Ok);
        var wrong = await AuthService.LoginAsync("anna@example.se", "fel");
        Assert.False(wrong.Ok);
        Assert.Equal("Fel e-post eller lösenord.", wrong.Error);

        Assert.True(await AuthService.VerifyAsync(login.Token!));
        Assert.False(await AuthService.VerifyAsync("ogiltig"));
    }

    [Fact]
    public async Task Chat_room_lifecycle()
    {
        var olle = (await AuthService.SignupAsync("olle@example.se", "Olle", "lösenord1", "")).Token!;
        var stina = (await AuthService.SignupAsync("stina@example.se", "Stina", "lösenord2", "")).Token!;
        var id = (await ChatRoomStore.CreateAsync("olle@example.se", "Planering"))!.Room!.Id;
        Assert.Contains((await ChatRoomStore.ListAsync())!.Rooms, r => r.Id == id && r.OwnerEmail == "olle@example.se");

        Assert.Equal("Sprint", (await ChatRoomStore.RenameAsync(id, "olle@example.se", olle, "Sprint"))!.Room!.Name);
        Assert.False((await ChatRoomStore.RenameAsync(id, "stina@example.se", stina, "Kapat"))!.Ok);
        // Naming the owner's e-mail is not enough: the token must be the owner's own.
        Assert.False((await ChatRoomStore.RenameAsync(id, "olle@example.se", stina, "Kapat"))!.Ok);

        // TransferAsync gives null when the transfer succeeds.
        Assert.Null(await ChatRoomStore.TransferAsync(id, "olle@example.se", olle, "stina@example.se"));
        var members = (await ChatRoomStore.MembersAsync(id))!;
        var owner = Assert.Single(members.Members, m => m.Role == "owner");
        Assert.Equal(("stina@example.se", members.OwnerId), (owner.Email, owner.Id));
        // Stina is the new owner and Olle stays on as a plain member, so there are two members.
        Assert.Equal(2, members.Members.Count);

        var history = await ChatRoomStore.HistoryAsync(id, OfflineMarker.OwnerHash);
        // There are three log entries: creation, the rename and the transfer. The refused renames
        // add nothing, so the rename is at index 1.
        Assert.Equal(3, history.Count);
        Assert.Contains("\"Sprint\"", history[1].Content);

        // After the transfer only Stina, with her own token, may delete the room.
        Assert.True((await ChatRoomStore.DeleteAsync(id, "stina@example.se", stina))!.Ok);
        Assert.DoesNotContain((await ChatRoomStore.ListAsync())!.Rooms, r => r.Id == id);

        // The room is gone now.
        Assert.Equal("Rummet finns inte.", (await ChatRoomStore.RenameAsync(id, "stina@example.se", stina, "Igen"))!.Error);
        Assert.Null(await ChatRoomStore.MembersAsync(id));
        Assert.Empty(await ChatRoomStore.HistoryAsync(id, OfflineMarker.OwnerHash));
    }
}

using DravoLor.Services;
using DravoLor.Stubs;

namespace DravoLor.Tests;

/// <summary>The provider chain and the image question against the AI provider stand-in.</summary>
public sealed class AiTests : IClassFixture<AiServer>
{
    private const string Key = AiProvider.DefaultKey;

    [Fact]
    public async Task Reply_streams_in_pieces_from_the_first_provider()
    {
        using var client = new MultiProviderClient([new GeminiClient(Key, "gemini-2.5-flash"), new GroqClient(Key, "gemma2-9b-it")]);
        var pieces = await client.StreamAsync("Förklara rekursion kort").ToListAsync();
        // More than one piece shows the reply is streamed, not returned in one go.
        Assert.True(pieces.Count > 1);
        Assert.StartsWith("[gemini-2.5-flash] 23 tecken, 3 ord. Början: Förklara rekursion kort", string.Concat(pieces));
    }

    [Fact]
    public async Task Wrong_key_falls_through_and_a_long_prompt_is_cut_to_the_provider_limit()
    {
        using var client = new MultiProviderClient([new GeminiClient("fel-nyckel", "gemini-2.5-flash"), new GroqClient(Key, "gemma2-9b-it")]);
        // 10,000 copies of "ord " make 40,000 characters before the marker, so a reply without
        // "SLUTET" shows the prompt was cut before it was sent.
        var prompt = string.Concat(Enumerable.Repeat("ord ", 10_000)) + "SLUTET";
        var reply = string.Concat(await client.StreamAsync(prompt).ToListAsync());
        Assert.StartsWith("[gemma2-9b-it] ", reply);
        Assert.Contains("kvotgräns", reply);
        Assert.DoesNotContain("SLUTET", reply);
    }

    [Fact]
    public async Task All_failing_names_each_provider()
    {
        using var client = new MultiProviderClient([new GeminiClient("fel", "gemini-2.0-flash"), new GroqClient("fel", "llama-3.1-8b-instant")]);
        var ex = await Assert.ThrowsAsync<Exception>(async () => await client.StreamAsync("hej").ToListAsync());
        Assert.Contains("Gemini gemini-2.0-flash: 401: API key not valid", ex.Message);
        Assert.Contains("Groq llama-3.1-8b-instant: 401: Invalid API Key", ex.Message);
    }

    [Fact]
    public async Task Image_question_sends_image_and_question()
    {
        var pieces = await GeminiVisionClient.AskImageAsync(Key, new byte[1234], "image/png", "Vad visar bilden?").ToListAsync();
        Assert.True(pieces.Count > 1);
        var reply = string.Concat(pieces);
        Assert.Contains("Bild: image/png, 1234 byte.", reply);
        Assert.Contains("Början: Vad visar bilden?", reply);
    }
}

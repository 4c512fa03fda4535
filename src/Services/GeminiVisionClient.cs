using System.Net.Http;

namespace DravoLor.Services;

/// <summary>
/// Bildfrågor till Gemini: bilden skickas inline (base64) tillsammans med frågan
/// och svaret strömmas tillbaka. Används av skärmklippsfönstret.
/// </summary>
internal static class GeminiVisionClient
{
    private const string Model = "gemini-2.5-flash";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>
    /// A rejected key or a server error throws on the first MoveNextAsync.
    /// </summary>
    public static IAsyncEnumerable<string> AskImageAsync(
        string key, byte[] bytes, string mime, string question, CancellationToken ct = default)
    {
        var parts = new object[]
        {
            new { inline_data = new { mime_type = mime, data = Convert.ToBase64String(bytes) } },
            new { text = question },
        };
        return GeminiClient.StreamPartsAsync(Http, key, Model, parts, ct);
    }
}

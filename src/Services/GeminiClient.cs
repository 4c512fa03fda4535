using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace DravoLor.Services;

/// <summary>
/// Google Gemini via <c>streamGenerateContent?alt=sse</c>. Bas-URL från
/// miljövariabeln DRAVOLOR_GEMINI_URL, annars det publika API:t.
/// </summary>
internal sealed class GeminiClient : IAiClient
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private readonly string _key;
    private readonly string _model;

    public GeminiClient(string key, string model)
    {
        _key = key;
        _model = model;
    }

    public string Name => "Gemini " + _model;

    /// <summary>
    /// The flash models take a million tokens, but the free tier limits tokens per minute, so the
    /// input is kept to about 50,000 tokens.
    /// </summary>
    public int MaxInputChars => 200_000;

    public IAsyncEnumerable<string> StreamAsync(string userMessage, CancellationToken ct = default)
        => StreamPartsAsync(_http, _key, _model, new object[] { new { text = userMessage } }, ct);

    /// <summary>
    /// Sends one user turn made of <paramref name="parts"/> (text and/or inline_data) and yields
    /// the text of each streamed candidate. GeminiVisionClient uses it for image questions.
    /// </summary>
    internal static async IAsyncEnumerable<string> StreamPartsAsync(
        HttpClient http, string key, string model, object[] parts,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var baseUrl = (Environment.GetEnvironmentVariable("DRAVOLOR_GEMINI_URL") ?? "https://generativelanguage.googleapis.com").TrimEnd('/');
        var url = $"{baseUrl}/v1beta/models/{Uri.EscapeDataString(model)}:streamGenerateContent?alt=sse";
        var body = new { contents = new[] { new { role = "user", parts } } };
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        // The key goes in a header rather than the query, so it does not end up in logged URLs.
        req.Headers.Add("x-goog-api-key", key);
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        await foreach (var data in SseStream.ReadDataAsync(resp, ct).ConfigureAwait(false))
        {
            var sb = new StringBuilder();
            if (JsonNode.Parse(data)?["candidates"]?[0]?["content"]?["parts"] is JsonArray arr)
                foreach (var part in arr)
                    sb.Append(part?["text"]?.GetValue<string>());
            if (sb.Length > 0) yield return sb.ToString();
        }
    }

    public void Dispose() => _http.Dispose();
}

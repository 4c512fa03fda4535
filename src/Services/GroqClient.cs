using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace DravoLor.Services;

/// <summary>
/// Groq via det OpenAI-kompatibla chat-completions-API:t med SSE-streaming.
/// Bas-URL från miljövariabeln DRAVOLOR_GROQ_URL, annars det publika API:t.
/// </summary>
internal sealed class GroqClient : IAiClient
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private readonly string _key;
    private readonly string _model;

    public GroqClient(string key, string model)
    {
        _key = key;
        _model = model;
    }

    public string Name => "Groq " + _model;

    /// <summary>
    /// Groq's free tier counts tokens per minute (about 6,000 for the larger models). At roughly
    /// four characters per token, 20,000 characters leaves room for the answer.
    /// </summary>
    public int MaxInputChars => 20_000;

    public async IAsyncEnumerable<string> StreamAsync(
        string userMessage, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var baseUrl = (Environment.GetEnvironmentVariable("DRAVOLOR_GROQ_URL") ?? "https://api.groq.com").TrimEnd('/');
        var body = new
        {
            model = _model,
            stream = true,
            messages = new[] { new { role = "user", content = userMessage } },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/openai/v1/chat/completions")
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        await foreach (var data in SseStream.ReadDataAsync(resp, ct).ConfigureAwait(false))
        {
            // The first chunk carries only the role, with an empty or missing content.
            var delta = JsonNode.Parse(data)?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(delta)) yield return delta;
        }
    }

    public void Dispose() => _http.Dispose();
}

using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace DravoLor.Services;

/// <summary>
/// Läser en server-sent-events-ström (text/event-stream) rad för rad och ger
/// innehållet i varje <c>data:</c>-rad. Delas av Groq- och Gemini-klienterna.
/// </summary>
internal static class SseStream
{
    /// <summary>
    /// A 4xx/5xx answer throws before anything is yielded, with the status and the provider's
    /// error.message, so MultiProviderClient counts it as a start failure and tries the next
    /// provider. The OpenAI-style <c>[DONE]</c> line ends the stream.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadDataAsync(
        HttpResponseMessage resp, [EnumeratorCancellation] CancellationToken ct)
    {
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            string? msg = null;
            try { msg = JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>(); } catch { }
            throw new HttpRequestException($"{(int)resp.StatusCode}: {msg ?? body}", null, resp.StatusCode);
        }

        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (!line.StartsWith("data:")) continue;
            var data = line[5..].Trim();
            if (data == "[DONE]") yield break;
            yield return data;
        }
    }
}

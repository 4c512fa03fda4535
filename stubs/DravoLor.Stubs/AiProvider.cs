// Stands in for the AI providers used by src/Services/GroqClient.cs, GeminiClient.cs,
// GeminiVisionClient.cs and KodHjälp's key check: Groq's OpenAI-style POST
// /openai/v1/chat/completions (stream:true: SSE "data: {choices[0].delta.content}" lines ending in
// "data: [DONE]"; otherwise one JSON chat completion, choices[0].message.content) and Gemini's
// POST /v1beta|v1/models/{model}:streamGenerateContent?alt=sse or :generateContent (key in ?key= or
// x-goog-api-key; candidates[0].content.parts[].text; inline_data images). The answer is computed from the
// prompt (its size, its first and last words, an image's type and size) and streamed in several
// chunks. Any key other than the configured one gets 401.
using System.Text.Json.Nodes;
using static DravoLor.Stubs.StubHost;

namespace DravoLor.Stubs;

public static class AiProvider
{
    public const string DefaultKey = "stub-key";

    public static void Map(WebApplication app, string key)
    {
        app.MapPost("/openai/v1/chat/completions", async (HttpContext ctx) =>
        {
            if (ctx.Request.Headers.Authorization != "Bearer " + key)
            {
                await Error(ctx, 401, new JsonObject { ["message"] = "Invalid API Key", ["type"] = "invalid_request_error", ["code"] = "invalid_api_key" });
                return;
            }
            var body = await ctx.Request.ReadFromJsonAsync<JsonObject>();
            // Any model name is accepted here, whereas the real Groq and Gemini APIs answer an
            // unknown model with an error.
            var model = body?["model"]?.GetValue<string>() ?? "";
            var prompt = (body?["messages"] as JsonArray)?.LastOrDefault()?["content"]?.GetValue<string>() ?? "";
            if (body?["stream"]?.GetValue<bool>() != true)
            {
                await Whole(ctx, new JsonObject
                {
                    ["object"] = "chat.completion", ["model"] = model,
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0, ["finish_reason"] = "stop",
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = string.Concat(Answer(model, prompt, null)).TrimEnd() },
                    }),
                });
                return;
            }
            // The first chunk carries only the role, as the real stream does.
            var chunks = new[] { "" }.Concat(Answer(model, prompt, null));
            // Every chunk here repeats the role in its delta, while the real Groq stream sends the
            // role only in the first chunk.
            await Stream(ctx, chunks.Select(c => new JsonObject
            {
                ["object"] = "chat.completion.chunk", ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["role"] = "assistant", ["content"] = c } }),
            }), "[DONE]");
        });

        foreach (var version in new[] { "v1beta", "v1" }) app.MapPost($"/{version}/models/{{call}}", async (HttpContext ctx, string call) =>
        {
            var given = ctx.Request.Query["key"].FirstOrDefault() ?? ctx.Request.Headers["x-goog-api-key"].FirstOrDefault();
            if (given != key)
            {
                await Error(ctx, 401, new JsonObject { ["code"] = 401, ["message"] = "API key not valid. Please pass a valid API key.", ["status"] = "UNAUTHENTICATED" });
                return;
            }
            var model = call.Split(':')[0];
            bool whole = call.EndsWith(":generateContent");
            // streamGenerateContent without alt=sse gets 400 here, whereas the real Gemini API
            // answers it with a streamed JSON array.
            if (!whole && (!call.EndsWith(":streamGenerateContent") || ctx.Request.Query["alt"] != "sse"))
            {
                await Error(ctx, 400, new JsonObject { ["code"] = 400, ["message"] = "Only generateContent and streamGenerateContent?alt=sse are served here.", ["status"] = "INVALID_ARGUMENT" });
                return;
            }
            var body = await ctx.Request.ReadFromJsonAsync<JsonObject>();
            var parts = (body?["contents"] as JsonArray)?.LastOrDefault()?["parts"] as JsonArray ?? [];
            var prompt = string.Concat(parts.Select(p => p?["text"]?.GetValue<string>()));
            var image = parts.Select(p => p?["inline_data"] ?? p?["inlineData"]).FirstOrDefault(d => d is not null);
            var imageInfo = image is null ? null
                : $"{image["mime_type"] ?? image["mimeType"]}, {Convert.FromBase64String(image["data"]!.GetValue<string>()).Length} byte";
            var chunks = Answer(model, prompt, imageInfo);
            if (whole) chunks = [string.Concat(chunks).TrimEnd()];
            // Events carry only candidates with text; unlike real Gemini answers, no finishReason
            // or usageMetadata is sent.
            var events = chunks.Select(c => new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["text"] = c }) },
                }),
            });
            if (whole) await Whole(ctx, events.Single());
            else await Stream(ctx, events, null);
        });
    }

    /// <summary>The answer in chunks of three words, computed from the prompt (and image).</summary>
    private static IEnumerable<string> Answer(string model, string prompt, string? imageInfo)
    {
        var words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var text = $"[{model}] {prompt.Length} tecken, {words.Length} ord. "
            + (imageInfo is null ? "" : $"Bild: {imageInfo}. ")
            + $"Början: {string.Join(' ', words.Take(6))} … Slut: {string.Join(' ', words.TakeLast(6))}";
        return text.Split(' ').Chunk(3).Select(c => string.Join(' ', c) + " ");
    }

    private static async Task Stream(HttpContext ctx, IEnumerable<JsonObject> events, string? done)
    {
        ctx.Response.ContentType = "text/event-stream";
        foreach (var ev in events)
        {
            await ctx.Response.WriteAsync($"data: {ev.ToJsonString()}\n\n");
            await ctx.Response.Body.FlushAsync();
        }
        if (done is not null) await ctx.Response.WriteAsync($"data: {done}\n\n");
    }

    private static Task Whole(HttpContext ctx, JsonObject answer)
    {
        ctx.Response.ContentType = "application/json";
        return ctx.Response.WriteAsync(answer.ToJsonString());
    }

    private static Task Error(HttpContext ctx, int status, JsonObject error)
    {
        ctx.Response.StatusCode = status;
        return Whole(ctx, new JsonObject { ["error"] = error });
    }
}

using System.Text.Json.Nodes;

namespace DravoLor.Stubs;

/// <summary>
/// Starts one stand-in on 127.0.0.1. Tests start them in-process on port 0 and read the bound
/// address back with <see cref="BaseUrl"/>.
/// </summary>
public static class StubHost
{
    /// <param name="kind">"matrix", "ai" or "backend".</param>
    /// <param name="aiKey">The only API key the AI stand-in accepts.</param>
    public static async Task<WebApplication> StartAsync(string kind, int port = 0, string aiKey = AiProvider.DefaultKey)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        switch (kind)
        {
            case "matrix": MatrixHomeserver.Map(app); break;
            case "ai": AiProvider.Map(app, aiKey); break;
            case "backend": DravoLorBackend.Map(app); break;
            default: throw new ArgumentException("Okänd stand-in: " + kind, nameof(kind));
        }
        await app.StartAsync();
        return app;
    }

    /// <summary>The bound address, e.g. http://127.0.0.1:41234.</summary>
    public static string BaseUrl(this WebApplication app) => app.Urls.First();

    /// <summary>A JSON answer from a <see cref="JsonNode"/>.</summary>
    internal static IResult Json(JsonNode node, int status = 200)
        => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
}

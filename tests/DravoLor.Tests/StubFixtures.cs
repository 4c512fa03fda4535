using DravoLor.Stubs;
using Microsoft.AspNetCore.Builder;

namespace DravoLor.Tests;

/// <summary>One stand-in from stubs/ on a free loopback port for the tests of a class.</summary>
public abstract class StubFixture(string kind) : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url => _app!.BaseUrl();

    public virtual async Task InitializeAsync() => _app = await StubHost.StartAsync(kind);

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public sealed class MatrixServer() : StubFixture("matrix");

/// <summary>Both provider clients read their base URL from the environment on each call.</summary>
public sealed class AiServer() : StubFixture("ai")
{
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Environment.SetEnvironmentVariable("DRAVOLOR_GROQ_URL", Url);
        Environment.SetEnvironmentVariable("DRAVOLOR_GEMINI_URL", Url);
    }
}

/// <summary>AuthService.BaseUrl is read once, so this runs before anything touches AuthService.</summary>
public sealed class BackendServer() : StubFixture("backend")
{
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Environment.SetEnvironmentVariable("DRAVOLOR_API_URL", Url);
    }
}

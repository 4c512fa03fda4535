namespace DravoLor.Services;

/// <summary>
/// Streaming chat client abstraction, one implementation per provider.
/// Implementations send the user message to the provider and yield the decoded text
/// deltas back as an <see cref="IAsyncEnumerable{T}"/>.
/// </summary>
internal interface IAiClient : IDisposable
{
    /// <summary>Display name of the client.</summary>
    string Name { get; }

    /// <summary>Maximum number of input characters accepted by this client.</summary>
    int MaxInputChars { get; }

    /// <summary>
    /// Stream the raw text deltas. The caller concatenates them into the full response.
    /// </summary>
    /// <param name="userMessage">Fully-assembled user-side prompt.</param>
    IAsyncEnumerable<string> StreamAsync(string userMessage, CancellationToken ct = default);
}

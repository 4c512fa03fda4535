namespace DravoLor.Services;

/// <summary>
/// Kombinerar flera IAiClient-providers till EN virtuell klient med
/// kedje-fallback i prioritetsordning. Outputformatet är identiskt med en
/// "vanlig" klient — UI:n vet inte att flera modeller används.
///
/// Fallback-reglerna:
///   • Misslyckas start av svarsströmmen (connect/auth/tom respons) → nästa provider i listan
///   • Misslyckas MITT i en svarsström → kastar med providerns namn och felet
///   • Alla slut → kastar med samlad felinfo
///
/// Per-provider input-trunkering sker i wrappern — varje provider anropas med
/// sin egen <see cref="IAiClient.MaxInputChars"/>-gräns, så en liten provider
/// längre ner i kedjan kan fortfarande svara även om vi fick en lång input.
/// </summary>
internal sealed class MultiProviderClient : IAiClient
{
    private readonly IReadOnlyList<IAiClient> _providers;

    public string Name => string.Join(" → ", _providers.Select(p => p.Name));

    public MultiProviderClient(IEnumerable<IAiClient> providers)
    {
        _providers = providers.ToList();
        // An empty chain is rejected here. Max() in MaxInputChars would otherwise throw on an
        // empty list.
        if (_providers.Count == 0)
            throw new ArgumentException("Måste finnas minst en provider", nameof(providers));
    }

    /// <summary>
    /// Callers may send input up to the largest limit in the chain. Each provider still gets it cut
    /// to its own limit before the call.
    /// </summary>
    public int MaxInputChars => _providers.Max(p => p.MaxInputChars);

    public async IAsyncEnumerable<string> StreamAsync(
        string userMessage,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var errors = new List<string>();

        foreach (var provider in _providers)
        {
            // Trunkera per-provider — varje provider har sin egen inputgräns.
            string trimmedInput = TruncateForProvider(userMessage, provider.MaxInputChars);

            // Start-fasen ligger i en hjälpmetod som returnerar resultatet, så att
            // yield return inte behöver ligga i ett try-block med catch.
            var attempt = await TryStartAsync(provider, trimmedInput, ct).ConfigureAwait(false);
            if (attempt.Error is not null)
            {
                // Start failures are collected only for the final error message. The loop then
                // falls through to the next provider.
                errors.Add($"{provider.Name}: {attempt.Error.Message}");
                continue;  // testa nästa provider i kedjan
            }

            // After this point the provider has produced output, so there is no more fallback. A
            // failure from here on ends the whole stream.
            await using var enumerator = attempt.Enumerator!;  // bara null när Error != null

            // Yield:a den första chunken (kom med i retur-strukturen).
            yield return attempt.FirstChunk!;

            // Sen resten — fel mitt i strömmen kastas vidare med providerns namn,
            // annullering propageras som den är.
            while (true)
            {
                bool hadMore;
                string chunk;
                try
                {
                    hadMore = await enumerator.MoveNextAsync().ConfigureAwait(false);
                    chunk = hadMore ? enumerator.Current : string.Empty;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A mid-stream failure is wrapped with the provider name and rethrown. It does
                    // not try the next provider, since the caller has already received part of the
                    // answer.
                    throw new Exception($"{provider.Name} avbröts mitt i streamen: {ex.Message}", ex);
                }
                // yield return UTANFÖR try/catch-blocket — C#-begränsning
                // (CS1626: yield return i try-catch är förbjudet).
                if (!hadMore) yield break;  // framgång → allt klart
                yield return chunk;
            }
        }

        // Alla providers misslyckades.
        throw new Exception(
            "Alla providers misslyckades:\n" + string.Join("\n", errors));
    }

    private static string TruncateForProvider(string message, int maxChars)
    {
        if (message.Length <= maxChars) return message;
        var trunc = $"\n\n[... {message.Length - maxChars} tecken bortklippta för att passa providerns kvotgräns ...]";
        // The result is longer than maxChars because the marker is appended after the cut. For
        // example, a 10,000-char message with a limit of 8,000 gives the first 8,000 chars plus a
        // marker reporting 2000 removed.
        return message[..maxChars] + trunc;
    }

    /// <summary>
    /// Resultat från att starta en provider-stream. Enumerator är null om
    /// Error är satt — då går vi vidare till nästa provider i kedjan.
    /// </summary>
    private readonly record struct StartAttempt(
        IAsyncEnumerator<string>? Enumerator,
        string? FirstChunk,
        Exception? Error);

    /// <summary>
    /// Startar provider-streamen och hämtar första chunken. Felet fångas in här
    /// i stället för att propageras — det gör att <see cref="StreamAsync"/> kan ha
    /// sina <c>yield return</c> utanför ett try/catch (C# förbjuder yield i try
    /// med catch). Vid fel stängs enumeratorn. Är operationen annullerad
    /// propageras OperationCanceledException.
    /// </summary>
    private static async Task<StartAttempt> TryStartAsync(
        IAiClient provider, string message, CancellationToken ct)
    {
        IAsyncEnumerator<string>? enumerator = null;
        try
        {
            enumerator = provider.StreamAsync(message, ct).GetAsyncEnumerator(ct);
            // A stream that ends before yielding anything counts as a start failure, so the next
            // provider is tried.
            if (!await enumerator.MoveNextAsync().ConfigureAwait(false))
            {
                await enumerator.DisposeAsync().ConfigureAwait(false);
                return new StartAttempt(null, null, new Exception("Tom respons"));
            }
            return new StartAttempt(enumerator, enumerator.Current, null);
        }
        catch (OperationCanceledException)
        {
            if (enumerator is not null)
                await enumerator.DisposeAsync().ConfigureAwait(false);
            // Cancellation is not a provider failure. It propagates instead of falling back.
            throw;
        }
        catch (Exception ex)
        {
            if (enumerator is not null)
                await enumerator.DisposeAsync().ConfigureAwait(false);
            return new StartAttempt(null, null, ex);
        }
    }

    public void Dispose()
    {
        // The providers are disposed here, so this client owns every provider passed to it.
        foreach (var p in _providers) p.Dispose();
    }
}

namespace Google.Hpe.Scoping;

/// <summary>
/// A cancellation token cancelled when any of the tokens it was created from is; dispose it when done. It converts
/// to <see cref="CancellationToken"/> so it can be passed wherever a token is expected.
/// </summary>
public sealed class LinkedCancellationToken : IDisposable
{
    private readonly CancellationTokenSource _source;

    private LinkedCancellationToken(CancellationTokenSource source)
    {
        _source = source;
    }

    /// <summary>The linked token.</summary>
    public CancellationToken Token => _source.Token;

    /// <summary>Creates a token cancelled when any of <paramref name="tokens"/> is.</summary>
    public static LinkedCancellationToken Create(params CancellationToken[] tokens) =>
        new(CancellationTokenSource.CreateLinkedTokenSource(tokens));

    /// <summary>The linked token.</summary>
    public static implicit operator CancellationToken(LinkedCancellationToken linkedToken) => linkedToken.Token;

    /// <inheritdoc />
    public void Dispose() => _source.Dispose();
}

namespace Google.Hpe.Service.Tests.Support;

/// <summary>Puts back a static setting a test changed, as it is disposed (by the test's container).</summary>
internal sealed class PutBack : IDisposable
{
    private readonly Action _putBack;

    public PutBack(Action putBack) => _putBack = putBack;

    public void Dispose() => _putBack();
}

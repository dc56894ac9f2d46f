namespace Google.Play.Games.Observables;

/// <summary>
/// A change of a <see cref="MutableProtoObservable{T}"/> in progress: the owner changes the copy it
/// was given, and disposing this commits that copy, unless <see cref="SetShouldCommit"/> turned the
/// commit off. The observable's lock is held from <c>Mutate</c> until disposal, so reading and
/// changing form one step.
/// </summary>
public sealed class Mutation : IDisposable
{
    private readonly Action _commit;
    private readonly Action _release;
    private bool _shouldCommit = true;
    private bool _disposed;

    internal Mutation(Action commit, Action release)
    {
        _commit = commit;
        _release = release;
    }

    /// <summary>Whether disposing commits the changed copy; true unless set otherwise.</summary>
    public void SetShouldCommit(bool isCommitted) => _shouldCommit = isCommitted;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            if (_shouldCommit)
            {
                _commit();
            }
        }
        finally
        {
            _release();
        }
    }
}

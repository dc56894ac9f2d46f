namespace Google.Play.Games.Observables;

/// <summary>
/// One change seen by a subscriber: the value it saw before and the value it sees now. The first
/// change a subscriber sees has the default value as <see cref="Previous"/>. It converts to its
/// <see cref="Current"/> value (and prints as it), so loops that only need the new value can use it as such.
/// </summary>
public readonly struct StateChange<T>
{
    public StateChange(T previous, T current)
    {
        Previous = previous;
        Current = current;
    }

    public T Previous { get; }

    public T Current { get; }

    public void Deconstruct(out T previous, out T current)
    {
        previous = Previous;
        current = Current;
    }

    public static implicit operator T(StateChange<T> change) => change.Current;

    public override string ToString() => Current?.ToString() ?? string.Empty;
}

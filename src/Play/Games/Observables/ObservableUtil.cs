using Google.Protobuf;

namespace Google.Play.Games.Observables;

/// <summary>Small helpers shared by the observables.</summary>
public static class ObservableUtil
{
    /// <summary>True when <paramref name="value"/> is the default value, which means "no state yet".</summary>
    public static bool IsDefault<T>(T value) => EqualityComparer<T>.Default.Equals(value, default!);

    /// <summary>
    /// A copy the caller may change freely: protobuf messages are deep-cloned, other values are
    /// returned as they are.
    /// </summary>
    public static T CopyOf<T>(T value) => value is IDeepCloneable<T> cloneable ? cloneable.Clone() : value;

    /// <summary>The detector used when a caller gives none: any value not equal to the previous one.</summary>
    public static ChangeDetector<T> DefaultChangeDetector<T>() =>
        (previous, current) => !EqualityComparer<T>.Default.Equals(previous, current);
}

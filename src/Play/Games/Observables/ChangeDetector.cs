namespace Google.Play.Games.Observables;

/// <summary>
/// Tells whether a value seen by a subscriber counts as a change from the value it saw before.
/// Returns true when the subscriber should be told about <paramref name="current"/>.
/// </summary>
public delegate bool ChangeDetector<in T>(T previous, T current);

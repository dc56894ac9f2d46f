namespace Google.Hpe.Service;

/// <summary>
/// A client version that overrides the environment's version where it is given; a null
/// <see cref="Value"/> falls back to the environment.
/// </summary>
public record BattlestarVersion(string? Value)
{
}

namespace Google.Hpe.Scoping;

/// <summary>
/// A module living in the program stage <typeparamref name="TStage"/> (see <see cref="Module{TStage}"/>).
/// </summary>
/// <typeparam name="TStage">The program stage.</typeparam>
public interface IModule<TStage>
{
}

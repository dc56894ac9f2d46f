namespace Google.Hpe.Scoping;

/// <summary>
/// A module living in the program stage <typeparamref name="TStage"/> of the variant <typeparamref name="TVariant"/>
/// (see <see cref="Module{TStage, TVariant}"/>).
/// </summary>
/// <typeparam name="TStage">The program stage.</typeparam>
/// <typeparam name="TVariant">The program variant.</typeparam>
public interface IModule<TStage, TVariant> : IModule<TStage>
{
}

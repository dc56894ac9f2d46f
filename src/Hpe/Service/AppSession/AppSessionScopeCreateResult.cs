namespace Google.Hpe.Service.AppSession;

/// <summary>
/// Represents the result of creating an <see cref="IAppSessionScope"/>.
/// </summary>
/// <param name="Scope">
/// The newly created <see cref="IAppSessionScope"/> instance or <see langword="null"/> if <paramref name="State"/>
/// is not equal to <see cref="AppSessionScopeState.Successful"/>.
/// </param>
/// <param name="State">
/// The result of the attempt to create a new <see cref="IAppSessionScope"/> instance.
/// </param>
public readonly record struct AppSessionScopeCreateResult(IAppSessionScope Scope, AppSessionScopeState State);

namespace Google.Hpe.Scoping.Multimoduling;

/// <summary>
/// A module that other modules reach through one controller, a scoped value that can be used while the module is
/// able to serve it (see <see cref="ModuleWithControllerExtensions.WhenActive{TController}"/>).
/// </summary>
/// <typeparam name="TController">Type of the controller.</typeparam>
public interface IModuleWithController<TController>
{
    /// <summary>Gets the module's controller.</summary>
    Scoped<TController> GetController();
}

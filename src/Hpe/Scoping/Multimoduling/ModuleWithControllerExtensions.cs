namespace Google.Hpe.Scoping.Multimoduling;

/// <summary>
/// Lets another module call a <see cref="IModuleWithController{TController}"/> through its interface.
/// </summary>
public static class ModuleWithControllerExtensions
{
    /// <summary>
    /// Starts building scoped work on the controller of <paramref name="module"/>: it waits until the controller is
    /// active, is handed the controller, and is invalidated with it; a call made once the controller is invalidated
    /// throws <see cref="ScopeInvalidatedException"/>.
    /// </summary>
    public static ScopeBuilder<TController> WhenActive<TController>(this IModuleWithController<TController> module)
    {
        var controller = module.GetController();
        return controller.WhenActive(controller);
    }
}

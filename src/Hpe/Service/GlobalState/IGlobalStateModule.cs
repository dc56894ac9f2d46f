namespace Google.Hpe.Service.GlobalState
{
    /// <summary>
    /// Module that keeps the global state objects, those that apply to the system as a whole rather
    /// than to a specific user or application, in step with the states they come from.
    /// </summary>
    public interface IGlobalStateModule
    {
    }
}

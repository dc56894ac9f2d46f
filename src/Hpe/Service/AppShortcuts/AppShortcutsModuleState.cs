namespace Google.Hpe.Service.AppShortcuts
{
    /// <summary>
    /// State of the app shortcuts module, as stored in the registry.
    /// </summary>
    public sealed partial class AppShortcutsModuleState
    {
        /// <summary>
        /// Whether the state holds nothing worth storing: every field has its default value.
        /// </summary>
        public bool IsEmpty() => CalculateSize() == 0;

        /// <summary>
        /// Forgets the shortcuts of every game.
        /// </summary>
        public void Clear() => AppShortcutsByPackageName.Clear();
    }
}

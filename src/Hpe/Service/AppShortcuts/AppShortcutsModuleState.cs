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
        /// Sets every field back to its default value, so that the state is empty afterwards.
        /// </summary>
        public void Clear()
        {
            foreach (var field in Descriptor.Fields.InFieldNumberOrder())
            {
                field.Accessor.Clear(this);
            }
        }
    }
}

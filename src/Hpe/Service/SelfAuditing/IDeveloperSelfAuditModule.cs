namespace Google.Hpe.Service.SelfAuditing
{
    /// <summary>
    /// Defines the interface for the self auditing module responsible for running compatibility tests on active games.
    /// </summary>
    public interface IDeveloperSelfAuditModule
    {
        /// <summary>
        /// Gets the Controller used for self audit operations.
        /// </summary>
        IDeveloperSelfAuditController Controller { get; }

        /// <summary>
        /// Shows the self audit window.
        /// </summary>
        public void ShowSelfAuditWindow();
    }
}

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// State the guest reports for one Android user: its accounts, apps, tasks and Play Store readiness.
    /// </summary>
    public sealed partial class AndroidUserState
    {
        /// <summary>
        /// Whether the guest reports the packages the Play Store needs as running for this user; false
        /// before it reports its readiness.
        /// </summary>
        public bool RequiredPackagesRunning() => PhoneskyReadinessState?.RequiredPackagesRunning ?? false;
    }
}

namespace Google.Hpe.Utils
{
    /// <summary>
    /// <c>using (syncRoot.Lock()) { ... }</c>: the same held monitor lock as <see cref="Lock.On"/>.
    /// </summary>
    public static class LockExtensions
    {
        /// <summary>Enters the monitor of <paramref name="syncRoot"/>; disposing the result exits it.</summary>
        public static Lock Lock(this object syncRoot) => Utils.Lock.On(syncRoot);
    }
}

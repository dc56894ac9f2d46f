namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Outcome of one emulator start: it succeeded unless it carries a failure.
    /// </summary>
    public sealed partial class EmulatorStartResult
    {
        /// <summary>Whether the start succeeded, that is no failure was recorded.</summary>
        public bool IsSuccess() => Failure == null;
    }
}

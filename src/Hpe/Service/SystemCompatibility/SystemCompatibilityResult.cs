using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using System.Threading.Tasks;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// The outcome of a system compatibility check: whether the machine can run the emulator VM, and if not, why.
    /// </summary>
    public sealed class SystemCompatibilityResult
    {
        /// <summary>The result of a check that found nothing wrong.</summary>
        public static SystemCompatibilityResult Success { get; } = new(IncompatibilityReason.None);

        /// <summary>Creates a result for <paramref name="reason"/>.</summary>
        public SystemCompatibilityResult(IncompatibilityReason reason)
        {
            IncompatibilityReason = reason;
        }

        /// <summary>Why the machine is incompatible; <see cref="SystemCompatibility.IncompatibilityReason.None"/> on success.</summary>
        public IncompatibilityReason IncompatibilityReason { get; }

        /// <summary>What the analysis found about the machine's hardware; null when it was not assessed.</summary>
        public HardwareAssessment? Assessment { get; init; }

        /// <summary>
        /// The result of the virtualization checks: a running hypervisor is enough (Windows then reports firmware
        /// virtualization as off, since the hypervisor holds it); without one, virtualization must be on in the
        /// firmware and the hypervisor has to be turned on.
        /// </summary>
        public static SystemCompatibilityResult FromVirtualization(bool hypervisorPresent, bool virtualizationFirmwareEnabled) =>
            hypervisorPresent ? Success
            : virtualizationFirmwareEnabled ? new(IncompatibilityReason.HypervisorNotEnabled)
            : new(IncompatibilityReason.VirtualizationDisabledInFirmware);

        /// <summary>Whether the machine can run the emulator VM.</summary>
        public bool IsSuccessful() => IncompatibilityReason == IncompatibilityReason.None;

        /// <summary>Whether the failure is virtualization being turned off in the firmware.</summary>
        public bool IsVirtualizationStartupBlocker() =>
            IncompatibilityReason == IncompatibilityReason.VirtualizationDisabledInFirmware;

        /// <summary>Whether the failure would be mended by turning on the Windows hypervisor.</summary>
        public bool RequestsEnableHypervisor() => IncompatibilityReason == IncompatibilityReason.HypervisorNotEnabled;

        /// <summary>
        /// Whether the machine runs the Windows hypervisor but the VM would run on it without the Windows Hypervisor
        /// Platform, which is not on (the assessment found the platform on otherwise): the platform is then turned on
        /// although the check passed.
        /// </summary>
        public bool RequestsForceEnableWhpx() =>
            IsSuccessful() && Assessment?.CurrentOrDesiredHypervisor == HypervisorType.Hyperv;

        /// <summary>Whether the VM can't run until Windows restarts (the hypervisor was turned on).</summary>
        public bool RequiresRestart() => IncompatibilityReason == IncompatibilityReason.RestartRequired;

        /// <summary>
        /// Whether the machine runs the VM but asks for a restart: the hypervisor it runs on is verified only once
        /// Windows has restarted.
        /// </summary>
        public bool RequestsRestart() =>
            IsSuccessful() && Assessment?.MinReqFailReasons?.Contains(
                MinimumRequirementFailReason.HypervisorUnverifiedPastRestart) == true;

        /// <summary>Tells the user why the machine is incompatible, the reason standing as the error code.</summary>
        public async Task ShowErrorAsync(IDialogService dialogService)
        {
            await dialogService.ShowThemedDialogAsync(new DialogModel
            {
                Header = StringResources.GenericErrorWithErrorCodeTitle,
                Body = StringResources.GenericErrorWithErrorCodeDialogText_v2025
                    .Replace("{ERROR_CODE}", IncompatibilityReason.ToString()),
                PrimaryAction = StringResources.DialogCloseText,
            });
        }

        public override string ToString() => IncompatibilityReason.ToString();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.KiwiEmulator.AdvancedSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.RuntimeSettings
{
    /// <summary>
    /// Holds the runtime settings in <see cref="RuntimeSettingsModuleState"/>, stored in the data store: a setting
    /// made from the tray, the command line or a client request (an emulator override, the deep link to continue
    /// with after a restart, the next security scan's deadline) is still in force after the program restarts.
    /// </summary>
    public sealed class RuntimeSettingsModule : Module<Runnable>, IRuntimeSettingsModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly MutableProtoObservable<RuntimeSettingsModuleState> _state;

        /// <summary>
        /// Loads the settings of the last run at once, so that the first reader finds them, and keeps them saved.
        /// </summary>
        public RuntimeSettingsModule(IDataStore dataStore, IStatePersister statePersister)
        {
            _state = new(Require.NotNull(dataStore).Load<RuntimeSettingsModuleState>());
            Require.NotNull(statePersister).Run(_state, dataStore.SaveAsync, ModuleShutdownToken);
        }

        /// <inheritdoc />
        public IStateObservable<RuntimeSettingsModuleState> ObservableRuntimeSettingsModuleState =>
            _state.AsStateObservable;

        /// <inheritdoc />
        public string ContinuationDeepLink
        {
            get => _state.GetCurrentState().ContinuationDeepLink;
            set => Set(state => state.ContinuationDeepLink, (state, link) => state.ContinuationDeepLink = link, value ?? "");
        }

        /// <inheritdoc />
        public string ClientStartupDetailsPagePackageName
        {
            get => _state.GetCurrentState().ClientStartupDetailsPagePackageName;
            set => Set(state => state.ClientStartupDetailsPagePackageName,
                (state, name) => state.ClientStartupDetailsPagePackageName = name, value ?? "");
        }

        /// <summary>
        /// The client logs verbosely when this service does, that is in developer builds, whose
        /// log level the launch leaves at Debug.
        /// </summary>
        public bool ClientLoggingVerbose => Logger.MinimumOutputLevel <= Severity.Debug;

        /// <inheritdoc />
        public DeveloperModeState? DeveloperModeState
        {
            get => _state.GetCurrentState().DeveloperModeState;
            set => _state.Mutate(state =>
            {
                if (Equals(state.DeveloperModeState, value))
                {
                    return false;
                }

                _log.Info($"Developer mode state: {value?.ToString() ?? "off"}");
                state.DeveloperModeState = value?.Clone();
                return true;
            });
        }

        /// <inheritdoc />
        public Google.Hpe.Service.V1.App.Types.MouseInputMode MouseInputMode
        {
            get => _state.GetCurrentState().MouseInputMode;
            set => Set(state => state.MouseInputMode, (state, mode) => state.MouseInputMode = mode, value);
        }

        /// <inheritdoc />
        public KiwiVmDisplayState.Types.DisplayRatio DisplayRatio
        {
            get => _state.GetCurrentState().DisplayRatio;
            set => Set(state => state.DisplayRatio, (state, ratio) => state.DisplayRatio = ratio, value);
        }

        /// <inheritdoc />
        public DisplaySize DisplaySize
        {
            get => _state.GetCurrentState().DisplaySize ?? new DisplaySize();
            set => Set(state => state.DisplaySize, (state, size) => state.DisplaySize = size.Clone(), value ?? new DisplaySize());
        }

        /// <inheritdoc />
        public uint? RefreshRateOverride
        {
            get => _state.GetCurrentState() is { HasRefreshRateOverride: true } state ? state.RefreshRateOverride : null;
            set => Set(state => state.HasRefreshRateOverride ? state.RefreshRateOverride : (uint?)null, (state, rate) =>
            {
                if (rate is { } refreshRate)
                {
                    state.RefreshRateOverride = refreshRate;
                }
                else
                {
                    state.ClearRefreshRateOverride();
                }
            }, value);
        }

        /// <inheritdoc />
        public RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode GraphicsStackOverrideMode
        {
            get => _state.GetCurrentState().GraphicsStackOverrideMode;
            set => Set(state => state.GraphicsStackOverrideMode, (state, mode) => state.GraphicsStackOverrideMode = mode, value);
        }

        /// <inheritdoc />
        public long? VulkanDeviceOverrideLuid
        {
            get => _state.GetCurrentState() is { HasVulkanDeviceOverrideLuid: true } state ? state.VulkanDeviceOverrideLuid : null;
            set => Set(state => state.HasVulkanDeviceOverrideLuid ? state.VulkanDeviceOverrideLuid : (long?)null, (state, luid) =>
            {
                if (luid is { } deviceLuid)
                {
                    state.VulkanDeviceOverrideLuid = deviceLuid;
                }
                else
                {
                    state.ClearVulkanDeviceOverrideLuid();
                }
            }, value);
        }

        /// <inheritdoc />
        public long? EarliestSecurityScanTimestampMs
        {
            get => _state.GetCurrentState() is { HasEarliestSecurityScanTimestampMs: true } state
                ? state.EarliestSecurityScanTimestampMs
                : null;
            set => Set(state => state.HasEarliestSecurityScanTimestampMs ? state.EarliestSecurityScanTimestampMs : (long?)null,
                (state, timestamp) =>
                {
                    if (timestamp is { } timestampMs)
                    {
                        state.EarliestSecurityScanTimestampMs = timestampMs;
                    }
                    else
                    {
                        state.ClearEarliestSecurityScanTimestampMs();
                    }
                }, value);
        }

        /// <inheritdoc />
        /// <remarks>Nothing in the program picks a shape yet, so footprint control keeps the flag limits.</remarks>
        public VmShape CurrentVmShape => VmShape.Unknown;

        /// <inheritdoc />
        public int? VcpuVmshape => null;

        /// <inheritdoc />
        public int? MaxmemVmshape => null;

        /// <inheritdoc />
        public IEnumerable<string> GetEnabledImplicitInstanceLayers() =>
            _state.GetCurrentState().EnabledVulkanInstanceLayers.ToList();

        /// <inheritdoc />
        /// <remarks>
        /// Vulkan implicit instance layers start disabled (the launch sets the variables that disable them); the tray
        /// icon turns them on by name.
        /// </remarks>
        public bool IsVulkanInstanceLayerEnabled(string layerName) =>
            _state.GetCurrentState().EnabledVulkanInstanceLayers.Contains(layerName, StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc />
        public void ChangeLayerUse(string layerName, bool enable)
        {
            _state.Mutate(state =>
            {
                var layers = state.EnabledVulkanInstanceLayers;
                var enabled = layers.Where(name => string.Equals(name, layerName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (enable == enabled.Any())
                {
                    return false;
                }

                if (enable)
                {
                    layers.Add(layerName);
                }
                else
                {
                    enabled.ForEach(name => layers.Remove(name));
                }

                return true;
            });

            _log.Info($"Vulkan instance layer {layerName} {(enable ? "enabled" : "disabled")}");
        }

        /// <summary>
        /// Sets a setting to <paramref name="value"/> (the state is then saved); nothing changes when it has that
        /// value already.
        /// </summary>
        private void Set<T>(Func<RuntimeSettingsModuleState, T> get, Action<RuntimeSettingsModuleState, T> set, T value) =>
            _state.Mutate(state =>
            {
                if (EqualityComparer<T>.Default.Equals(get(state), value))
                {
                    return false;
                }

                set(state, value);
                return true;
            });
    }
}

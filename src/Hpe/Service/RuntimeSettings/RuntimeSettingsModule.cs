using System;
using System.Collections.Generic;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.RuntimeSettings
{
    /// <summary>
    /// Holds the settings of the current run in memory: the observed ones (developer mode, mouse
    /// input mode, continuation deep link) in <see cref="RuntimeSettingsModuleState"/>, the others
    /// in fields. Nothing is stored, so every setting is back to its default at the next start.
    /// </summary>
    public sealed class RuntimeSettingsModule : Module<Runnable>, IRuntimeSettingsModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly MutableProtoObservable<RuntimeSettingsModuleState> _state =
            new(new RuntimeSettingsModuleState());

        private readonly object _lock = new();

        // Vulkan implicit instance layers start disabled (the launch sets the variables that
        // disable them); the tray icon turns them on by name.
        private readonly HashSet<string> _enabledVulkanInstanceLayers = new(StringComparer.OrdinalIgnoreCase);

        private string _clientStartupDetailsPagePackageName = "";
        private KiwiVmDisplayState.Types.DisplayRatio _displayRatio;
        private DisplaySize _displaySize = new();
        private uint? _refreshRateOverride;
        private RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode _graphicsStackOverrideMode;
        private long? _vulkanDeviceOverrideLuid;
        private long? _earliestSecurityScanTimestampMs;

        /// <inheritdoc />
        public IStateObservable<RuntimeSettingsModuleState> ObservableRuntimeSettingsModuleState =>
            _state.AsStateObservable;

        /// <inheritdoc />
        public string ContinuationDeepLink
        {
            get => _state.GetCurrentState().ContinuationDeepLink;
            set => _state.Mutate(state =>
            {
                var link = value ?? "";
                if (state.ContinuationDeepLink == link)
                {
                    return false;
                }

                state.ContinuationDeepLink = link;
                return true;
            });
        }

        /// <inheritdoc />
        public string ClientStartupDetailsPagePackageName
        {
            get { lock (_lock) return _clientStartupDetailsPagePackageName; }
            set { lock (_lock) _clientStartupDetailsPagePackageName = value ?? ""; }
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
            set => _state.Mutate(state =>
            {
                if (state.MouseInputMode == value)
                {
                    return false;
                }

                state.MouseInputMode = value;
                return true;
            });
        }

        /// <inheritdoc />
        public KiwiVmDisplayState.Types.DisplayRatio DisplayRatio
        {
            get { lock (_lock) return _displayRatio; }
            set { lock (_lock) _displayRatio = value; }
        }

        /// <inheritdoc />
        public DisplaySize DisplaySize
        {
            get { lock (_lock) return _displaySize; }
            set { lock (_lock) _displaySize = value ?? new DisplaySize(); }
        }

        /// <inheritdoc />
        public uint? RefreshRateOverride
        {
            get { lock (_lock) return _refreshRateOverride; }
            set { lock (_lock) _refreshRateOverride = value; }
        }

        /// <inheritdoc />
        public RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode GraphicsStackOverrideMode
        {
            get { lock (_lock) return _graphicsStackOverrideMode; }
            set { lock (_lock) _graphicsStackOverrideMode = value; }
        }

        /// <inheritdoc />
        public long? VulkanDeviceOverrideLuid
        {
            get { lock (_lock) return _vulkanDeviceOverrideLuid; }
            set { lock (_lock) _vulkanDeviceOverrideLuid = value; }
        }

        /// <inheritdoc />
        public long? EarliestSecurityScanTimestampMs
        {
            get { lock (_lock) return _earliestSecurityScanTimestampMs; }
            set { lock (_lock) _earliestSecurityScanTimestampMs = value; }
        }

        /// <inheritdoc />
        public bool IsVulkanInstanceLayerEnabled(string layerName)
        {
            lock (_lock)
            {
                return _enabledVulkanInstanceLayers.Contains(layerName);
            }
        }

        /// <inheritdoc />
        public void ChangeLayerUse(string layerName, bool enable)
        {
            lock (_lock)
            {
                if (enable)
                {
                    _enabledVulkanInstanceLayers.Add(layerName);
                }
                else
                {
                    _enabledVulkanInstanceLayers.Remove(layerName);
                }
            }

            _log.Info($"Vulkan instance layer {layerName} {(enable ? "enabled" : "disabled")}");
        }
    }
}

using Google.Hpe.Service;
using Google.Hpe.Service.Accounts.Auth;  // For DefaultAccessTokenScopes.
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.V1;
using System;

namespace Google.Hpe.Service {

/// <summary>
/// Provides a source of truth for properties of this Battlestar instance that can be set (plus defaults).
/// This should be delivered and used by a configuration manager and nowhere else.
/// </summary>
public interface IBssConfigurationProvider {
  /// <summary>
  /// The scopes that are requested by default.
  /// </summary>
  DefaultAccessTokenScopes DefaultAccessTokenScopes { get; }

  /// <summary>
  /// Default window mode.
  /// </summary>
  WindowState.Types.Mode DefaultWindowMode { get; }

  /// <summary>
  /// Whether custom picker for Android DPI should be shown and saved values used.
  /// </summary>
  bool ForceDynamicAndroidDpiEnabled { get; }

  /// <summary>
  /// Endpoint URL environment. Can be different from the API endpoint URL environment.
  /// </summary>
  EndpointUrlProvider EndpointUrlProvider { get; }

  /// <summary>
  /// The emulator feature policy that will be used for running emulators.
  /// </summary>
  IEmulatorFeaturePolicy EmulatorFeaturePolicy { get; }

  /// <summary>
  /// OMAHA channel to be checked during update.
  /// </summary>
  OmahaChannelDescriptor OmahaChannelDescriptor { get; }

  /// <summary>
  /// Default timeout for Android Device ID ready state.
  /// </summary>
  TimeSpan DefaultDeviceIdTimeout { get; }

  /// <summary>
  /// Launch the emulator after the user has completed the onboarding process.
  /// </summary>
  bool LaunchEmulatorOnOnboardingCompletedPolicy { get; }

  /// <summary>
  /// Whether the feedback window should be shown after a crash.
  /// </summary>
  bool ShowFeedbackWindowAfterCrash { get; }
}

}

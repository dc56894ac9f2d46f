/*
 * Supplies fixed per-edition settings through one configuration interface, with one class for dev
 * and one for prod. The settings are the emulator feature policy, default access-token scopes,
 * update-channel display labels, the device-ID timeout, the default window mode, the DPI flag, and
 * onboarding and crash behaviour. Each class keeps the injected environment only to pass its
 * release channel into a new EndpointUrlProvider, together with that edition's list of staging
 * channels. The static tables are shared by all instances. OmahaChannelDescriptor and
 * EndpointUrlProvider build a new object on every property read.
 */
using System.Collections.Generic;

using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.BattlestarEnvironment.API;

using System;

using WindowState = Google.Hpe.Service.V1.WindowState;

namespace Google.Hpe.Service;

public class BssDevConfigurationProvider : IBssConfigurationProvider
{
  /// <summary>
  /// Dev requests only the email scope, unlike the longer prod list.
  /// </summary>
  private static readonly DefaultAccessTokenScopes _defaultAccessTokenScopes =
    new(new[] { "email" });

  /// <summary>
  /// Every dev label names the developer edition, including the production channel.
  /// </summary>
  private static readonly IReadOnlyDictionary<OmahaChannel, string> _omahaChannelDescriptions =
    new Dictionary<OmahaChannel, string>
    {
      { OmahaChannel.ProductionFang, "Developer Edition" },
      { OmahaChannel.Beta, "Developer Edition Beta" },
      { OmahaChannel.Canary, "Developer Edition Canary" },
      { OmahaChannel.InternalDaily, "Developer Edition Internal Daily" },
      { OmahaChannel.InternalWeekly, "Developer Edition Internal Weekly" },
      { OmahaChannel.InternalProdMirror, "Developer Edition Internal Prod Mirror" },
      { OmahaChannel.InternalCandidate, "Developer Edition Internal Candidate" },
      { OmahaChannel.TestingProd, "Developer Edition Testing" },
      { OmahaChannel.TestingProdDaily, "Developer Edition Testing (Daily)" },
    };
  private readonly IBattlestarEnvironment _battlestarEnvironment;

  public BssDevConfigurationProvider(IBattlestarEnvironment battlestarEnvironment)
  {
    // The environment is required because EndpointUrlProvider reads its ReleaseChannel on every
    // access.
    _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
  }

  /// <summary>
  /// Created once per provider instance and returned on every read.
  /// </summary>
  public IEmulatorFeaturePolicy EmulatorFeaturePolicy { get;} = new EmulatorFeaturePolicyDev();

  public DefaultAccessTokenScopes DefaultAccessTokenScopes => _defaultAccessTokenScopes;

  public OmahaChannelDescriptor OmahaChannelDescriptor =>
    new(_omahaChannelDescriptions);

  public TimeSpan DefaultDeviceIdTimeout => TimeSpan.FromMinutes(5);

  /// <summary>
  /// Dev opens maximized with no border, while prod uses borderless fullscreen.
  /// </summary>
  public WindowState.Types.Mode DefaultWindowMode => WindowState.Types.Mode.BorderlessMaximized;

  public bool ForceDynamicAndroidDpiEnabled => true;

  /// <summary>
  /// This list is passed to EndpointUrlProvider with the current release channel. It differs from
  /// prod, for example by including FangNext and PaladinNext.
  /// </summary>
  private readonly List<ReleaseChannel> _stagingChannels = new List<ReleaseChannel>
                                                           {
                                                             ReleaseChannel.Custom,
                                                             ReleaseChannel.FangNext,
                                                             ReleaseChannel.PaladinNext,
                                                             ReleaseChannel.TestingProd,
                                                             ReleaseChannel.TestingInternal,
                                                             ReleaseChannel.ReleaseVerification,
                                                             ReleaseChannel.InternalDaily,
                                                             ReleaseChannel.InternalCandidate,
                                                             ReleaseChannel.InternalWeekly,
                                                             ReleaseChannel.TestingProdDaily
                                                           };

  /// <summary>
  /// Built fresh on each read, so it reflects the environment's release channel at that moment.
  /// </summary>
  public EndpointUrlProvider EndpointUrlProvider =>
    new EndpointUrlProvider(_stagingChannels, _battlestarEnvironment.ReleaseChannel);
  /// <summary>
  /// Dev does not start the emulator when onboarding completes, but it does offer the feedback
  /// window after a crash.
  /// </summary>
  public bool LaunchEmulatorOnOnboardingCompletedPolicy => false;
  public bool ShowFeedbackWindowAfterCrash => true;
}

public class BssProdConfigurationProvider : IBssConfigurationProvider
{
  /// <summary>
  /// A static list shared by every prod instance and exposed unchanged through
  /// DefaultAccessTokenScopes.
  /// </summary>
  private static readonly DefaultAccessTokenScopes _defaultAccessTokenScopes =
    new(new[]
    {
      "email",
      "https://www.googleapis.com/auth/games_lite", // CryptAuth
      "https://www.googleapis.com/auth/experimentsandconfigs", // Phenotype
      "https://www.googleapis.com/auth/googleplay", // PFE / Purchase
      "https://www.googleapis.com/auth/games.firstparty", // gamesconfiguration.googleapis.com API
      "https://www.googleapis.com/auth/supportcontent", // Google publishing Content API
      "https://www.googleapis.com/auth/client_channel", // OmahaClient
      "https://www.googleapis.com/auth/cases", // Feedback API
    });

  /// <summary>
  /// The production channel maps to an empty label, while the other channels get a visible name.
  /// </summary>
  private static readonly IReadOnlyDictionary<OmahaChannel, string> _omahaChannelDescriptions =
    new Dictionary<OmahaChannel, string>
    {
      { OmahaChannel.ProductionFang, "" },
      { OmahaChannel.Beta, "Dogfood" },
      { OmahaChannel.Canary, "Dogfood Canary" },
      { OmahaChannel.InternalDaily, "Internal Daily" },
      { OmahaChannel.InternalWeekly, "Internal Weekly" },
      { OmahaChannel.InternalCandidate, "Internal Candidate" },
      { OmahaChannel.InternalProdMirror, "Internal Prod Mirror" },
      { OmahaChannel.InternalExperimental, "Internal Experimental" },
      { OmahaChannel.TestingInternal, "Testing Internal" },
      { OmahaChannel.TestingProd, "Testing Prod" },
      { OmahaChannel.TestingInternalDaily, "Testing Internal (Daily)" },
      { OmahaChannel.TestingProdDaily, "Testing Prod (Daily)" },
      { OmahaChannel.InternalEarlyAccess, "Early Access" },
      { OmahaChannel.Teamfood, "Teamfood" },
    };

  private readonly IBattlestarEnvironment _battlestarEnvironment;

  public BssProdConfigurationProvider(IBattlestarEnvironment battlestarEnvironment)
  {
    _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
  }

  public IEmulatorFeaturePolicy EmulatorFeaturePolicy { get;} = new EmulatorFeaturePolicyProd();
  public DefaultAccessTokenScopes DefaultAccessTokenScopes => _defaultAccessTokenScopes;

  public WindowState.Types.Mode DefaultWindowMode => WindowState.Types.Mode.BorderlessFullscreen;

  public bool ForceDynamicAndroidDpiEnabled => false;

  /// <summary>
  /// Compared with dev, this list adds InternalProdMirror, InternalEarlyAccess and Teamfood, and
  /// omits the dev-only channels.
  /// </summary>
  private readonly List<ReleaseChannel> _stagingChannels = new List<ReleaseChannel>
                                                           {
        ReleaseChannel.Custom,
        ReleaseChannel.TestingProd,
        ReleaseChannel.TestingInternal,
        ReleaseChannel.ReleaseVerification,
        ReleaseChannel.InternalWeekly,
        ReleaseChannel.InternalProdMirror,
        ReleaseChannel.TestingProdDaily,
        ReleaseChannel.InternalEarlyAccess,
        ReleaseChannel.Teamfood
                                                           };

  public EndpointUrlProvider EndpointUrlProvider =>
    new EndpointUrlProvider(_stagingChannels, _battlestarEnvironment.ReleaseChannel);

  public OmahaChannelDescriptor OmahaChannelDescriptor =>
    new(_omahaChannelDescriptions);

  public TimeSpan DefaultDeviceIdTimeout => TimeSpan.FromMinutes(5);

  // In general, the user can launch the emulator via the tray icon.
  // When onboarding, the emulator should be automatically launched.
  public bool LaunchEmulatorOnOnboardingCompletedPolicy => true;
  /// <summary>
  /// Prod does not open the feedback window after a crash.
  /// </summary>
  public bool ShowFeedbackWindowAfterCrash => false;
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// The command line this process was started with, read into the flags the launch path and the
/// command handlers act on. Subsequent instances hand their raw arguments to the primary instance,
/// which reads them into a new <see cref="LaunchArgs"/>.
/// Flags are matched whole and case-insensitively; a valued flag is written "/name=value".
/// An argument that is a "googleplaygames:" URL is the protocol URL.
/// </summary>
public sealed class LaunchArgs
{
    /// <summary>Asks the running service to exit and wait to be uninstalled.</summary>
    public const string ExitFlag = "--exit";

    /// <summary>
    /// Starts the service in the background, with no UI. The scheduled task that runs on session
    /// unlock passes it, so it also marks an unlock launch.
    /// </summary>
    public const string BackgroundFlag = "/bg";

    /// <summary>Starts the service without showing dialogs or starting the client.</summary>
    public const string QuietFlag = "/quiet";

    /// <summary>Marks a test run.</summary>
    public const string TestFlag = "/test";

    /// <summary>Marks the start that follows an automatic update.</summary>
    public const string AutoUpdateRestartFlag = "/autoupdaterestart";

    /// <summary>Turns crash reporting off for this run.</summary>
    public const string NoCrashReportFlag = "/nocrashreport";

    /// <summary>The exit code of the applicator that applied a new version before this start.</summary>
    public const string ApplyNewVersionResultFlag = "/applynewversionresult";

    /// <summary>Seconds to wait before the emulator installation (conversion) starts.</summary>
    public const string ConversionDelayFlag = "/conversiondelay";

    /// <summary>Path of a file of flag overrides.</summary>
    public const string FlagsOverridePathFlag = "/flagsoverride";

    /// <summary>The URL scheme of protocol launches (deep links, uninstall requests).</summary>
    public const string ProtocolScheme = "googleplaygames";

    /// <summary>Reads the given command line arguments.</summary>
    /// <param name="rawArgs">The arguments, without the program name.</param>
    public LaunchArgs(string[] rawArgs)
    {
        ArgumentNullException.ThrowIfNull(rawArgs);
        RawArgs = rawArgs.ToArray();

        IsExit = HasFlag(ExitFlag);
        IsBackground = HasFlag(BackgroundFlag);
        IsQuiet = HasFlag(QuietFlag);
        IsTest = HasFlag(TestFlag);
        IsAutoUpdateRestart = HasFlag(AutoUpdateRestartFlag);
        IsCrashReportEnabled = !HasFlag(NoCrashReportFlag);

        if (int.TryParse(GetValue(ApplyNewVersionResultFlag), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var applyNewVersionResult))
        {
            ApplyNewVersionResult = applyNewVersionResult;
        }

        // A missing, malformed or negative delay means no delay.
        if (int.TryParse(GetValue(ConversionDelayFlag), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var conversionDelaySeconds) && conversionDelaySeconds > 0)
        {
            ConversionDelay = TimeSpan.FromSeconds(conversionDelaySeconds);
        }

        FlagsOverridePath = GetValue(FlagsOverridePathFlag) is { Length: > 0 } path ? path : null;

        ProtocolUrl = RawArgs
            .Select(arg => Uri.TryCreate(arg, UriKind.Absolute, out var uri) ? uri : null)
            .FirstOrDefault(uri => uri != null &&
                                   string.Equals(uri.Scheme, ProtocolScheme, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The arguments as given, in order.</summary>
    public IReadOnlyList<string> RawArgs { get; }

    /// <summary>The arguments joined into one line, for logs; arguments with spaces are quoted.</summary>
    public string CommandLine =>
        string.Join(" ", RawArgs.Select(arg => arg.Contains(' ') ? $"\"{arg}\"" : arg));

    /// <summary>True when <see cref="ExitFlag"/> was given.</summary>
    public bool IsExit { get; }

    /// <summary>True when <see cref="BackgroundFlag"/> was given.</summary>
    public bool IsBackground { get; }

    /// <summary>
    /// True for a launch by the session-unlock task, which passes <see cref="BackgroundFlag"/>.
    /// </summary>
    public bool IsUnlock => IsBackground;

    /// <summary>True when <see cref="QuietFlag"/> was given.</summary>
    public bool IsQuiet { get; }

    /// <summary>True when <see cref="TestFlag"/> was given.</summary>
    public bool IsTest { get; }

    /// <summary>True when <see cref="AutoUpdateRestartFlag"/> was given.</summary>
    public bool IsAutoUpdateRestart { get; }

    /// <summary>False when <see cref="NoCrashReportFlag"/> was given.</summary>
    public bool IsCrashReportEnabled { get; }

    /// <summary>
    /// True for launches that show no window: quiet launches (tray icon only) and background
    /// (silent) launches.
    /// </summary>
    public bool IsTrayOrSilent => IsQuiet || IsBackground;

    /// <summary>The "googleplaygames:" URL given, or null.</summary>
    public Uri? ProtocolUrl { get; }

    /// <summary>The applicator's exit code given with <see cref="ApplyNewVersionResultFlag"/>, or null.</summary>
    public int? ApplyNewVersionResult { get; }

    /// <summary>The delay given with <see cref="ConversionDelayFlag"/>; zero when none.</summary>
    public TimeSpan ConversionDelay { get; }

    /// <summary>The path given with <see cref="FlagsOverridePathFlag"/>, or null.</summary>
    public string? FlagsOverridePath { get; }

    private bool HasFlag(string flag) =>
        RawArgs.Any(arg => string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns the value of the last "flag=value" argument, or null.</summary>
    private string? GetValue(string flag)
    {
        var prefix = flag + "=";
        return RawArgs.LastOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ?[prefix.Length..];
    }
}

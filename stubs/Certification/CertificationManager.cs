// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. Its test configs and tests are read from a small data file beside the program
// (Certification/CertificationTests.json, from stubs/Certification): each test is an adb command run on the
// game ("{package}" stands for the game's package name) and passes when adb exits 0. A game reaches the highest
// tier whose tests, and those of every lower tier, all passed.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Google.Play.Games.Certification.Api;

/// <summary>
/// An <see cref="ICertificationManager"/> that runs the adb commands of the tests in its data file.
/// </summary>
public sealed class CertificationManager : ICertificationManager
{
    /// <summary>The data file, beside the program.</summary>
    private static readonly string _testsFile =
        Path.Combine(AppContext.BaseDirectory, "Certification", "CertificationTests.json");

    /// <summary>The tiers a test can count towards, lowest first.</summary>
    private static readonly CertificationQualityTier[] _tiersAscending =
    {
        CertificationQualityTier.PlayableArm,
        CertificationQualityTier.PlayableX86,
        CertificationQualityTier.GoodQualified,
        CertificationQualityTier.HighCertified,
    };

    private readonly string _adbExecutable;
    private readonly IReadOnlyList<CertificationTest> _tests;
    private readonly IReadOnlyDictionary<string, string> _adbArguments;

    private CertificationManager(string adbExecutable, IReadOnlyList<TestEntry> entries)
    {
        _adbExecutable = adbExecutable;
        _tests = entries.Select(entry => new CertificationTest(entry.Name, entry.Description,
            Enum.Parse<CertificationQualityTier>(entry.Tier))).ToList();
        _adbArguments = entries.ToDictionary(entry => entry.Name, entry => entry.Adb);
    }

    /// <summary>
    /// The test configs of the data file, each with the file's path; none when there is no data file.
    /// </summary>
    public static IReadOnlyList<CertificationTestConfig> ListTestConfigs() =>
        ReadConfigs(_testsFile).Select(config => new CertificationTestConfig(config.Name, _testsFile)).ToList();

    /// <summary>
    /// A manager for the tests of the context's config, read from the config's path (no tests when it names no
    /// config of a data file).
    /// </summary>
    public static Task<ICertificationManager> CreateInstanceAsync(CertificationContext context)
    {
        var config = ReadConfigs(context.TestConfig.Path).FirstOrDefault(c => c.Name == context.TestConfig.Name);
        return Task.FromResult<ICertificationManager>(new CertificationManager(context.AdbExecutable,
            config?.Tests ?? new List<TestEntry>()));
    }

    public IReadOnlyList<CertificationTest> ListTests() => _tests;

    /// <summary>
    /// Runs the tests one after another, each as its adb command on the game.
    /// </summary>
    public async Task<CertificationGameResult?> RunTestsAsync(string gamePackageName, IList<CertificationTest> tests)
    {
        var results = new List<CertificationTestResult>();
        foreach (var test in tests)
        {
            results.Add(await RunTestAsync(gamePackageName, test));
        }

        return new CertificationGameResult(results);
    }

    /// <summary>
    /// The highest tier whose tests all passed, climbing from the lowest and stopping at the first tier with a test
    /// that did not pass; Unqualified when no tier was reached, NotAvailable when there are no results.
    /// </summary>
    public CertificationQualityTier GetGameTier(IReadOnlyList<CertificationTestResult> testResults)
    {
        if (testResults.Count == 0)
        {
            return CertificationQualityTier.NotAvailable;
        }

        var passed = testResults.Where(result => result.Status == CertificationTestStatus.TestPass)
            .Select(result => result.Test.Name).ToHashSet();
        var reached = CertificationQualityTier.Unqualified;
        foreach (var tier in _tiersAscending)
        {
            var tierTests = _tests.Where(test => test.QualityTier == tier).ToList();
            if (tierTests.Count == 0)
            {
                continue;
            }

            if (!tierTests.All(test => passed.Contains(test.Name)))
            {
                break;
            }

            reached = tier;
        }

        return reached;
    }

    private async Task<CertificationTestResult> RunTestAsync(string gamePackageName, CertificationTest test)
    {
        var startTime = DateTime.Now;
        var arguments = _adbArguments[test.Name].Replace("{package}", gamePackageName);
        var startInfo = new ProcessStartInfo(_adbExecutable, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        try
        {
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var detail = $"adb {arguments}\n{await output}{await error}";
            return process.ExitCode == 0
                ? new CertificationTestResult(test, CertificationTestStatus.TestPass, "Passed.", detail, startTime,
                    DateTime.Now)
                : new CertificationTestResult(test, CertificationTestStatus.TestFail,
                    $"adb exited with code {process.ExitCode}.", detail, startTime, DateTime.Now);
        }
        catch (Win32Exception exception)
        {
            return new CertificationTestResult(test, CertificationTestStatus.TestInternalError,
                "adb could not be started.", $"{_adbExecutable}: {exception.Message}", startTime, DateTime.Now);
        }
    }

    private static List<ConfigEntry> ReadConfigs(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<List<ConfigEntry>>(File.ReadAllText(path)) ?? new List<ConfigEntry>()
            : new List<ConfigEntry>();

    /// <summary>A config of the data file: its name and tests.</summary>
    private sealed record ConfigEntry(string Name, List<TestEntry> Tests);

    /// <summary>A test of the data file: its name, what it checks, the tier it counts towards, its adb arguments.</summary>
    private sealed record TestEntry(string Name, string Description, string Tier, string Adb);
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Play.Games.OmahaInteg;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// Asks an Omaha update server (protocol 3.1, JSON) whether a newer version of the app is offered.
/// The server's URL is given by the caller's configuration.
/// </summary>
public class OmahaUpdateChecker
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>Omaha JSON answers may start with this line, to keep them from being run as script.</summary>
    private const string SafeJsonPrefix = ")]}'";

    private readonly HttpClient _httpClient;
    private readonly Uri _updateUrl;
    private readonly string _appId;

    public OmahaUpdateChecker(HttpClient httpClient, Uri updateUrl, string appId)
    {
        _httpClient = httpClient;
        _updateUrl = updateUrl;
        _appId = appId;
    }

    /// <summary>
    /// Runs one update check for the installed <paramref name="currentVersion"/> on the channel
    /// named by <paramref name="ap"/>: a CheckingForUpdate frame, then the completed result.
    /// Network and server failures end in an Error frame; cancellation is thrown.
    /// </summary>
    public async IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(
        string currentVersion,
        string ap,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        yield return new OmahaUpdateState { UpdateStatus = OmahaUpdateStatus.CheckingForUpdate };

        OmahaUpdateState result;
        try
        {
            using var content = new StringContent(BuildRequest(_appId, currentVersion, ap), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(_updateUrl, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            result = response.IsSuccessStatusCode
                ? ParseUpdateCheckResponse(body, _appId)
                : Failed(OmahaExitCodes.ServerResponseError, (int)response.StatusCode, $"HTTP {(int)response.StatusCode}");
        }
        catch (HttpRequestException e)
        {
            _log.Warn($"Omaha update check failed: {e.Message}");
            result = Failed(OmahaExitCodes.NetworkError, e.HResult, e.Message);
        }

        yield return result;
    }

    /// <summary>The body of an update check request for one app.</summary>
    internal static string BuildRequest(string appId, string currentVersion, string ap)
    {
        var request = new JObject
        {
            ["request"] = new JObject
            {
                ["protocol"] = "3.1",
                ["ismachine"] = 0,
                ["os"] = new JObject
                {
                    ["platform"] = "win",
                    ["version"] = Environment.OSVersion.Version.ToString(),
                    ["arch"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                },
                ["app"] = new JArray
                {
                    new JObject
                    {
                        ["appid"] = appId,
                        ["version"] = currentVersion,
                        ["ap"] = ap,
                        ["updatecheck"] = new JObject(),
                    },
                },
            },
        };
        return request.ToString(Formatting.None);
    }

    /// <summary>
    /// Reads the server's answer for <paramref name="appId"/>: update check status "ok" offers the
    /// manifest's version, "noupdate" offers none, and anything else (or an unreadable answer) is
    /// an error.
    /// </summary>
    internal static OmahaUpdateState ParseUpdateCheckResponse(string body, string appId)
    {
        JObject root;
        try
        {
            var json = body.TrimStart();
            if (json.StartsWith(SafeJsonPrefix, StringComparison.Ordinal))
                json = json.Substring(SafeJsonPrefix.Length);
            root = JObject.Parse(json);
        }
        catch (JsonException e)
        {
            return Failed(OmahaExitCodes.ServerResponseError, 0, $"Unreadable update response: {e.Message}");
        }

        var app = (root["response"]?["app"] as JArray)?
            .OfType<JObject>()
            .FirstOrDefault(a => string.Equals((string?)a["appid"], appId, StringComparison.OrdinalIgnoreCase));
        if (app == null)
            return Failed(OmahaExitCodes.ServerResponseError, 0, "The update response names no such app.");

        var appStatus = (string?)app["status"] ?? "ok";
        if (appStatus != "ok")
            return Failed(OmahaExitCodes.ServerResponseError, 0, appStatus);

        var updateCheck = app["updatecheck"] as JObject;
        var status = (string?)updateCheck?["status"];
        switch (status)
        {
            case "noupdate":
                return Completed(OmahaUpdateStatus.StatusNoUpdate, null);
            case "ok":
                var version = (string?)updateCheck!["manifest"]?["version"] ?? (string?)updateCheck["nextversion"];
                return string.IsNullOrEmpty(version)
                    ? Failed(OmahaExitCodes.ServerResponseError, 0, "The offered update has no version.")
                    : Completed(OmahaUpdateStatus.UpdateAvailable, version);
            default:
                return Failed(OmahaExitCodes.ServerResponseError, 0, status ?? "The update response has no update check.");
        }
    }

    private static OmahaUpdateState Completed(OmahaUpdateStatus status, string? version) => new()
    {
        UpdateStatus = status,
        CommandStatus = OmahaAppCommandStatus.Completed,
        AvailableVersion = version,
        RelevantExitCode = OmahaExitCodes.Success,
    };

    private static OmahaUpdateState Failed(int exitCode, int errorCode, string message) => new()
    {
        UpdateStatus = OmahaUpdateStatus.Error,
        CommandStatus = OmahaAppCommandStatus.Completed,
        OmahaErrorCode = errorCode,
        CompletionMessage = message,
        RelevantExitCode = exitCode,
    };
}

using System.Collections.Generic;
using System.Threading;
using Google.Play.Games.OmahaInteg;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// An Omaha command decided on but not yet run: an update check, or an update to a version.
/// </summary>
public sealed class OmahaCommandIntent
{
    private readonly string? _version;
    private readonly InstallVariant _variant;

    private OmahaCommandIntent(string? version, InstallVariant variant)
    {
        _version = version;
        _variant = variant;
    }

    /// <summary>An update check for the installed <paramref name="variant"/>.</summary>
    public static OmahaCommandIntent ForCheck(InstallVariant variant) => new(null, variant);

    /// <summary>An update of <paramref name="variant"/> to <paramref name="version"/>.</summary>
    public static OmahaCommandIntent ForUpdate(string version, InstallVariant variant) => new(version, variant);

    /// <summary>Runs the command on <paramref name="service"/> and streams its progress frames.</summary>
    public IAsyncEnumerable<OmahaUpdateState> Start(IOmahaUpdateService service, CancellationToken cancellationToken) =>
        _version == null
            ? service.CheckForUpdateAsync(_variant, cancellationToken)
            : service.UpdateAsync(_version, _variant, cancellationToken);
}

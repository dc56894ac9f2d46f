namespace Google.Play.Games.ReleaseInfo;

/// <summary>
/// Works out the update channel of an installation from its updater app id and cohort.
/// </summary>
public static class OmahaChannelConverter
{
    /// <summary>
    /// Without an app id the program was not installed through the updater: a developer build
    /// (<see cref="OmahaChannel.Dev"/>) or <see cref="OmahaChannel.Unknown"/>. With one, an empty
    /// cohort is the production channel, and any other cohort names its channel, matched without
    /// regard to case, '-', '_' or spaces ("internal-daily" is <see cref="OmahaChannel.InternalDaily"/>);
    /// a cohort that names no channel is <see cref="OmahaChannel.Unknown"/>.
    /// </summary>
    public static OmahaChannel ComputeOmahaChannel(string appId, string cohort, bool isDev)
    {
        if (string.IsNullOrEmpty(appId))
        {
            return isDev ? OmahaChannel.Dev : OmahaChannel.Unknown;
        }

        string name = new string(cohort.Where(c => c != '-' && c != '_' && !char.IsWhiteSpace(c)).ToArray());
        if (name.Length == 0)
        {
            return OmahaChannel.ProductionFang;
        }

        // Numbers are not channel names, though Enum.TryParse would accept them.
        if (!char.IsDigit(name[0]) &&
            Enum.TryParse(name, ignoreCase: true, out OmahaChannel channel) &&
            Enum.IsDefined(channel) && channel != OmahaChannel.Dev)
        {
            return channel;
        }

        return OmahaChannel.Unknown;
    }
}

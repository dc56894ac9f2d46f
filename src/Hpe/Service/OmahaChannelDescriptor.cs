/*
 * Builds a version label by appending the description mapped to an Omaha channel, or an
 * "Unsupported" marker when the channel has no entry.
 */
using System.Collections.Generic;
using Google.Play.Games.ReleaseInfo;

namespace Google.Hpe.Service;

public class OmahaChannelDescriptor
{
    private readonly IReadOnlyDictionary<OmahaChannel, string> _channelDescriptions;
    private const string UnknownVersion = "Unsupported";

    public OmahaChannelDescriptor(IReadOnlyDictionary<OmahaChannel, string> channelDescriptions)
    {
        _channelDescriptions = channelDescriptions;
    }

    public string GetVersionLabelForDialog(string version, OmahaChannel omahaChannel)
    {
        var label = version;
        // Given version "1.2": description "Beta" gives "1.2 (Beta)", an empty or null description
        // leaves "1.2", and an absent channel gives "1.2 (Unsupported)".
        if (_channelDescriptions.TryGetValue(omahaChannel, out var channelDescription))
        {
            if (!string.IsNullOrEmpty(channelDescription))
            {
                label += $" ({channelDescription})";
            }
        }
        else
        {
            label += $" ({UnknownVersion})";
        }

        return label;
    }
}

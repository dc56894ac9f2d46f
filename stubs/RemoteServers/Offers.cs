// Part of the remote servers' stand-in (see Program.cs): the games, notifications and account details it offers,
// read from Data/servers.json.
using System.Text.Json;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;

namespace Google.Hpe.Stubs.RemoteServers;

/// <summary>What the data file offers; "{http}" in it stands for the stand-in's own HTTP address.</summary>
public sealed class Offers
{
    public sealed record Game(DynastyGame DynastyGame, GameMetadata Metadata, string? WpkFile, string? Referrer);

    private readonly string _folder;

    private Offers(string folder, string httpBaseUrl, JsonElement root)
    {
        _folder = folder;
        HttpBaseUrl = httpBaseUrl;
        DefaultAccountEmail = root.GetProperty("defaultAccountEmail").GetString()!;
        AvatarImageUrl = root.GetProperty("avatarImageUrl").GetString()!;
        NaviIceConfig = root.GetProperty("naviIceConfig").GetString()!;
        Games = root.GetProperty("games").EnumerateArray().Select(game => new Game(
            Parse<DynastyGame>(game.GetProperty("dynastyGame")),
            Parse<GameMetadata>(game.GetProperty("metadata")),
            game.TryGetProperty("wpkFile", out var wpk) ? wpk.GetString() : null,
            game.TryGetProperty("referrer", out var referrer) ? referrer.GetString() : null)).ToList();
        Notifications = root.GetProperty("notifications").EnumerateArray().Select(Parse<Notification>).ToList();
    }

    /// <summary>The stand-in's own HTTP address.</summary>
    public string HttpBaseUrl { get; }

    /// <summary>The account signed in when the authorization request names none (no login_hint).</summary>
    public string DefaultAccountEmail { get; }

    public string AvatarImageUrl { get; }

    public string NaviIceConfig { get; }

    public IReadOnlyList<Game> Games { get; }

    public IReadOnlyList<Notification> Notifications { get; }

    public static Offers Load(string path, string httpBaseUrl) =>
        new(Path.GetDirectoryName(path)!, httpBaseUrl, JsonDocument.Parse(System.IO.File.ReadAllText(path).Replace("{http}", httpBaseUrl)).RootElement);

    public Game? FindGame(string packageName) => Games.FirstOrDefault(g => g.DynastyGame.PackageName == packageName);

    /// <summary>A file of the data folder that the stand-in serves (WPK packages, images); null if there is none.</summary>
    public string? File(string name)
    {
        var path = Path.Combine(_folder, Path.GetFileName(name));
        return name != "servers.json" && System.IO.File.Exists(path) ? path : null;
    }

    private static T Parse<T>(JsonElement element) where T : IMessage<T>, new() =>
        JsonParser.Default.Parse<T>(element.GetRawText());
}

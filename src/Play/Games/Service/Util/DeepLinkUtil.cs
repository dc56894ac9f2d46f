using System.Web;

namespace Google.Play.Games.Service.Util;

/// <summary>
/// Reads the program's deep links, such as
/// <c>googleplaygames://deeplink/details?id=com.example.game&amp;referrer=...</c>.
/// </summary>
public static class DeepLinkUtil
{
    /// <summary>The scheme of the program's deep links.</summary>
    public const string Scheme = "googleplaygames";

    private const string PackageNameParameter = "id";
    private const string ReferrerParameter = "referrer";
    private const string DocumentReferrerParameter = "document_referrer";
    private const string SourcePathParameter = "source_path";
    private const string InstallParameter = "install";
    private const string HypervisorContinuationParameter = "hypervisor_continuation";

    /// <summary>
    /// Parses a deep link; null when the text is not an absolute URL of the deep-link scheme.
    /// Query parameters that are absent read as empty strings (false for the flags).
    /// </summary>
    public static DeepLink? ParseDeepLinkFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        return new DeepLink(
            url,
            uri.Host + uri.AbsolutePath,
            query[PackageNameParameter] ?? "",
            query[ReferrerParameter] ?? "",
            query[DocumentReferrerParameter] ?? "",
            query[SourcePathParameter] ?? "",
            IsSet(query[InstallParameter]),
            IsSet(query[HypervisorContinuationParameter]));
    }

    private static bool IsSet(string? value) =>
        value != null && (value.Length == 0 || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The parts of a parsed deep link.
    /// </summary>
    /// <param name="Url">The link as given.</param>
    /// <param name="Path">Host and path, for example "deeplink/details".</param>
    /// <param name="PackageName">The "id" parameter.</param>
    /// <param name="Referrer">The "referrer" parameter.</param>
    /// <param name="DocumentReferrer">The "document_referrer" parameter.</param>
    /// <param name="SourcePath">The "source_path" parameter.</param>
    /// <param name="InstallationIntentContained">Whether the link asks to install the game ("install").</param>
    /// <param name="ForHypervisorContinuation">Whether the link continues a flow across a hypervisor configuration restart ("hypervisor_continuation").</param>
    public sealed record DeepLink(
        string Url,
        string Path,
        string PackageName,
        string Referrer,
        string DocumentReferrer,
        string SourcePath,
        bool InstallationIntentContained,
        bool ForHypervisorContinuation);
}

using System.IO;
using System.Text;

namespace Google.Play.Games.ShellUtils;

/// <summary>
/// A path (or link target) in one canonical spelling, so that two spellings of the same file give
/// the same text: the characters are in Unicode composed form (NFC), and a fully qualified file
/// system path is resolved (<c>.</c> and <c>..</c> segments, repeated or mixed separators). Other
/// text, such as a URL target or a relative path, keeps its form apart from the Unicode step. A
/// string converts to it and back; null stays null.
/// </summary>
public readonly struct NormalizedPath
{
    private NormalizedPath(string? value)
    {
        Value = value;
    }

    /// <summary>The normalized text, or null.</summary>
    public string? Value { get; }

    public static implicit operator NormalizedPath(string? path) => new(Normalize(path));

    public static implicit operator string?(NormalizedPath path) => path.Value;

    public override string ToString() => Value ?? "";

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        string composed = path.Normalize(NormalizationForm.FormC);
        return Path.IsPathFullyQualified(composed) ? Path.GetFullPath(composed) : composed;
    }
}

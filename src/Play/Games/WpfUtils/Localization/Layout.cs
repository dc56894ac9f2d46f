using System.Globalization;

namespace Google.Play.Games.WpfUtils.Localization;

/// <summary>
/// The layout resource table of the WPF utilities; its lookups use <see cref="Culture"/>.
/// </summary>
public static class Layout
{
    /// <summary>The culture of the table's lookups; null means the thread's UI culture.</summary>
    public static CultureInfo? Culture { get; set; }
}

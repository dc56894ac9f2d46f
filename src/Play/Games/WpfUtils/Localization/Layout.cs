using System.Globalization;
using System.Windows;

namespace Google.Play.Games.WpfUtils.Localization;

/// <summary>
/// The layout resource table of the WPF utilities; its lookups use <see cref="Culture"/>.
/// </summary>
public static class Layout
{
    /// <summary>The culture of the table's lookups; null means the thread's UI culture.</summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// The flow direction of windows in <see cref="Culture"/>: right to left for the languages written that way.
    /// </summary>
    public static FlowDirection GetFlowDirection() =>
        (Culture ?? CultureInfo.CurrentUICulture).TextInfo.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
}

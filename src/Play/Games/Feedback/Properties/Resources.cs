using System.Globalization;

namespace Google.Play.Games.Feedback.Properties;

/// <summary>
/// The resource table of the feedback library; its lookups use <see cref="Culture"/>.
/// </summary>
public static class Resources
{
    /// <summary>The culture of the table's lookups; null means the thread's UI culture.</summary>
    public static CultureInfo? Culture { get; set; }
}

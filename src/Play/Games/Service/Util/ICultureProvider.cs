namespace Google.Play.Games.Service.Util;

/// <summary>
/// The language and region the program's UI uses.
/// </summary>
public interface ICultureProvider
{
    /// <summary>The two-letter ISO language code, for example "en".</summary>
    string GetLanguage();

    /// <summary>The two-letter ISO region code, for example "US".</summary>
    string GetRegion();
}

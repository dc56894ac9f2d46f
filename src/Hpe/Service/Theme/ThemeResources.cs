/*
 * Manages the theme dictionaries merged into the WPF application's resources. The constructor adds
 * an unthemed base dictionary. The first ChangeTheme call from Unspecified repoints that base to
 * the themed variant. Each later call first removes the old theme's dictionary. Every call with
 * differing themes appends the dictionary for the new theme.
 */
using System;
using System.Windows;
using Google.Hpe.Service.Theme.API;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Theme
{
    public class ThemeResources : IThemeResources
    {
        private const string ThemeUriPrefix = "pack://application:,,,/WpfUtils;component/Views/";

        /// <summary>
        /// Only one of these two base dictionaries is merged at a time, because the first theme
        /// change rewrites the existing entry's Source.
        /// </summary>
        internal static readonly Uri ResourcesUri = new Uri($"{ThemeUriPrefix}Resources.xaml", UriKind.Absolute);
        internal static readonly Uri ThemedResourcesUri = new Uri($"{ThemeUriPrefix}ThemedResources.xaml", UriKind.Absolute);

        internal static readonly Uri DarkThemeUri = new Uri($"{ThemeUriPrefix}Theme/Dark.xaml", UriKind.Absolute);
        internal static readonly Uri HighContrastThemeUri = new Uri($"{ThemeUriPrefix}Theme/HighContrast.xaml", UriKind.Absolute);

        private readonly Application _application;

        public ThemeResources(Application application)
        {
            _application = Require.NotNull(application);
            _application.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ResourcesUri });
        }

        public void ChangeTheme(SystemTheme oldTheme, SystemTheme newTheme)
        {
            // This early return means that re-committing the same theme adds no duplicate
            // dictionary.
            if (oldTheme == newTheme)
            {
                return;
            }

            if (oldTheme == SystemTheme.Unspecified)
            {
                // Changing Source reloads the entry in place and keeps its position. If no entry
                // matches, the loop swaps nothing, but the theme dictionary is still added.
                foreach (ResourceDictionary resourceDictionary in _application.Resources.MergedDictionaries)
                {
                    if (resourceDictionary.Source == ResourcesUri)
                    {
                        resourceDictionary.Source = ThemedResourcesUri;
                        break;
                    }
                }
            }
            else
            {
                var themeUriToRemove = GetThemeUri(oldTheme);
                // The loop runs backward so that RemoveAt never shifts an index it has yet to
                // visit, and it removes every matching copy.
                for (var i = _application.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
                {
                    if (_application.Resources.MergedDictionaries[i].Source == themeUriToRemove)
                    {
                        _application.Resources.MergedDictionaries.RemoveAt(i);
                    }
                }
            }

            // The dictionary is appended last because WPF searches merged dictionaries from the
            // end, so its keys override the base dictionary's keys.
            _application.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = GetThemeUri(newTheme) });
        }

        public bool IsHighContrastEnabled()
        {
            return SystemParameters.HighContrast;
        }

        /// <summary>
        /// Every theme other than HighContrast resolves to the Dark dictionary.
        /// </summary>
        private static Uri GetThemeUri(SystemTheme theme) =>
            theme switch
            {
                SystemTheme.HighContrast => HighContrastThemeUri,
                _ => DarkThemeUri
            };
    }
}

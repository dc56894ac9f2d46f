using System;
using Google.Hpe.Service.AppShortcuts.Strategies;
using Google.Hpe.Shared.V1;
using Google.Play.Games.ShellUtils;
using ShortcutType = Google.Hpe.Service.V1.CreateShortcutsRequest.Types.ShortcutType;

namespace Google.Hpe.Service.AppShortcuts
{
    /// <summary>
    /// Conversions of the shortcut kinds and results into the types of requests and metrics.
    /// </summary>
    public static class ProtoExtensions
    {
        /// <summary>
        /// The shortcut type a client names in a <see cref="Google.Hpe.Service.V1.CreateShortcutsRequest"/>.
        /// </summary>
        public static ShortcutType ToShortcutType(this AppShortcutType appShortcutType) => appShortcutType switch
        {
            AppShortcutType.Desktop => ShortcutType.Desktop,
            AppShortcutType.StartMenu => ShortcutType.StartMenu,
            _ => throw new ArgumentOutOfRangeException(nameof(appShortcutType), appShortcutType, null),
        };

        /// <summary>
        /// The location metrics give a shortcut of this type.
        /// </summary>
        public static ShortcutLocation ToMetricsType(this AppShortcutType appShortcutType) => appShortcutType switch
        {
            AppShortcutType.Desktop => ShortcutLocation.Desktop,
            AppShortcutType.StartMenu => ShortcutLocation.StartMenu,
            _ => ShortcutLocation.Unspecified,
        };

        /// <summary>
        /// The event result metrics give a failure to write a shortcut.
        /// </summary>
        internal static ShortcutEventResult ToMetricsType(this ShortcutResult shortcutResult) => shortcutResult switch
        {
            ShortcutResult.AccessDenied => ShortcutEventResult.AccessDenied,
            ShortcutResult.PathNotFound => ShortcutEventResult.PathNotFound,
            ShortcutResult.PathTooLong => ShortcutEventResult.PathTooLong,
            ShortcutResult.DiskFull => ShortcutEventResult.DiskFull,
            _ => ShortcutEventResult.GenericError,
        };
    }
}

using System.Collections.Generic;
using Google.Play.Games.ShellUtils;
using ShortcutField = Google.Hpe.Shared.V1.ShortcutLifecycleDetails.Types.ShortcutField;

namespace Google.Hpe.Service.AppShortcuts.Strategies
{
    /// <summary>
    /// One stored shortcut of a game, which takes over what a newly computed shell shortcut holds.
    /// </summary>
    public sealed partial class AppShortcutDetails
    {
        /// <summary>
        /// Takes the path of <paramref name="shortcutDetails"/>, compared in its normalized string
        /// form, and returns the fields that changed.
        /// </summary>
        public List<ShortcutField> MergeFrom(ShortcutDetails shortcutDetails)
        {
            var changedFields = new List<ShortcutField>();
            string pathName = shortcutDetails.PathName.ToString();
            if (PathName != pathName)
            {
                PathName = pathName;
                changedFields.Add(ShortcutField.PathName);
            }

            return changedFields;
        }
    }
}

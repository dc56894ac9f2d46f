/*
 * Carries the language, region and numeric keyboard layout id of a system settings change. All
 * three are set once by the constructor and cannot be changed afterwards.
 */
using System;

namespace Google.Hpe.Service.SystemSettings
{
    public sealed class SystemSettingsChangedEventArgs : EventArgs
    {
        public SystemSettingsChangedEventArgs(string language, string region, int keyboardLayout)
        {
            Language = language;
            Region = region;
            KeyboardLayoutId = keyboardLayout;
        }

        public string Language { get; private set; }
        public string Region { get; private set; }
        public int KeyboardLayoutId { get; private set; }
    }
}

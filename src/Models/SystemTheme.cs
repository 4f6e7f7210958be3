using Microsoft.Win32;

namespace Ra3.IxtaTo.Client.Models
{
    public static class SystemTheme
    {
        /// <summary>
        /// Opened once at type initialization and kept open. If the key is absent, both getters
        /// return false.
        /// </summary>
        private static readonly RegistryKey? _personalizeKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");

        /// <summary>
        /// Get whether the system use light theme for apps.
        /// </summary>
        public static bool GetAppsUseLightTheme()
        {
            // A missing value or one that is not a DWORD reads as false.
            if (_personalizeKey == null) return false;
            else return (_personalizeKey.GetValue("AppsUseLightTheme") as int?) == 1;
        }

        /// <summary>
        /// Get whether the system use light theme.
        /// </summary>
        public static bool GetSystemUsesLightTheme()
        {
            if (_personalizeKey == null) return false;
            else return (_personalizeKey.GetValue("SystemUsesLightTheme") as int?) == 1;
        }
    }
}

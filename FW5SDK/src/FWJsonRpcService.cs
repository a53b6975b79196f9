using System.IO;
using Microsoft.Win32;

namespace FW5SDK
{
    public static class FWJsonRpcService
    {
        /// <summary>
        /// The name of the current Windows theme file, from the user's theme settings; empty where
        /// there is none.
        /// </summary>
        public static string getUIThemeName()
        {
            using (RegistryKey l_key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes"))
            {
                string l_theme = l_key == null ? null : l_key.GetValue("CurrentTheme") as string;
                return string.IsNullOrEmpty(l_theme) ? "" : Path.GetFileNameWithoutExtension(l_theme);
            }
        }
    }
}

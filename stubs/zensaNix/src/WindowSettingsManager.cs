// Stand-in for the zensaNix toolkit's WindowSettingsManager (the maker's library, in no part): only the members the files call.
using System.Globalization;
using System.Windows;
using Microsoft.Win32;

namespace zensaNix
{
    /// <summary>
    /// Keeps a window's place and size between runs, in the current user's registry.
    /// </summary>
    public static class WindowSettingsManager
    {
        const string KeyName = @"Software\zensaNix\WindowSettings";

        /// <summary>
        /// Puts the window where it was when the window stored under name last closed, and stores
        /// it when this one closes.
        /// </summary>
        public static void Attach(Window window, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyName))
            {
                var stored = key?.GetValue(name) as string;
                if (stored != null)
                {
                    var parts = stored.Split(';');
                    var bounds = Rect.Parse(parts[0]);
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.Left = bounds.Left;
                    window.Top = bounds.Top;
                    window.Width = bounds.Width;
                    window.Height = bounds.Height;
                    if (parts[1] == WindowState.Maximized.ToString())
                        window.WindowState = WindowState.Maximized;
                }
            }

            window.Closing += (sender, e) =>
            {
                using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
                    key.SetValue(name, window.RestoreBounds.ToString(CultureInfo.InvariantCulture) + ";" + window.WindowState);
            };
        }
    }
}

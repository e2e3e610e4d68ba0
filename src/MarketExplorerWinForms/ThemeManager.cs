/*
 * Stores the dark-theme flag in saved application settings; SetTheme returns early when the value
 * is unchanged, otherwise it saves the new value and then raises ThemeChanged with a null sender.
 */
using System;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public static class ThemeManager
    {
        public static bool IsDark => Properties.Settings.Default.DarkTheme;

        public static event EventHandler ThemeChanged;

        public static void SetTheme(bool dark)
        {
            if (IsDark == dark) return;

            Properties.Settings.Default.DarkTheme = dark;
            Properties.Settings.Default.Save();

            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}

/*
 * Entry point that applies the WinForms defaults and stores the executable's own icon for forms to
 * use. It shows the login dialog, and only after an OK result checks for an update and runs the
 * market watch form.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MarketExplorerWinForms;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Set application icon for the entire application
        try
        {
            // Any failure to extract the icon is swallowed, so startup continues without a custom
            // icon.
            var exePath = Application.ExecutablePath;
            if (System.IO.File.Exists(exePath))
            {
                System.Drawing.Icon? icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (icon != null)
                {
                    MarketExplorerWinForms.AppForm_Settings.ApplicationIcon = icon;
                }
            }
        }
        catch { }
        
        using var login = new LoginForm();
        if (login.ShowDialog() == DialogResult.OK)
        {
            if (UpdateManager.IsUpdateAvailable(out string latestVersion)) UpdateManager.ShowUpdatePrompt(latestVersion);
            Application.Run(new MarketWatchForm());
        }
    }
}

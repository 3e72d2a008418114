/*
 * Installs ZenmeMex for the current user. Main takes the install folder from its first argument,
 * else %LocalAppData%\Programs\ZenmeMex, runs Install and reports the result in a message box.
 * Install copies ZenmeMex.exe and uninstall.exe from the installer's own folder, creates the
 * desktop and Start Menu shortcuts to ZenmeMex.exe and registers the uninstall entry. It touches
 * no WPF type, so it also runs where WPF does not.
 */
using System;
using System.IO;
using System.Windows;

namespace ZenmeMex.Installer
{
    public static class InstallerApp
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string sourceDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string installDir = args.Length >= 1 ? args[0].Trim('"')
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZenmeMex");
            try
            {
                Install(sourceDir, installDir);
                MessageBox.Show($"ZenmeMex a été installé dans {installDir}.",
                    "Installation terminée", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"L'installation de ZenmeMex a échoué : {ex.Message}",
                    "Installation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A missing ZenmeMex.exe or uninstall.exe in sourceDir throws before anything is
        /// registered. Files already in installDir are overwritten.
        /// </summary>
        public static void Install(string sourceDir, string installDir)
        {
            Directory.CreateDirectory(installDir);
            string exePath = Path.Combine(installDir, "ZenmeMex.exe");
            string uninstallPath = Path.Combine(installDir, "uninstall.exe");
            File.Copy(Path.Combine(sourceDir, "ZenmeMex.exe"), exePath, true);
            File.Copy(Path.Combine(sourceDir, "uninstall.exe"), uninstallPath, true);

            ShortcutHelper.CreateShortcut(exePath, ShortcutHelper.GetDesktopShortcutPath());
            ShortcutHelper.CreateShortcut(exePath, ShortcutHelper.GetStartMenuShortcutPath());
            RegistryHelper.RegisterApp(installDir, exePath, uninstallPath, null);
        }
    }
}

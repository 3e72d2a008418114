/*
 * Writes and removes the per-user uninstall entry that the Windows installed-programs list reads,
 * under HKEY_CURRENT_USER. Registration fills in the display fields and an estimated size.
 * Unregistration deletes the whole key. Both methods swallow all exceptions.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ZenmeMex.Installer
{
    public static class RegistryHelper
    {
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenmeMex";

        public static void RegisterApp(string installDir, string exePath, string uninstallPath, string iconPath, string version = "1.0.0")
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so registering again overwrites
                // the previous values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", "ZenmeMex");
                        key.SetValue("DisplayVersion", version);
                        key.SetValue("Publisher", "Raldevan");
                        key.SetValue("InstallLocation", installDir);
                        // The path is wrapped in quotes so that a path containing spaces is read
                        // as one command.
                        key.SetValue("UninstallString", $"\"{uninstallPath}\"");
                        key.SetValue("DisplayIcon", !string.IsNullOrEmpty(iconPath) && File.Exists(iconPath) ? iconPath : exePath);
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                        // Estimate Size
                        long totalSize = 0;
                        try
                        {
                            DirectoryInfo di = new DirectoryInfo(installDir);
                            // Adds up the sizes of all files under the folder. If listing fails
                            // partway, the partial total is still written.
                            foreach (FileInfo fi in di.GetFiles("*", SearchOption.AllDirectories))
                            {
                                totalSize += fi.Length;
                            }
                        }
                        catch { }
                        // The value is stored in kilobytes. For example, a total of 5,242,880
                        // bytes gives 5,120.
                        key.SetValue("EstimatedSize", (int)(totalSize / 1024), RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void UnregisterApp()
        {
            try
            {
                // Passing false means a missing key throws no exception, so removing an entry that
                // was never registered is harmless.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
            }
            catch (Exception)
            {
            }
        }
    }
}

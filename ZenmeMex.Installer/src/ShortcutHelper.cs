/*
 * Builds the fixed shortcut paths: a desktop link, and a link inside an app folder under the
 * user's Start Menu Programs. It creates shortcuts through the Windows Script Host COM object and
 * deletes them or the whole Start Menu folder. Every operation swallows its own exceptions, so
 * callers never see a failure.
 */
using System;
using System.IO;

namespace ZenmeMex.Installer
{
    public static class ShortcutHelper
    {
        // Returns path to Desktop shortcut
        public static string GetDesktopShortcutPath()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(desktop, "ZenmeMex.lnk");
        }

        // Returns path to Start Menu shortcut
        public static string GetStartMenuShortcutPath()
        {
            // Resolves to the same folder that GetStartMenuFolderPath returns, with the link file
            // inside it.
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string folder = Path.Combine(programs, "ZenmeMex");
            return Path.Combine(folder, "ZenmeMex.lnk");
        }

        public static string GetStartMenuFolderPath()
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            return Path.Combine(programs, "ZenmeMex");
        }

        // Create shortcut using COM Shell
        public static void CreateShortcut(string targetExePath, string shortcutPath, string description = null, string iconPath = null)
        {
            // The shortcut's parent folder is created first when it is missing. The WScript.Shell
            // object is then bound late through dynamic. If that ProgID is not registered, the
            // method returns without creating anything.
            try
            {
                string dir = Path.GetDirectoryName(shortcutPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;

                dynamic shell = Activator.CreateInstance(t);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);

                shortcut.TargetPath = targetExePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetExePath);
                shortcut.Description = description ?? "ZenmeMex - Gestionnaire de sauvegardes Windows";
                
                if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                {
                    // The ",0" suffix selects the first icon in the file. Without a usable icon
                    // file, the target executable's own first icon is used instead.
                    shortcut.IconLocation = iconPath + ",0";
                }
                else
                {
                    shortcut.IconLocation = targetExePath + ",0";
                }
                
                shortcut.Save();
            }
            catch (Exception)
            {
            }
        }

        // Delete shortcut file
        public static void DeleteShortcut(string shortcutPath)
        {
            // A missing file is simply skipped; the existence check avoids work when there is
            // nothing to delete.
            try
            {
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }
            }
            catch (Exception)
            {
            }
        }

        // Delete Start Menu folder
        public static void DeleteStartMenuFolder()
        {
            // Deletes recursively, so anything left in the folder is removed along with the
            // shortcut.
            try
            {
                string folder = GetStartMenuFolderPath();
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

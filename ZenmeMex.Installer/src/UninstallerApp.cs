/*
 * Runs in two passes. On a normal launch it copies its own executable into a new, uniquely named
 * temp folder. It starts that copy with "/temp" and the original folder, then exits at once. The
 * copy reads the folder back from its arguments and opens the uninstall window on it. The install
 * folder's executable is therefore not the running one and can be deleted with the rest.
 */
using System;
using System.Windows;

namespace ZenmeMex.Installer
{
    public class UninstallerApp : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string currentPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string currentDir = System.IO.Path.GetDirectoryName(currentPath);

            // Auto-copy to temp to allow deleting self
            if (args.Length == 0 || args[0] != "/temp")
            {
                try
                {
                    string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ZenmeMex_Uninst_" + Guid.NewGuid().ToString("N"));
                    System.IO.Directory.CreateDirectory(tempDir);
                    string tempPath = System.IO.Path.Combine(tempDir, "uninstall.exe");
                    System.IO.File.Copy(currentPath, tempPath, true);
                    
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = tempPath,
                        Arguments = $"/temp \"{currentDir}\"",
                        UseShellExecute = true
                    });
                    return;
                }
                catch { }
            }

            // With "/temp" but no folder argument, or when the copy step threw, the current
            // executable's own folder is used; quotes around the passed path are trimmed.
            string installDir = args.Length >= 2 ? args[1].Trim('"') : currentDir;

            var app = new UninstallerApp();
            app.Run(new UninstallerWindow(installDir));
        }
    }
}

/*
 * Tests of DiskService's drive resolution through the kernel32 stand-in, which gives "/" a serial
 * on Linux, of the destination root built from a drive letter, and of the installer's steps with
 * the uninstall entry that RegistryHelper writes and removes.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZenmeMex.Installer;
using ZenmeMex.Models;
using ZenmeMex.Services;

namespace ZenmeMex.Tests
{
    public class DiskServiceTests
    {
        /// <summary>
        /// The root of the drive holding the test assembly: "/" on Linux, a letter root such as
        /// "C:\" on Windows.
        /// </summary>
        private static readonly string RootPath = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// The selected serial and letter match the task's single authorized drive entry; the other
        /// drive fields are left empty or zero.
        /// </summary>
        private static BackupTask TaskOn(string serial, string letter)
        {
            var task = new BackupTask { SelectedDriveSerial = serial, SelectedDriveLetter = letter };
            task.AuthorizedDrives.Add(new TargetDriveInfo(serial, "", letter, "", "", 0, 0));
            return task;
        }

        [Fact]
        public void ResolveDriveFindsTheDriveByItsSerial()
        {
            var root = DiskService.GetDriveDetails(RootPath);
            Assert.NotNull(root);
            // A serial other than "0000-0000" shows a real serial was read, so the lookups by
            // serial below mean something.
            Assert.NotEqual("0000-0000", root.VolumeSerialNumber);

            var same = DiskService.ResolveDrive(TaskOn(root.VolumeSerialNumber, root.LastKnownDriveLetter));
            Assert.Equal(DriveResolutionStatus.ReadySameLetter, same.Status);
            Assert.Equal(root.LastKnownDriveLetter, same.CurrentLetter);

            // The serial is found but the stored letter "Q:" differs. `ExpectedLetter` reports the
            // stored letter and `DetectedDrive` reports the drive actually found.
            var moved = DiskService.ResolveDrive(TaskOn(root.VolumeSerialNumber, "Q:"));
            Assert.Equal(DriveResolutionStatus.LetterChanged, moved.Status);
            Assert.Equal("Q:", moved.ExpectedLetter);
            Assert.Equal(root.VolumeSerialNumber, moved.DetectedDrive.VolumeSerialNumber);

            var absent = DiskService.ResolveDrive(TaskOn("DEAD-BEEF", "Q:"));
            Assert.Equal(DriveResolutionStatus.NotFound, absent.Status);
            Assert.Contains("DEAD-BEEF", absent.Message);

            // A selected serial with neither an authorized drive entry nor a letter counts as no
            // drive configured.
            Assert.Equal(DriveResolutionStatus.NoDriveConfigured, DiskService.ResolveDrive(new BackupTask { SelectedDriveSerial = root.VolumeSerialNumber }).Status);
        }

        [Fact]
        public void ConnectedAuthorizedDrivesAcceptTheSelectedSerialAlone()
        {
            var root = DiskService.GetDriveDetails(RootPath);
            // Lower-casing the serial and listing no authorized drives shows that the selected
            // serial alone is enough, matched without regard to case.
            var task = new BackupTask { SelectedDriveSerial = root.VolumeSerialNumber.ToLowerInvariant() };

            Assert.Contains(DiskService.GetConnectedAuthorizedDrives(task), d => d.VolumeSerialNumber == root.VolumeSerialNumber);
            Assert.Empty(DiskService.GetConnectedAuthorizedDrives(TaskOn("DEAD-BEEF", "Q:")));
        }

        [Fact]
        public void DestinationRootJoinsTheLetterAndTheSubfolder()
        {
            // The root's trailing backslash and the subfolder's leading one merge into one
            // separator; a bare "E:" gets the separator added.
            Assert.Equal(@"E:\Sauvegardes\MesDonnees", DiskService.BuildDestinationRoot(@"E:\", @"\Sauvegardes\MesDonnees"));
            Assert.Equal(@"E:\Sauvegardes", DiskService.BuildDestinationRoot("E:", @"\Sauvegardes"));
        }
    }

    /// <summary>
    /// The test writes a real uninstall key under HKEY_CURRENT_USER and removes it again in
    /// `finally`.
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void InstallCopiesBothProgramsAndRegistersTheUninstallEntry()
        {
            string installDir = Path.Combine(Path.GetTempPath(), "zenmemex_install_" + Guid.NewGuid().ToString("N"));
            try
            {
                // Installs from the test output folder into a unique temporary folder.
                InstallerApp.Install(AppDomain.CurrentDomain.BaseDirectory, installDir);

                string exePath = Path.Combine(installDir, "ZenmeMex.exe");
                string uninstallPath = Path.Combine(installDir, "uninstall.exe");
                Assert.True(File.Exists(exePath));
                Assert.True(File.Exists(uninstallPath));
                // EstimatedSize is expected in KB, by integer division of the two files' sizes;
                // for example 150,000 bytes gives 146.
                long size = new FileInfo(exePath).Length + new FileInfo(uninstallPath).Length;
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenmeMex"))
                {
                    Assert.NotNull(key);
                    Assert.Equal("ZenmeMex", key.GetValue("DisplayName"));
                    Assert.Equal(installDir, key.GetValue("InstallLocation"));
                    // The uninstall command is the quoted path, so an install folder with spaces
                    // still works.
                    Assert.Equal("\"" + uninstallPath + "\"", key.GetValue("UninstallString"));
                    Assert.Equal((int)(size / 1024), key.GetValue("EstimatedSize"));
                }

                RegistryHelper.UnregisterApp();
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenmeMex"));
            }
            finally
            {
                // Called again so that a failed assertion leaves no key behind. On the passing
                // path the key is already gone, so this call must tolerate an absent key.
                RegistryHelper.UnregisterApp();
                try { Directory.Delete(installDir, true); } catch { }
            }
        }
    }
}

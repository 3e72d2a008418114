/*
 * Identifies drives by their volume serial, which is read through the Win32 GetVolumeInformation
 * call, and decides whether a task's backup target is connected. GetDriveDetails builds one
 * TargetDriveInfo for a root path, and GetAllConnectedDrives calls it for every ready drive. The
 * serial lookups and the drive resolution then compare serials against that list. Both
 * ResolveDrive overloads feed the same resolution logic, which returns a status, the matched
 * drive, the expected and current letters and a French message. The drives are enumerated again on
 * every call, and nothing is cached.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using ZenmeMex.Models;

namespace ZenmeMex.Services
{
    /// <summary>
    /// Représente le résultat de la résolution d'un lecteur.
    /// </summary>
    public class DriveResolutionResult
    {
        /// <summary>
        /// Status decides which other fields are filled. DetectedDrive and CurrentLetter are set
        /// only for ReadySameLetter and LetterChanged. NotFound sets ExpectedLetter and Message,
        /// and NoDriveConfigured sets only Message.
        /// </summary>
        public DriveResolutionStatus Status { get; set; }
        public TargetDriveInfo DetectedDrive { get; set; }
        public string ExpectedLetter { get; set; }
        public string CurrentLetter { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Service permettant d'interagir avec l'API système Windows pour inspecter les supports amovibles.
    /// </summary>
    public static class DiskService
    {
        /// <summary>
        /// The caller throws away the maximum component length and the file system flags. Only the
        /// label, the serial and the file system name are used.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName,
            StringBuilder lpVolumeNameBuffer,
            int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// Convertit un numéro de série de disque en chaîne hexadécimale conviviale (ex: 82C0-FF14).
        /// </summary>
        public static string FormatSerial(uint serialNumber)
        {
            // Splits the 32-bit serial into its high and low 16 bits and pads each to four hex
            // digits. For example, 0x00A1003B gives "00A1-003B".
            return string.Format("{0:X4}-{1:X4}", (serialNumber >> 16) & 0xFFFF, serialNumber & 0xFFFF);
        }

        /// <summary>
        /// Retrieves serial and metadata info for a specific drive letter.
        /// </summary>
        public static TargetDriveInfo GetDriveDetails(string rootPath)
        {
            try
            {
                if (string.IsNullOrEmpty(rootPath)) return null;
                // Adds a trailing backslash so that "E:" becomes "E:\", the root form that both
                // DriveInfo and GetVolumeInformation are given here.
                if (!rootPath.EndsWith("\\")) rootPath += "\\";

                DriveInfo driveInfo = new DriveInfo(rootPath);
                // A drive that is not ready, such as a card reader with no card, returns null
                // before any API call is made.
                if (!driveInfo.IsReady) return null;

                StringBuilder volumeName = new StringBuilder(261);
                StringBuilder fileSystemName = new StringBuilder(261);

                // If the call fails, the drive is still returned, but with serial 0, which formats
                // as 0000-0000.
                if (!GetVolumeInformation(rootPath, volumeName, volumeName.Capacity, out uint serialNumber, out _, out _, fileSystemName, fileSystemName.Capacity))
                {
                    serialNumber = 0;
                }

                string serialFormat = FormatSerial(serialNumber);
                string label = volumeName.ToString();
                // When the API gives an empty label, the label that DriveInfo reports is used
                // instead.
                if (string.IsNullOrEmpty(label))
                {
                    label = driveInfo.VolumeLabel;
                }

                // Sizes are in GiB, rounded to one decimal. For example, 500107862016 bytes /
                // 1073741824 = 465.76, which becomes 465.8. AvailableFreeSpace is the space open
                // to the current user.
                double totalSizeGB = Math.Round(driveInfo.TotalSize / (1024.0 * 1024.0 * 1024.0), 1);
                double freeSpaceGB = Math.Round(driveInfo.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 1);

                return new TargetDriveInfo(
                    serialFormat,
                    label,
                    driveInfo.Name,
                    driveInfo.DriveType.ToString(),
                    fileSystemName.ToString(),
                    totalSizeGB,
                    freeSpaceGB
                );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a list of all currently connected data drives (Removable, Fixed, USB).
        /// </summary>
        public static List<TargetDriveInfo> GetAllConnectedDrives()
        {
            List<TargetDriveInfo> connectedDrives = new List<TargetDriveInfo>();
            // If enumeration throws partway, the drives already added are still returned.
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo d in allDrives)
                {
                    if (d.IsReady)
                    {
                        TargetDriveInfo info = GetDriveDetails(d.Name);
                        if (info != null)
                        {
                            // No drive type is filtered out here: fixed, removable, network and
                            // optical drives are all kept if ready and readable.
                            connectedDrives.Add(info);
                        }
                    }
                }
            }
            catch { }
            return connectedDrives;
        }

        /// <summary>
        /// Searches for an authorized drive by its volume serial number regardless of its letter.
        /// </summary>
        public static TargetDriveInfo FindConnectedDriveBySerial(string serial)
        {
            if (string.IsNullOrEmpty(serial)) return null;
            // This is the only comparison that trims spaces; the other matches compare
            // case-insensitively without trimming. The first drive in enumeration order that
            // matches is returned.
            string cleanSerial = serial.Trim().ToUpperInvariant();
            var drives = GetAllConnectedDrives();
            foreach (var d in drives)
            {
                if (d.VolumeSerialNumber != null && 
                    d.VolumeSerialNumber.Trim().ToUpperInvariant() == cleanSerial)
                {
                    return d;
                }
            }
            return null;
        }

        /// <summary>
        /// Retourne la liste des disques actuellement connectés qui sont autorisés pour la sauvegarde de la tâche.
        /// </summary>
        public static List<TargetDriveInfo> GetConnectedAuthorizedDrives(BackupTask task)
        {
            List<TargetDriveInfo> connectedAuthorized = new List<TargetDriveInfo>();
            // A null task gives an empty list rather than null.
            if (task == null) return connectedAuthorized;

            var allDrives = GetAllConnectedDrives();
            foreach (var d in allDrives)
            {
                bool isAuthorized = false;
                if (task.AuthorizedDrives != null)
                {
                    foreach (var authorized in task.AuthorizedDrives)
                    {
                        // Drives are matched by serial only; the letter stored for an authorized
                        // drive plays no part.
                        if (d.VolumeSerialNumber.Equals(authorized.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase))
                        {
                            isAuthorized = true;
                            break;
                        }
                    }
                }
                
                // The selected serial counts as authorized even when it is absent from
                // AuthorizedDrives.
                if (!isAuthorized && !string.IsNullOrEmpty(task.SelectedDriveSerial) &&
                    d.VolumeSerialNumber.Equals(task.SelectedDriveSerial, StringComparison.OrdinalIgnoreCase))
                {
                    isAuthorized = true;
                }

                if (isAuthorized)
                {
                    connectedAuthorized.Add(d);
                }
            }
            return connectedAuthorized;
        }

        /// <summary>
        /// Joins a drive letter and a task's subfolder, which starts with a backslash: "E:\" and
        /// "\Sauvegardes\MesDonnees" give "E:\Sauvegardes\MesDonnees". Path.Combine would keep
        /// only the subfolder, since it reads a leading backslash as a rooted path.
        /// </summary>
        public static string BuildDestinationRoot(string driveLetter, string targetSubFolder)
        {
            return (driveLetter ?? string.Empty).TrimEnd('\\') + "\\" + (targetSubFolder ?? string.Empty).TrimStart('\\');
        }

        /// <summary>
        /// Version surchargée de ResolveDrive prenant en paramètre une tâche complète.
        /// </summary>
        public static DriveResolutionResult ResolveDrive(BackupTask task)
        {
            // The task must not be null, since its fields are read directly.
            return ResolveDriveInternal(task.SelectedDriveLetter, 
                                        task.SelectedDriveSerial, 
                                        task.AuthorizedDrives);
        }

        /// <summary>
        /// Version surchargée de ResolveDrive prenant en paramètre l'ancienne configuration globale (compatibilité).
        /// </summary>
        public static DriveResolutionResult ResolveDrive(BackupConfig config)
        {
            return ResolveDriveInternal(config.SelectedDriveLetter, 
                                        config.SelectedDriveSerial, 
                                        config.AuthorizedDrives);
        }

        /// <summary>
        /// The checks run in a fixed order: the stored letter first, then a search through the
        /// connected drives, then NotFound.
        /// </summary>
        private static DriveResolutionResult ResolveDriveInternal(string selectedDriveLetter, string selectedDriveSerial, List<TargetDriveInfo> authorizedDrives)
        {
            DriveResolutionResult result = new DriveResolutionResult();

            // An authorized list is required here even if a selected serial is set. This differs
            // from GetConnectedAuthorizedDrives, which accepts the selected serial alone.
            if (authorizedDrives == null || authorizedDrives.Count == 0)
            {
                result.Status = DriveResolutionStatus.NoDriveConfigured;
                result.Message = "Aucun support de sauvegarde (clé USB / disque externe) n'a été configuré.";
                return result;
            }

            // 1. Vérifier si le disque configuré sur la lettre connue est toujours présent
            var connectedDrives = GetAllConnectedDrives();

            if (!string.IsNullOrEmpty(selectedDriveLetter))
            {
                string path = selectedDriveLetter;
                if (!path.EndsWith("\\")) path += "\\";

                // Reads the drive at the stored letter directly, so a different, unauthorized
                // volume that now sits on that letter falls through to the search below.
                TargetDriveInfo onSameLetter = GetDriveDetails(path);
                if (onSameLetter != null)
                {
                    bool isMatchingSerial = !string.IsNullOrEmpty(selectedDriveSerial) && 
                                            onSameLetter.VolumeSerialNumber.Equals(selectedDriveSerial, StringComparison.OrdinalIgnoreCase);
                    
                    bool isAuthorizedOnLetter = false;
                    foreach (var authorized in authorizedDrives)
                    {
                        if (onSameLetter.VolumeSerialNumber.Equals(authorized.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase))
                        {
                            isAuthorizedOnLetter = true;
                            break;
                        }
                    }

                    // Either the selected serial or any authorized serial on the stored letter
                    // gives ReadySameLetter.
                    if (isMatchingSerial || isAuthorizedOnLetter)
                    {
                        result.Status = DriveResolutionStatus.ReadySameLetter;
                        result.DetectedDrive = onSameLetter;
                        result.ExpectedLetter = selectedDriveLetter;
                        result.CurrentLetter = onSameLetter.LastKnownDriveLetter;
                        result.Message = $"Support détecté sur {onSameLetter.LastKnownDriveLetter} ({onSameLetter.VolumeLabel}).";
                        return result;
                    }
                }
            }

            // 2. Si lettre différente, chercher par N° de série unique
            foreach (var currentDrive in connectedDrives)
            {
                // Every connected drive is tested against the selected serial before any is tested
                // against the authorized list, so the selected drive on a later letter wins over
                // an authorized drive that comes earlier in the enumeration.
                if (!string.IsNullOrEmpty(selectedDriveSerial) && 
                    currentDrive.VolumeSerialNumber.Equals(selectedDriveSerial, StringComparison.OrdinalIgnoreCase))
                {
                    result.Status = DriveResolutionStatus.LetterChanged;
                    result.DetectedDrive = currentDrive;
                    result.ExpectedLetter = selectedDriveLetter;
                    result.CurrentLetter = currentDrive.LastKnownDriveLetter;
                    result.Message = $"Le support « {currentDrive.VolumeLabel} » a changé de lettre : configuré sur {selectedDriveLetter}, actuellement sur {currentDrive.LastKnownDriveLetter}.";
                    return result;
                }
            }

            foreach (var currentDrive in connectedDrives)
            {
                // 3. Si serial différent mais correspond à un autre disque autorisé
                foreach (var authorized in authorizedDrives)
                {
                    // A matching alternative drive is also reported as LetterChanged, with a
                    // different message.
                    if (currentDrive.VolumeSerialNumber.Equals(authorized.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Status = DriveResolutionStatus.LetterChanged;
                        result.DetectedDrive = currentDrive;
                        result.ExpectedLetter = selectedDriveLetter;
                        result.CurrentLetter = currentDrive.LastKnownDriveLetter;
                        result.Message = $"Le support alternatif « {currentDrive.VolumeLabel} » a été détecté sur {currentDrive.LastKnownDriveLetter}.";
                        return result;
                    }
                }
            }

            // 4. Sinon, afficher Non détecté
            result.Status = DriveResolutionStatus.NotFound;
            // No drive was detected, so only the expected letter is filled in.
            result.ExpectedLetter = selectedDriveLetter;
            
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Aucun support de sauvegarde autorisé n'est actuellement connecté.");
            sb.AppendLine("Supports autorisés recherchés :");
            foreach (var d in authorizedDrives)
            {
                // An authorized drive with no label is listed under the generic word "Support".
                sb.AppendLine($"  - {(string.IsNullOrEmpty(d.VolumeLabel) ? "Support" : d.VolumeLabel)} (N° de série : {d.VolumeSerialNumber})");
            }
            result.Message = sb.ToString();

            return result;
        }
    }
}

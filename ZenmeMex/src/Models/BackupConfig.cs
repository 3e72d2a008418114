/*
 * Holds the data types of a backup: the settings of one task, the record of one failed file, and
 * the counters of a run with their report formatting. BackupConfig's constructor gives each new
 * task an incremental, sequential setup with empty lists and a default subfolder. BackupErrorItem
 * turns null inputs into text at construction. BackupStats derives its duration and size texts
 * from the raw counters and timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenmeMex.Models
{
    [Serializable]
    public class BackupConfig
    {
        public BackupMode Mode { get; set; }
        public List<string> SourcePaths { get; set; }
        public string TargetSubFolder { get; set; }
        
        // Multi-clés USB / Disques autorisés
        public List<TargetDriveInfo> AuthorizedDrives { get; set; }
        
        // Rétrocompatibilité pour le support matériel sélectionné primaire
        public string SelectedDriveSerial { get; set; }
        public string SelectedDriveLetter { get; set; }
        
        public List<string> ExcludedFolders { get; set; }
        public List<string> ExcludedExtensions { get; set; }
        
        public bool EnableParallelCopy { get; set; }

        /// <summary>
        /// Every list starts empty and not null, so code reading a fresh config can iterate without
        /// null checks.
        /// </summary>
        public BackupConfig()
        {
            Mode = BackupMode.Incremental;
            SourcePaths = new List<string>();
            // The default subfolder begins with a backslash.
            TargetSubFolder = "\\Sauvegardes\\ZenmeMex";
            AuthorizedDrives = new List<TargetDriveInfo>();
            SelectedDriveSerial = string.Empty;
            SelectedDriveLetter = string.Empty;
            ExcludedFolders = new List<string>();
            ExcludedExtensions = new List<string>();
            EnableParallelCopy = false;
        }
    }

    public class BackupErrorItem
    {
        public DateTime Timestamp { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string ErrorReason { get; set; }
        public string TechnicalDetails { get; set; }

        /// <summary>
        /// Null arguments become empty text, except a null reason, which becomes the fixed French
        /// "Erreur inconnue" whatever the interface language. Timestamp is local time at
        /// construction.
        /// </summary>
        public BackupErrorItem(string sourcePath, string destinationPath, string reason, string technical)
        {
            Timestamp = DateTime.Now;
            SourcePath = sourcePath ?? string.Empty;
            DestinationPath = destinationPath ?? string.Empty;
            ErrorReason = reason ?? "Erreur inconnue";
            TechnicalDetails = technical ?? string.Empty;
        }

        public string FileName
        {
            get
            {
                // In .NET Framework 4.5, GetFileName throws on illegal path characters; the full
                // stored path is then shown instead.
                try { return Path.GetFileName(SourcePath); }
                catch { return SourcePath; }
            }
        }

        public string DisplayDetails
        {
            get
            {
                // Example: source "C:\Docs\a.txt" with reason "denied" gives "a.txt - denied
                // (C:\Docs\a.txt)".
                return string.Format("{0} - {1} ({2})", FileName, ErrorReason, SourcePath);
            }
        }
    }

    public class BackupStats
    {
        /// <summary>
        /// Plain public counters with no validation, filled in by whoever runs the backup.
        /// </summary>
        public int TotalScannedFiles;
        public int FilesCopied;
        public int FilesSkippedUnchanged;
        public int FilesExcluded;
        public int ErrorsCount;
        public long TotalBytesCopied;
        public long TotalBytesToCopy;
        public int FilesToCopyCount;

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        
        public TimeSpan Duration
        {
            get
            {
                // While EndTime still holds its default DateTime.MinValue, which is earlier than
                // StartTime, the duration is measured live against the current time.
                if (EndTime >= StartTime) return EndTime - StartTime;
                return DateTime.Now - StartTime;
            }
        }

        public string FormattedDuration
        {
            get
            {
                TimeSpan ts = Duration;
                // Examples: 3725 s gives "1h 02m 05s", 125 s gives "2 min 05 s", and 12.34 s gives
                // "12.3 secondes"; the decimal separator follows the current culture.
                if (ts.TotalHours >= 1)
                    return string.Format("{0:0}h {1:00}m {2:00}s", Math.Floor(ts.TotalHours), ts.Minutes, ts.Seconds);
                if (ts.TotalMinutes >= 1)
                    return string.Format("{0:0} min {1:00} s", Math.Floor(ts.TotalMinutes), ts.Seconds);
                return string.Format("{0:0.0} secondes", ts.TotalSeconds);
            }
        }

        public string FormattedBytes
        {
            get
            {
                double bytes = TotalBytesCopied;
                // Binary steps of 1024 with French unit names: 1572864 bytes gives "1.5 Mo" (or
                // "1,5 Mo" under a French culture), and 512 gives "512 octets".
                if (bytes >= 1073741824) return string.Format("{0:0.00} Go", bytes / 1073741824.0);
                if (bytes >= 1048576) return string.Format("{0:0.0} Mo", bytes / 1048576.0);
                if (bytes >= 1024) return string.Format("{0:0.0} Ko", bytes / 1024.0);
                return string.Format("{0} octets", bytes);
            }
        }

        public string FormattedBytesToCopy
        {
            get
            {
                // Same scale and units as FormattedBytes, applied to the planned total.
                double bytes = TotalBytesToCopy;
                if (bytes >= 1073741824) return string.Format("{0:0.00} Go", bytes / 1073741824.0);
                if (bytes >= 1048576) return string.Format("{0:0.0} Mo", bytes / 1048576.0);
                if (bytes >= 1024) return string.Format("{0:0.0} Ko", bytes / 1024.0);
                return string.Format("{0} octets", bytes);
            }
        }
    }
}

/*
 * Holds one backup job's settings and last-run result, with defaults set by the constructor, two
 * copying helpers and read-only French display strings. Clone copies every property including Id,
 * so the copy stands for the same job. Duplicate builds on Clone to make a separate new job with a
 * fresh Id and no run history. DisplayMode and LastRunDisplay derive their labels from Mode and
 * LastRunDate.
 */
using System;
using System.Collections.Generic;

namespace ZenmeMex.Models
{
    [Serializable]
    public class BackupTask
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public BackupMode Mode { get; set; }
        public List<string> SourcePaths { get; set; }
        public string TargetSubFolder { get; set; }
        public List<TargetDriveInfo> AuthorizedDrives { get; set; }
        public string SelectedDriveSerial { get; set; }
        public string SelectedDriveLetter { get; set; }
        public List<string> ExcludedFolders { get; set; }
        public List<string> ExcludedExtensions { get; set; }
        public bool EnableParallelCopy { get; set; }
        public DateTime? LastRunDate { get; set; }
        public string LastRunStatus { get; set; }

        public BackupTask()
        {
            // Format "N" gives 32 hex digits without hyphens, so every new task starts with its
            // own compact Id.
            Id = Guid.NewGuid().ToString("N");
            Name = "Nouvelle sauvegarde";
            IsEnabled = true;
            Mode = BackupMode.Incremental;
            SourcePaths = new List<string>();
            TargetSubFolder = @"\Sauvegardes\MesDonnees";
            AuthorizedDrives = new List<TargetDriveInfo>();
            SelectedDriveSerial = string.Empty;
            SelectedDriveLetter = string.Empty;
            ExcludedFolders = new List<string>();
            ExcludedExtensions = new List<string>();
            EnableParallelCopy = false;
            LastRunDate = null;
            LastRunStatus = "Jamais exécutée";
        }

        public BackupTask Clone(string newName = null)
        {
            // The lists are new instances, so adding or removing entries on the copy leaves the
            // original's lists untouched. The TargetDriveInfo items in AuthorizedDrives are the
            // same objects in both. A null list property makes the List constructor throw.
            return new BackupTask
            {
                Id = this.Id,
                Name = newName ?? this.Name,
                IsEnabled = this.IsEnabled,
                Mode = this.Mode,
                SourcePaths = new List<string>(this.SourcePaths),
                TargetSubFolder = this.TargetSubFolder,
                AuthorizedDrives = new List<TargetDriveInfo>(this.AuthorizedDrives),
                SelectedDriveSerial = this.SelectedDriveSerial,
                SelectedDriveLetter = this.SelectedDriveLetter,
                ExcludedFolders = new List<string>(this.ExcludedFolders),
                ExcludedExtensions = new List<string>(this.ExcludedExtensions),
                EnableParallelCopy = this.EnableParallelCopy,
                LastRunDate = this.LastRunDate,
                LastRunStatus = this.LastRunStatus
            };
        }

        public BackupTask Duplicate()
        {
            // For a task named "Docs" the copy is named "Docs (Copie)". Its Id and run state are
            // then reset, so it counts as a job that has never run.
            var dup = Clone(this.Name + " (Copie)");
            dup.Id = Guid.NewGuid().ToString("N");
            dup.LastRunDate = null;
            dup.LastRunStatus = "Jamais exécutée";
            return dup;
        }

        public string DisplayMode
        {
            get
            {
                // Any Mode other than Incremental, including Full, shows "Totale".
                return Mode == BackupMode.Incremental ? "Incrémentielle" : "Totale";
            }
        }

        public string LastRunDisplay
        {
            get
            {
                // For example, 5 March at 14:07 shows "05/03/2025 14:07", using 24-hour time.
                if (LastRunDate.HasValue)
                    return LastRunDate.Value.ToString("dd/MM/yyyy HH:mm");
                return "Jamais exécutée";
            }
        }
    }
}

/*
 * Describes a drive allowed as a backup target, keyed by volume serial number, with the letter,
 * type, file system and sizes last seen. Both constructors leave every string property non-null.
 * ToString returns DisplayName, so any code that formats the object as text shows that label.
 */
using System;

namespace ZenmeMex.Models
{
    [Serializable]
    public class TargetDriveInfo
    {
        public string VolumeSerialNumber { get; set; }
        public string VolumeLabel { get; set; }
        public string LastKnownDriveLetter { get; set; }
        public string DriveType { get; set; }
        public string FileSystem { get; set; }
        public double TotalSizeGb { get; set; }
        public double FreeSpaceGb { get; set; }

        public TargetDriveInfo()
        {
            VolumeSerialNumber = string.Empty;
            VolumeLabel = string.Empty;
            LastKnownDriveLetter = string.Empty;
            DriveType = string.Empty;
            FileSystem = string.Empty;
        }

        public TargetDriveInfo(string serial, string label, string letter, string type, string fs, double totalGb, double freeGb)
        {
            VolumeSerialNumber = serial ?? string.Empty;
            VolumeLabel = label ?? string.Empty;
            LastKnownDriveLetter = letter ?? string.Empty;
            DriveType = type ?? string.Empty;
            FileSystem = fs ?? string.Empty;
            TotalSizeGb = totalGb;
            FreeSpaceGb = freeGb;
        }

        public string DisplayName
        {
            get
            {
                // An empty or null label shows as "Sans nom".
                string labelStr = string.IsNullOrEmpty(VolumeLabel) ? "Sans nom" : VolumeLabel;
                // For example, letter "E:", empty label, serial "1A2B", 12.34 free of 100 reads
                // "E: [Sans nom] - N° Série: 1A2B (12.3 Go libres / 100.0 Go)". Sizes are rounded
                // to one decimal place.
                return string.Format("{0} [{1}] - N° Série: {2} ({3:0.0} Go libres / {4:0.0} Go)", 
                    LastKnownDriveLetter, labelStr, VolumeSerialNumber, FreeSpaceGb, TotalSizeGb);
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}

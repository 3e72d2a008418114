/*
 * Backup job modes; Incremental is zero, the default for new tasks.
 */
namespace ZenmeMex.Models
{
    public enum BackupMode
    {
        Incremental = 0,
        Full = 1
    }
}

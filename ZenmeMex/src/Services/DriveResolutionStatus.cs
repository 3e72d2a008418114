/*
 * Outcomes of resolving a task's target drive, from ready to not configured.
 */
namespace ZenmeMex.Services
{
    public enum DriveResolutionStatus
    {
        ReadySameLetter,
        LetterChanged,
        NotFound,
        NoDriveConfigured
    }
}

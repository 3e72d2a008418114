/*
 * Stand-in for Windows' kernel32 GetVolumeInformation, which Linux lacks, so that DiskService
 * finds drives when the tests run under Mono. The test build compiles it to libkernel32.so beside
 * ZenmeMex.exe and maps kernel32.dll to it through ZenmeMex.exe.config. The serial is the
 * volume's device number (stat's st_dev); the label and file-system name stay empty.
 */
#include <string.h>
#include <sys/stat.h>

int GetVolumeInformation(const char *root, char *label, int labelSize, unsigned *serial,
                         unsigned *maxLen, unsigned *flags, char *fs, int fsSize)
{
    char path[4096];
    size_t length = strlen(root);
    struct stat info;

    if (length >= sizeof path) return 0;
    memcpy(path, root, length + 1);
    /* DiskService passes roots with a trailing backslash, such as "/\". */
    while (length > 1 && path[length - 1] == '\\') path[--length] = '\0';
    if (stat(path, &info) != 0) return 0;

    *serial = (unsigned)info.st_dev;
    *maxLen = 255;
    *flags = 0;
    if (labelSize > 0) label[0] = '\0';
    if (fsSize > 0) fs[0] = '\0';
    return 1;
}

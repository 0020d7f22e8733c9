/* Stand-in for kernel32.dll's GetShortPathName, which SetAppDirShortPath calls. It answers as
 * Windows does on a volume without 8.3 names: an existing path comes back unchanged and its
 * length is returned; a missing path returns 0 and leaves the buffer empty; a buffer too small
 * returns the size needed. Backslashes in the path are read as separators for the check.
 * SetAppDirShortPath.dll.config maps kernel32.dll to this library. */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

int GetShortPathName(const char *path, char *shortPath, int shortPathLength)
{
    size_t length = strlen(path);
    char *unixPath = strdup(path);
    struct stat info;
    int exists;

    for (char *c = unixPath; *c; c++)
        if (*c == '\\')
            *c = '/';
    exists = stat(unixPath, &info) == 0;
    free(unixPath);

    if (shortPathLength > 0)
        shortPath[0] = '\0';
    if (!exists)
        return 0;
    if ((int)length >= shortPathLength)
        return (int)length + 1;
    memcpy(shortPath, path, length + 1);
    return (int)length;
}

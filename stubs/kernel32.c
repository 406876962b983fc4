/* Stand-in for kernel32.dll's SetDllDirectory, for Linux, where the .NET runtime finds it as
 * libkernel32.dll.so. Not the Windows function: it loads every *.dll file of the folder at once,
 * and since each stand-in library carries its own file name as its soname, the runtime's later
 * loads of those bare names get these files. Later calls add their folder's libraries to what is
 * loaded; a library that is loaded already stays. */
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* The path comes as UTF-16 (CharSet.Unicode); returns non-zero on success, 0 with errno set. */
int SetDllDirectory(const uint16_t *path)
{
    char folder[PATH_MAX];
    size_t n = 0;
    for (; path && *path; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (path[1] - 0xDC00);
            path++;
        }
        if (n + 5 > sizeof folder) {
            errno = ENAMETOOLONG;
            return 0;
        }
        if (c < 0x80) {
            folder[n++] = (char)c;
        } else if (c < 0x800) {
            folder[n++] = (char)(0xC0 | c >> 6);
            folder[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            folder[n++] = (char)(0xE0 | c >> 12);
            folder[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            folder[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            folder[n++] = (char)(0xF0 | c >> 18);
            folder[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            folder[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            folder[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    folder[n] = '\0';

    DIR *dir = opendir(folder);
    if (!dir) return 0;
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL) {
        size_t length = strlen(entry->d_name);
        if (length <= 4 || strcmp(entry->d_name + length - 4, ".dll") != 0) continue;
        char file[PATH_MAX + 256];
        snprintf(file, sizeof file, "%s/%s", folder, entry->d_name);
        /* A file that is no library is left for the runtime's own load to report. */
        dlopen(file, RTLD_NOW | RTLD_LOCAL);
    }
    closedir(dir);
    return 1;
}

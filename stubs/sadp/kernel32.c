/* Stand-in for the two kernel32.dll functions HikSadpDiscovery imports before it loads the
 * SADP runtime (SetDefaultDllDirectories, AddDllDirectory). Built as kernel32.dll.so and placed
 * next to the worker's CaltaRio.dll, where .NET probes for DllImport("kernel32.dll") on Linux.
 * The runtime libraries are loaded by full path, so the directory only has to exist. */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

int SetDefaultDllDirectories(uint32_t flags) { return (flags & ~0x1E00u) == 0 && flags != 0; }

/* path is UTF-16 (CharSet.Unicode); returns a cookie, or NULL unless it names an existing absolute folder. */
void *AddDllDirectory(const uint16_t *path) {
    char name[4096];
    size_t n = 0;
    struct stat info;
    if (!path || path[0] != '/') return NULL;
    for (; *path && n < sizeof name - 4; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = (char)(0xC0 | c >> 6); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { name[n++] = (char)(0xE0 | c >> 12); name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else { name[n++] = (char)(0xF0 | c >> 18); name[n++] = (char)(0x80 | (c >> 12 & 0x3F)); name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    name[n] = 0;
    if (stat(name, &info) != 0 || !S_ISDIR(info.st_mode)) return NULL;
    return malloc(1);
}

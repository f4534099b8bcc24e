/* Stand-in for the kernel32 call the update code makes before it downloads (Mono on Linux has no
 * kernel32): GetDiskFreeSpaceExW, answered from statvfs. Kernel32.props builds it as libkernel32.so and maps
 * kernel32.dll to it in the program's .config. */
#include <stddef.h>
#include <stdint.h>
#include <sys/statvfs.h>

int GetDiskFreeSpaceExW(const uint16_t *path, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
    char name[4096];
    size_t n = 0;
    /* UTF-16 to UTF-8 (surrogate pairs are kept as two 3-byte sequences: enough for statvfs on
       the paths the update code passes, which are the install and cache folders). */
    for (; path && *path && n + 4 < sizeof name; path++) {
        uint16_t c = *path;
        if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = (char)(0xC0 | c >> 6); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else { name[n++] = (char)(0xE0 | c >> 12); name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    name[n] = 0;
    struct statvfs s;
    if (statvfs(name, &s) != 0) return 0;
    if (available) *available = (uint64_t)s.f_bavail * s.f_frsize;
    if (total) *total = (uint64_t)s.f_blocks * s.f_frsize;
    if (free_bytes) *free_bytes = (uint64_t)s.f_bfree * s.f_frsize;
    return 1;
}

/* Mono looks the name up as declared, without the W suffix Windows resolves. */
int GetDiskFreeSpaceEx(const uint16_t *path, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
    return GetDiskFreeSpaceExW(path, available, total, free_bytes);
}

/* Stand-in for the kernel32 calls the program makes (Mono on Linux has no kernel32): the update
 * code's GetDiskFreeSpaceExW, answered from statvfs, and the shop repository's
 * GetFileInformationByHandle, answered from fstat. Kernel32.props builds it as libkernel32.so and maps
 * kernel32.dll to it in the program's .config. */
#include <stddef.h>
#include <stdint.h>
#include <sys/statvfs.h>
#include <sys/stat.h>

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

/* BY_HANDLE_FILE_INFORMATION: 13 DWORDs, times as FILETIME (100 ns since 1601). */
typedef struct { uint32_t attributes, created_low, created_high, access_low, access_high, write_low, write_high,
                 volume, size_high, size_low, links, index_high, index_low; } file_information;

static void filetime(struct timespec t, uint32_t *low, uint32_t *high)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    *low = (uint32_t)v; *high = (uint32_t)(v >> 32);
}

/* Mono passes a FileStream's SafeFileHandle as its file descriptor. */
int GetFileInformationByHandle(intptr_t fd, file_information *info)
{
    struct stat s;
    if (!info || fstat((int)fd, &s) != 0) return 0;
    info->attributes = S_ISDIR(s.st_mode) ? 0x10 : 0x80;
    filetime(s.st_ctim, &info->created_low, &info->created_high);
    filetime(s.st_atim, &info->access_low, &info->access_high);
    filetime(s.st_mtim, &info->write_low, &info->write_high);
    info->volume = (uint32_t)s.st_dev;
    info->size_high = (uint32_t)((uint64_t)s.st_size >> 32); info->size_low = (uint32_t)s.st_size;
    info->links = (uint32_t)s.st_nlink;
    info->index_high = (uint32_t)((uint64_t)s.st_ino >> 32); info->index_low = (uint32_t)s.st_ino;
    return 1;
}

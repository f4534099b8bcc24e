/* Stand-in for the kernel32 calls the program makes (Mono on Linux has no kernel32), answered from
 * this machine's own figures: the update code's GetDiskFreeSpaceExW from statvfs; the shop
 * repository's GetFileInformationByHandle from fstat; the page lifetime's and video batch's
 * GlobalMemoryStatusEx and the browser pool's GetPhysicallyInstalledSystemMemory from sysinfo and
 * /proc/meminfo; the single-instance scan's OpenProcess, WaitForSingleObject, GetProcessTimes,
 * QueryFullProcessImageName and CloseHandle from /proc/<pid> (a process handle is its pid).
 * Kernel32.props builds it as libkernel32.so and maps kernel32.dll to it in the program's .config. */
#include <errno.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/statvfs.h>
#include <sys/stat.h>
#include <sys/sysinfo.h>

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

/* MEMORYSTATUSEX; the program reads the physical figures only, so the virtual ones stay 0. */
typedef struct { uint32_t length, load; uint64_t total, available, total_page, available_page,
                 total_virtual, available_virtual, extended; } memory_status;

int GlobalMemoryStatusEx(memory_status *status)
{
    struct sysinfo s;
    if (!status || status->length != sizeof *status || sysinfo(&s) != 0) return 0;
    uint64_t unit = s.mem_unit, available = (uint64_t)s.freeram * unit, kilobytes;
    char line[256];
    /* Windows counts the reclaimable cache as available, as MemAvailable does. */
    FILE *f = fopen("/proc/meminfo", "r");
    while (f && fgets(line, sizeof line, f))
        if (sscanf(line, "MemAvailable: %lu kB", &kilobytes) == 1) available = kilobytes * 1024;
    if (f) fclose(f);
    memset(&status->load, 0, sizeof *status - sizeof status->length);
    status->total = (uint64_t)s.totalram * unit;
    status->available = available;
    status->total_page = status->total + (uint64_t)s.totalswap * unit;
    status->available_page = available + (uint64_t)s.freeswap * unit;
    status->load = status->total ? (uint32_t)(100 - available * 100 / status->total) : 0;
    return 1;
}

int GetPhysicallyInstalledSystemMemory(uint64_t *kilobytes)
{
    struct sysinfo s;
    if (!kilobytes || sysinfo(&s) != 0) return 0;
    *kilobytes = (uint64_t)s.totalram * s.mem_unit / 1024;
    return 1;
}

/* The caller reads the Win32 error Mono saves from errno: 87 for a process that is not there,
   5 for one of another user. */
intptr_t OpenProcess(uint32_t access, int inherit, int pid)
{
    if (pid > 0 && kill(pid, 0) == 0) return pid;
    errno = pid > 0 && errno == EPERM ? 5 : 87;
    return 0;
}

int CloseHandle(intptr_t process) { return 1; }

/* /proc/<pid>/stat after the command name: state, utime, stime and starttime (in clock ticks). */
static int process_stat(intptr_t pid, char *state, uint64_t *user, uint64_t *kernel, uint64_t *start)
{
    char name[64], text[1024];
    snprintf(name, sizeof name, "/proc/%ld/stat", (long)pid);
    FILE *f = fopen(name, "r");
    size_t n = f ? fread(text, 1, sizeof text - 1, f) : 0;
    if (f) fclose(f);
    text[n] = 0;
    char *end = strrchr(text, ')');
    return end && sscanf(end + 2, "%c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %lu %lu %*d %*d %*d %*d %*d %*d %lu",
                         state, user, kernel, start) == 4;
}

uint32_t WaitForSingleObject(intptr_t process, uint32_t milliseconds)
{
    char state; uint64_t user, kernel, start;
    for (uint32_t waited = 0;; waited += 10) {
        if (!process_stat(process, &state, &user, &kernel, &start) || state == 'Z') return 0; /* WAIT_OBJECT_0 */
        if (waited >= milliseconds) return 0x102; /* WAIT_TIMEOUT */
        usleep(10000);
    }
}

/* Times as FILETIME: the start from the boot time in /proc/stat, so every call gives the same value. */
int GetProcessTimes(intptr_t process, uint64_t *created, uint64_t *exited, uint64_t *kernel_time, uint64_t *user_time)
{
    char state, line[256]; uint64_t user, kernel, start, boot = 0, tick = (uint64_t)sysconf(_SC_CLK_TCK);
    if (!process_stat(process, &state, &user, &kernel, &start)) { errno = 87; return 0; }
    FILE *f = fopen("/proc/stat", "r");
    while (f && fgets(line, sizeof line, f)) sscanf(line, "btime %lu", &boot);
    if (f) fclose(f);
    *created = (boot + 11644473600ULL) * 10000000ULL + start * 10000000ULL / tick;
    *exited = 0;
    *kernel_time = kernel * 10000000ULL / tick;
    *user_time = user * 10000000ULL / tick;
    return 1;
}

/* The executable's path from /proc/<pid>/exe (for a Mono program, the runtime's, as Mono names the
   process after it), UTF-8 to UTF-16 with 4-byte sequences as surrogate pairs. */
int QueryFullProcessImageName(intptr_t process, int flags, uint16_t *buffer, int *size)
{
    char name[64], path[4096];
    snprintf(name, sizeof name, "/proc/%ld/exe", (long)process);
    ssize_t length = readlink(name, path, sizeof path - 1);
    if (length < 0) { errno = 5; return 0; }
    int n = 0;
    for (ssize_t i = 0; i < length; n++) {
        uint32_t c = (unsigned char)path[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more > 0 && i < length; more--) c = c << 6 | ((unsigned char)path[i++] & 0x3F);
        if (n + (c >= 0x10000) + 1 >= *size) { errno = 122; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
        if (c >= 0x10000) { buffer[n++] = (uint16_t)(0xD800 | (c - 0x10000) >> 10); c = 0xDC00 | (c & 0x3FF); }
        buffer[n] = (uint16_t)c;
    }
    buffer[n] = 0;
    *size = n;
    return 1;
}

/* Stand-in for Windows' kernel32.dll: the standard-handle calls Program.Main makes to detach the
 * JSON-RPC pipe from the process's standard handles and close their originals. Handles are the process's own
 * file descriptors.
 * GetStdHandle tags its answer (fd + STD_TAG) so that stdin, descriptor 0, is never read as "no handle";
 * DuplicateHandle gives back a real, untagged descriptor that .NET's SafeFileHandle can own.
 * GetSystemPowerStatus (LocalWindowsHost.GetPowerInfo) answers from an optional `power ac=<0|1> battery=<0-100>`
 * line of $LINK_DEVICE_FILE; without one: on mains, no battery. */
#include "devicefile.h"
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#define STD_TAG 0x10000
#define STD_INPUT_HANDLE (-10)
#define STD_OUTPUT_HANDLE (-11)
#define STD_ERROR_HANDLE (-12)
#define GENERIC_WRITE 0x40000000u

static int std_fd(int which)
{
    switch (which) {
    case STD_INPUT_HANDLE: return 0;
    case STD_OUTPUT_HANDLE: return 1;
    case STD_ERROR_HANDLE: return 2;
    default: return -1;
    }
}

static int handle_fd(intptr_t h) { return h >= STD_TAG ? (int)(h - STD_TAG) : (int)h; }

intptr_t GetStdHandle(int which)
{
    int fd = std_fd(which);
    return fd < 0 ? -1 : (intptr_t)fd + STD_TAG;
}

/* Set once a slot's descriptor holds the file SetStdHandle put there: dup2 has then released the original. */
static int replaced[3];

int SetStdHandle(int which, intptr_t handle)
{
    int fd = std_fd(which);
    if (fd < 0) return 0;
    return (replaced[fd] = dup2(handle_fd(handle), fd) >= 0);
}

/* A tagged handle names a standard slot's original: already released once the slot was replaced. */
int CloseHandle(intptr_t h)
{
    int fd = handle_fd(h);
    if (h >= STD_TAG && fd < 3 && replaced[fd]) return 1;
    return close(fd) == 0;
}

intptr_t GetCurrentProcess(void) { return -1; }

int DuplicateHandle(intptr_t sourceProcess, intptr_t source, intptr_t targetProcess, intptr_t *target,
                    unsigned desiredAccess, int inherit, unsigned options)
{
    (void)sourceProcess; (void)targetProcess; (void)desiredAccess; (void)options;
    int fd = fcntl(handle_fd(source), inherit ? F_DUPFD : F_DUPFD_CLOEXEC, 3);
    if (fd < 0) return 0;
    *target = fd;
    return 1;
}

/* Only the device name "NUL" is opened here: it is /dev/null. */
intptr_t CreateFileW(const uint16_t *name, unsigned access, unsigned share, void *security,
                     unsigned disposition, unsigned flags, void *templ)
{
    (void)share; (void)security; (void)disposition; (void)flags; (void)templ;
    if (!(name[0] == 'N' && name[1] == 'U' && name[2] == 'L' && name[3] == 0)) return -1;
    int fd = open("/dev/null", (access & GENERIC_WRITE) ? O_WRONLY | O_CLOEXEC : O_RDONLY | O_CLOEXEC);
    return fd < 0 ? -1 : fd;
}

typedef struct { uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; uint32_t BatteryLifeTime, BatteryFullLifeTime; } SYSTEM_POWER_STATUS;

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    if (!s) return 0;
    memset(s, 0, sizeof *s);
    s->ACLineStatus = 1; s->BatteryFlag = 128; s->BatteryLifePercent = 255;   /* mains, no system battery */
    s->BatteryLifeTime = s->BatteryFullLifeTime = 0xFFFFFFFF;
    const char *path = getenv("LINK_DEVICE_FILE");
    FILE *fp = path ? fopen(path, "r") : NULL;
    char line[1024];
    while (fp && fgets(line, sizeof line, fp)) {
        if (strncmp(line, "power ", 6)) continue;
        s->ACLineStatus = (uint8_t)df_int(line, "ac", 10, 1);
        int b = df_int(line, "battery", 10, -1);
        if (b >= 0) { s->BatteryLifePercent = (uint8_t)b; s->BatteryFlag = b < 5 ? 4 : b < 33 ? 2 : 1; }
    }
    if (fp) fclose(fp);
    return 1;
}

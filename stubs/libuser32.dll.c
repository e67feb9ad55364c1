/* Stand-in for user32.dll, the calls the backend makes that a run here goes through:
 * EnumDisplayDevicesW / EnumDisplaySettingsW (LocalWindowsHost's displays, XrAdapter's adapters), answering from the
 * `display` and `gpu` lines of $LINK_DEVICE_FILE (see devicefile.h): adapter i = the i-th display line
 * (\\.\DISPLAY<i+1>, attached, the first one primary), then the gpu lines (not attached); its monitor 0 is the
 * display's name; its current mode is the line's width/height/hz.
 * GetLastInputInfo (AnalyticsService's idle time): the last input was env LINK_IDLE_SECONDS (default 0) ago.
 * Other user32 calls (ShutdownBlock, WindowGlass) stay absent; those callers cope. */
#include "devicefile.h"
#include <time.h>

typedef struct { uint32_t cb; uint16_t DeviceName[32]; uint16_t DeviceString[128]; uint32_t StateFlags; uint16_t DeviceID[128]; uint16_t DeviceKey[128]; } DISPLAY_DEVICEW;
typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

#define ATTACHED 0x1
#define PRIMARY 0x4
#define MONITOR_ACTIVE 0x1
#define MONITOR_ATTACHED 0x2

/* "\\.\DISPLAY<n>" → n (1-based), 0 when the name is something else. */
static int display_number(const uint16_t *device)
{
    char name[64];
    df_ascii(device, name, sizeof name);
    return !strncmp(name, "\\\\.\\DISPLAY", 11) && !strchr(name + 11, '\\') ? atoi(name + 11) : 0;
}

int EnumDisplayDevicesW(const uint16_t *device, uint32_t index, DISPLAY_DEVICEW *dd, uint32_t flags)
{
    (void)flags;
    if (!dd) return 0;
    df_file *f = malloc(sizeof *f);
    if (!f) return 0;
    df_read(f);
    int ok = 0;
    char buf[160];
    memset((char *)dd + 4, 0, sizeof *dd - 4);
    if (!device) {
        if ((int)index < f->ndisplay + f->ngpu) {
            snprintf(buf, sizeof buf, "\\\\.\\DISPLAY%u", index + 1);
            df_utf16(buf, dd->DeviceName, 32);
            int on = (int)index < f->ndisplay;
            df_utf16(on ? f->display[index].adapter : f->gpu[index - f->ndisplay].name, dd->DeviceString, 128);
            dd->StateFlags = on ? ATTACHED | (index == 0 ? PRIMARY : 0) : 0;
            ok = 1;
        }
    } else {
        int n = display_number(device);
        if (n >= 1 && n <= f->ndisplay && index == 0) {
            snprintf(buf, sizeof buf, "\\\\.\\DISPLAY%d\\Monitor0", n);
            df_utf16(buf, dd->DeviceName, 32);
            df_utf16(f->display[n - 1].name, dd->DeviceString, 128);
            dd->StateFlags = MONITOR_ACTIVE | MONITOR_ATTACHED;
            ok = 1;
        }
    }
    free(f);
    return ok;
}

/* DEVMODEW offsets: dmFields 72, dmBitsPerPel 168, dmPelsWidth 172, dmPelsHeight 176, dmDisplayFrequency 184. */
int EnumDisplaySettingsW(const uint16_t *device, int32_t mode, uint8_t *dm)
{
    if (!dm || (mode != -1 && mode != -2 && mode != 0)) return 0;   /* current, registry, or the one mode */
    df_file *f = malloc(sizeof *f);
    if (!f) return 0;
    df_read(f);
    int n = display_number(device), ok = 0;
    if (n >= 1 && n <= f->ndisplay) {
        df_display *d = &f->display[n - 1];
        uint32_t v[4] = { 32, (uint32_t)d->width, (uint32_t)d->height, (uint32_t)d->hz }, fields = 0x40000 | 0x80000 | 0x100000 | 0x400000;
        memcpy(dm + 72, &fields, 4);
        memcpy(dm + 168, &v[0], 4); memcpy(dm + 172, &v[1], 4); memcpy(dm + 176, &v[2], 4); memcpy(dm + 184, &v[3], 4);
        ok = 1;
    }
    free(f);
    return ok;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    if (!info) return 0;
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    const char *idle = getenv("LINK_IDLE_SECONDS");
    uint64_t now = (uint64_t)ts.tv_sec * 1000 + (uint64_t)ts.tv_nsec / 1000000;
    info->dwTime = (uint32_t)(now - (idle ? (uint64_t)(atof(idle) * 1000) : 0));
    return 1;
}

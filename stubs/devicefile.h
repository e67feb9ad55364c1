/* Shared by the device stand-ins (libsetupapi.dll.c, libcfgmgr32.dll.c, libuser32.dll.c): reads the plain
 * device description file named by env LINK_DEVICE_FILE, the stand-in for the PC's USB devices and displays.
 * One device per line, `#` starts a comment line, values with spaces in double quotes:
 *   usb vid=35CA pid=1101 name="DORVIVIA Pro" driver=WinUSB problem=0 present=1 instance=USB\VID_35CA&PID_1101\0001
 *   display name="DORVIVIA" width=3840 height=1200 hz=60 adapter="NVIDIA GeForce RTX 4070"
 *   gpu name="Intel(R) UHD Graphics"          (an adapter with no display on it)
 * Other keys (firmware=, dp=, boot=, held=) and other line kinds (head) are for the other stand-ins.
 * The file is read afresh on every call, so editing it plugs and unplugs devices at once. */
#ifndef DEVICEFILE_H
#define DEVICEFILE_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DF_MAX 64
typedef struct { int vid, pid, problem, present; char name[128], driver[64], instance[200]; } df_usb;
typedef struct { int width, height, hz; char name[128], adapter[128]; } df_display;
typedef struct { char name[128]; } df_gpu;
typedef struct { int nusb, ndisplay, ngpu; df_usb usb[DF_MAX]; df_display display[DF_MAX]; df_gpu gpu[DF_MAX]; } df_file;

/* Copies the value of key= from a line into out (quoted or up to the next blank); 0 when absent. */
static inline int df_value(const char *line, const char *key, char *out, size_t size)
{
    size_t klen = strlen(key);
    for (const char *p = line; (p = strstr(p, key)) != NULL; p++) {
        if ((p != line && p[-1] != ' ' && p[-1] != '\t') || p[klen] != '=') continue;
        const char *v = p + klen + 1, *end;
        if (*v == '"') { v++; end = strchr(v, '"'); if (!end) end = v + strlen(v); }
        else { end = v; while (*end && *end != ' ' && *end != '\t' && *end != '\r' && *end != '\n') end++; }
        size_t n = (size_t)(end - v) < size - 1 ? (size_t)(end - v) : size - 1;
        memcpy(out, v, n); out[n] = 0;
        return 1;
    }
    return 0;
}

static inline int df_int(const char *line, const char *key, int base, int fallback)
{
    char buf[32];
    return df_value(line, key, buf, sizeof buf) ? (int)strtol(buf, NULL, base) : fallback;
}

static inline void df_read(df_file *f)
{
    memset(f, 0, sizeof *f);
    const char *path = getenv("LINK_DEVICE_FILE");
    FILE *fp = path ? fopen(path, "r") : NULL;
    if (!fp) return;
    char line[1024];
    while (fgets(line, sizeof line, fp)) {
        char *s = line;
        while (*s == ' ' || *s == '\t') s++;
        if (!strncmp(s, "usb ", 4) && f->nusb < DF_MAX) {
            df_usb *u = &f->usb[f->nusb++];
            u->vid = df_int(s, "vid", 16, 0); u->pid = df_int(s, "pid", 16, 0);
            u->problem = df_int(s, "problem", 10, 0); u->present = df_int(s, "present", 10, 1);
            if (!df_value(s, "name", u->name, sizeof u->name)) u->name[0] = 0;
            if (!df_value(s, "driver", u->driver, sizeof u->driver)) u->driver[0] = 0;
            if (!df_value(s, "instance", u->instance, sizeof u->instance))
                snprintf(u->instance, sizeof u->instance, "USB\\VID_%04X&PID_%04X\\%04d", u->vid, u->pid, f->nusb);
        } else if (!strncmp(s, "display ", 8) && f->ndisplay < DF_MAX) {
            df_display *d = &f->display[f->ndisplay++];
            if (!df_value(s, "name", d->name, sizeof d->name)) strcpy(d->name, "Generic PnP Monitor");
            if (!df_value(s, "adapter", d->adapter, sizeof d->adapter)) d->adapter[0] = 0;
            d->width = df_int(s, "width", 10, 1920); d->height = df_int(s, "height", 10, 1080); d->hz = df_int(s, "hz", 10, 60);
        } else if (!strncmp(s, "gpu ", 4) && f->ngpu < DF_MAX) {
            df_value(s, "name", f->gpu[f->ngpu++].name, sizeof f->gpu[0].name);
        }
    }
    fclose(fp);
}

/* UTF-8 to NUL-terminated UTF-16 (the W functions' WCHAR) within max units; returns units written incl. NUL. */
static inline uint32_t df_utf16(const char *s, uint16_t *out, uint32_t max)
{
    uint32_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 2 < max) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (uint16_t)(0xD800 | (c >> 10)); out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF)); }
        else out[n++] = (uint16_t)c;
    }
    if (max) out[n++] = 0;
    return n;
}

/* UTF-16 (ASCII part) to char, for the device names callers pass in. */
static inline void df_ascii(const uint16_t *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i < size - 1; i++) out[i] = (char)(w[i] < 128 ? w[i] : '?');
    out[i] = 0;
}

/* The DevInst handle of an instance id: a hash, so CfgMgr32 finds the same line by re-reading the file. */
static inline uint32_t df_devinst(const char *instance)
{
    uint32_t h = 2166136261u;
    for (const unsigned char *p = (const unsigned char *)instance; *p; p++) h = (h ^ (*p >= 'a' && *p <= 'z' ? *p - 32 : *p)) * 16777619u;
    return h ? h : 1;
}
#endif

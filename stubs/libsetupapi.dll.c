/* Stand-in for setupapi.dll (Windows SetupAPI device enumeration), the calls LocalWindowsHost makes:
 * SetupDiGetClassDevsW / SetupDiEnumDeviceInfo / SetupDiGetDeviceInstanceIdW / SetupDiGetDeviceRegistryPropertyW /
 * SetupDiDestroyDeviceInfoList. The USB devices are the `usb` lines of $LINK_DEVICE_FILE (see devicefile.h). */
#include "devicefile.h"
#include <errno.h>
#include <strings.h>

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { int n; df_usb items[DF_MAX]; } devset;

#define DIGCF_PRESENT 0x2
#define SPDRP_DEVICEDESC 0x0
#define SPDRP_SERVICE 0x4
#define SPDRP_FRIENDLYNAME 0xC
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_DATA 13

void *SetupDiGetClassDevsW(const void *guid, const uint16_t *enumerator, void *hwnd, uint32_t flags)
{
    (void)guid; (void)hwnd;
    char en[16];
    df_ascii(enumerator, en, sizeof en);
    devset *set = calloc(1, sizeof *set);
    if (!set) return (void *)-1;
    if (enumerator && strcasecmp(en, "USB") != 0) return set;   /* only USB devices are described */
    df_file *f = malloc(sizeof *f);
    if (!f) return set;
    df_read(f);
    for (int i = 0; i < f->nusb; i++)
        if (!(flags & DIGCF_PRESENT) || f->usb[i].present) set->items[set->n++] = f->usb[i];
    free(f);
    return set;
}

int SetupDiEnumDeviceInfo(void *h, uint32_t index, SP_DEVINFO_DATA *d)
{
    devset *set = h;
    if (!set || (int)index >= set->n || !d) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    d->DevInst = df_devinst(set->items[index].instance);
    d->Reserved = index;
    return 1;
}

static df_usb *item(void *h, SP_DEVINFO_DATA *d)
{
    devset *set = h;
    return set && d && (int)d->Reserved < set->n ? &set->items[d->Reserved] : NULL;
}

int SetupDiGetDeviceInstanceIdW(void *h, SP_DEVINFO_DATA *d, uint16_t *buf, uint32_t chars, uint32_t *required)
{
    df_usb *u = item(h, d);
    if (!u) { errno = ERROR_INVALID_DATA; return 0; }
    uint32_t need = (uint32_t)strlen(u->instance) + 1;
    if (required) *required = need;
    if (!buf || chars < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    df_utf16(u->instance, buf, chars);
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(void *h, SP_DEVINFO_DATA *d, uint32_t prop, uint32_t *type, uint8_t *buf, uint32_t size, uint32_t *required)
{
    df_usb *u = item(h, d);
    if (!u) { errno = ERROR_INVALID_DATA; return 0; }
    const char *v = prop == SPDRP_FRIENDLYNAME ? u->name
                  : prop == SPDRP_DEVICEDESC ? (u->name[0] ? u->name : "USB Device")
                  : prop == SPDRP_SERVICE ? u->driver : "";
    if (!v[0]) { errno = ERROR_INVALID_DATA; return 0; }   /* the property isn't set on this device */
    uint16_t w[256];
    uint32_t bytes = df_utf16(v, w, 256) * 2;
    if (type) *type = 1;   /* REG_SZ */
    if (required) *required = bytes;
    if (!buf || size < bytes) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buf, w, bytes);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *h)
{
    free(h);
    return 1;
}

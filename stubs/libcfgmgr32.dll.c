/* Stand-in for cfgmgr32.dll (Windows Configuration Manager): CM_Get_DevNode_Status, which LocalWindowsHost asks
 * for a device's presence and Device Manager problem code. Answers from the `usb` lines of $LINK_DEVICE_FILE
 * (present=0 → not present; problem=<n> → DN_HAS_PROBLEM with that code). */
#include "devicefile.h"

#define CR_SUCCESS 0x0
#define CR_NO_SUCH_DEVINST 0xD
#define DN_DRIVER_LOADED 0x2
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400

uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devinst, uint32_t flags)
{
    (void)flags;
    df_file *f = malloc(sizeof *f);
    if (!f) return CR_NO_SUCH_DEVINST;
    df_read(f);
    uint32_t cr = CR_NO_SUCH_DEVINST;
    for (int i = 0; i < f->nusb; i++) {
        df_usb *u = &f->usb[i];
        if (df_devinst(u->instance) != devinst || !u->present) continue;
        *status = u->problem ? DN_HAS_PROBLEM : DN_DRIVER_LOADED | DN_STARTED;
        *problem = (uint32_t)u->problem;
        cr = CR_SUCCESS;
        break;
    }
    free(f);
    return cr;
}

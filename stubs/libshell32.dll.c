/* Stand-in for shell32.dll's ShellExecuteW, the system's opener LocalWindowsHost.OpenUrl hands URLs to.
 * Here the "opener" appends each file/URL it is given, one per line, to the file named by env LINK_OPENED_URLS;
 * without that variable there is no opener (SE_ERR_NOASSOC, as Windows answers with no associated program). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define SE_ERR_NOASSOC 31

static void put_utf8(FILE *fp, const uint16_t *w)
{
    for (; w && *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) fputc((int)c, fp);
        else if (c < 0x800) { fputc(0xC0 | (int)(c >> 6), fp); fputc(0x80 | (int)(c & 63), fp); }
        else if (c < 0x10000) { fputc(0xE0 | (int)(c >> 12), fp); fputc(0x80 | (int)((c >> 6) & 63), fp); fputc(0x80 | (int)(c & 63), fp); }
        else { fputc(0xF0 | (int)(c >> 18), fp); fputc(0x80 | (int)((c >> 12) & 63), fp); fputc(0x80 | (int)((c >> 6) & 63), fp); fputc(0x80 | (int)(c & 63), fp); }
    }
}

intptr_t ShellExecuteW(void *hwnd, const uint16_t *verb, const uint16_t *file, const uint16_t *params, const uint16_t *dir, int show)
{
    (void)hwnd; (void)verb; (void)params; (void)dir; (void)show;
    const char *path = getenv("LINK_OPENED_URLS");
    FILE *fp = path ? fopen(path, "a") : NULL;
    if (!fp) return SE_ERR_NOASSOC;
    put_utf8(fp, file);
    fputc('\n', fp);
    fclose(fp);
    return 42;   /* > 32: the opener took it */
}

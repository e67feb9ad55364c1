/* Stand-in for gfu.dll, the glasses maker's firmware-update library (P/Invoke "gfu" in
 * src/Link/Backend/Firmware/GfuNative.cs; .NET looks for libgfu.so on Linux).
 *
 * It flashes the stand-in device of the device description file named by LINK_DEVICE_FILE
 * (grammar in devicefile.h): the first uncommented, present `usb vid=35CA pid=<PID> ...` line. The line's keys `firmware=` (app
 * version, default 1.0.0), `dp=` (display version, default 001_000100) and `boot=` (boot
 * version, default B1.00) are what gfu_query_device_info reads; a boot-mode PID (1100, 1103)
 * reads no app or display version. A finished flash writes the new versions into the line,
 * makes a boot PID the application PID (+1), and then plays the user's replug: the line is
 * commented out (`#gfu-replug `) and, GFU_REPLUG_MS later (default 2500; negative = never), a
 * detached shell removes that prefix again.
 *
 * Images are taken by name, `<family>_<app|dp>_<version>.<ext>` (family 10 for PIDs
 * 1100/1101, 09 for 1103/1104), non-empty. A name containing "test" is a test image, refused
 * unless gfu_set_allow_test_firmware(h, 1).
 * Asked-for trouble (environment of the process that calls gfu_start_files):
 *   GFU_FAIL_PHASE=<n>  the run fails in phase n (a failure in phase 8 leaves a blank display);
 *   GFU_STEP_MS=<ms>    pause per progress step (default 30; 300 gives a transfer of ~3 s);
 *   GFU_TEST_IMAGE=1    every image reads as test-signed (so it is refused unless allowed).
 * Phases: 1 open, 2 check image, 3 enter bootloader, 4 transfer, 5 verify, 6 reboot,
 * 7 reconnect, 8 display (only with a dp image), 9 done, 10 failed, 11 cancelled. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include "devicefile.h"

extern char **environ;

#define GFU_SUCCESS 0
#define GFU_ERROR_INVALID -2
#define GFU_ERROR_BUSY -3
#define GFU_ERROR_NO_DEVICE -4
#define GFU_ERROR_IO -5
#define GFU_ERROR_IMAGE -6
#define GFU_ERROR_TEST_IMAGE -7
#define GFU_ERROR_TIMEOUT -12
#define GFU_ERROR_CANCELLED -13

typedef struct {
    int32_t product_id;
    int32_t mode; /* 1 boot, 2 application */
    char boot_version[32];
    char app_version[64];
    char peripheral_version[32];
} gfu_device_info_t;

typedef struct {
    const char *name;
    const uint8_t *data;
    uint32_t length;
} gfu_file_t;

typedef struct {
    int32_t phase, phase_percent, overall_percent, error, failed_phase, device_status, request_product_id;
} gfu_progress_t;

typedef void (*gfu_log_hook_t)(int level, const char *tag, const char *message);

struct gfu {
    int pid, allow_test, running, started;
    volatile int cancel;
    pthread_t worker;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    gfu_progress_t st;
    char app[64], dp[32];
    int fail_phase, step_ms;
};

static int s_level = 2;
static gfu_log_hook_t s_hook;

static void logf_(int level, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void logf_(int level, const char *fmt, ...) {
    gfu_log_hook_t hook = s_hook;
    if (!hook || level > s_level) return;
    char msg[256];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    hook(level, "gfu", msg);
}

const char *gfu_get_version(void) { return "1.0 (stand-in)"; }
void gfu_set_log_level(int level) { s_level = level; }
void gfu_set_log_hook(gfu_log_hook_t hook) { s_hook = hook; }

static const char *family_of(int pid) {
    if (pid == 0x1100 || pid == 0x1101) return "10";
    if (pid == 0x1103 || pid == 0x1104) return "09";
    return NULL;
}
static int is_boot(int pid) { return pid == 0x1100 || pid == 0x1103; }

/* ---- the device description file ---------------------------------------------------- */

static char *read_all(const char *path) {
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 4096, len = 0;
    char *buf = malloc(cap);
    size_t n;
    while (buf && (n = fread(buf + len, 1, cap - len - 1, f)) > 0) {
        len += n;
        if (cap - len < 2) buf = realloc(buf, cap *= 2);
    }
    fclose(f);
    if (buf) buf[len] = 0;
    return buf;
}

/* Finds the device's line (offset and length in text, a NUL-terminated copy in line); -1 when it
 * is not plugged in. */
static long find_device(const char *text, int pid, size_t *len, char *line, size_t cap) {
    const char *p = text;
    while (*p) {
        const char *e = strchr(p, '\n');
        size_t l = e ? (size_t)(e - p) : strlen(p);
        snprintf(line, cap, "%.*s", (int)l, p);
        if (strncmp(line, "usb ", 4) == 0 && df_int(line, "vid", 16, 0) == 0x35CA && df_int(line, "pid", 16, 0) == pid
            && df_int(line, "present", 10, 1)) {
            *len = l;
            return p - text;
        }
        if (!e) break;
        p = e + 1;
    }
    return -1;
}

/* Reads the device's versions; GFU_ERROR_NO_DEVICE when it is not there. */
static int read_device(int pid, gfu_device_info_t *out) {
    const char *path = getenv("LINK_DEVICE_FILE");
    char *text = path ? read_all(path) : NULL, line[1024];
    size_t len = 0;
    long at = text ? find_device(text, pid, &len, line, sizeof line) : -1;
    free(text);
    if (at < 0) return GFU_ERROR_NO_DEVICE;
    memset(out, 0, sizeof *out);
    out->product_id = pid;
    out->mode = is_boot(pid) ? 1 : 2;
    if (!df_value(line, "boot", out->boot_version, sizeof out->boot_version)) strcpy(out->boot_version, "B1.00");
    if (!is_boot(pid)) {
        if (!df_value(line, "firmware", out->app_version, sizeof out->app_version)) strcpy(out->app_version, "1.0.0");
        if (!df_value(line, "dp", out->peripheral_version, sizeof out->peripheral_version))
            strcpy(out->peripheral_version, "001_000100");
    }
    return GFU_SUCCESS;
}

/* Appends one token to a line being rebuilt, leaving out the keys that are set anew. */
static void put(char *out, size_t cap, const char *tok, size_t n) {
    size_t l = strlen(out);
    if (l + n + 2 >= cap) return;
    if (l) out[l++] = ' ';
    memcpy(out + l, tok, n);
    out[l + n] = 0;
}

/* Rewrites the device's line with new pid/versions (NULL keeps one), commented out when
 * `unplug`. Written beside the file and renamed over it, so a reader never sees half of it. */
static int update_device(int pid, int new_pid, const char *app, const char *dp, int unplug) {
    const char *path = getenv("LINK_DEVICE_FILE");
    char *text = path ? read_all(path) : NULL;
    char line[2048] = "", tok[512], hex[5];
    size_t len = 0;
    long at = text ? find_device(text, pid, &len, line, sizeof line) : -1;
    if (at < 0) { free(text); return GFU_ERROR_NO_DEVICE; }
    line[0] = 0;
    snprintf(hex, sizeof hex, "%04X", new_pid);
    const char *keys[3] = { "pid=", "firmware=", "dp=" }, *vals[3] = { hex, app, dp };
    int done[3] = { 0, 0, 0 };
    const char *p = text + at, *end = p + len;
    while (p < end) {
        while (p < end && *p == ' ') p++;
        const char *s = p;
        int quoted = 0;
        while (p < end && (quoted || *p != ' ')) { if (*p == '"') quoted = !quoted; p++; }
        size_t n = (size_t)(p - s);
        if (n == 0) continue;
        snprintf(tok, sizeof tok, "%.*s", (int)n, s);
        for (int k = 0; k < 3; k++)
            if (vals[k] && strncasecmp(tok, keys[k], strlen(keys[k])) == 0) {
                snprintf(tok, sizeof tok, "%s%s", keys[k], vals[k]);
                done[k] = 1;
            }
        /* The instance id names the PID too: USB\VID_35CA&PID_1100\… becomes …&PID_1101\… */
        char *q = strncasecmp(tok, "instance=", 9) == 0 ? strcasestr(tok, "PID_") : NULL;
        if (q && strlen(q) >= 8) memcpy(q + 4, hex, 4);
        put(line, sizeof line, tok, strlen(tok));
    }
    for (int k = 0; k < 3; k++)
        if (vals[k] && !done[k]) { snprintf(tok, sizeof tok, "%s%s", keys[k], vals[k]); put(line, sizeof line, tok, strlen(tok)); }

    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s.gfu%d", path, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    if (!f) { free(text); return GFU_ERROR_IO; }
    fwrite(text, 1, (size_t)at, f);
    fprintf(f, "%s%s", unplug ? "#gfu-replug " : "", line);
    fputs(text + at + len, f);
    fclose(f);
    free(text);
    return rename(tmp, path) == 0 ? GFU_SUCCESS : GFU_ERROR_IO;
}

/* The user plugs the glasses back in: a detached shell uncomments the line later, after this
 * process may long have ended. */
static void replug_later(int ms) {
    const char *path = getenv("LINK_DEVICE_FILE");
    if (ms < 0 || !path) return;
    char secs[32];
    snprintf(secs, sizeof secs, "%d.%03d", ms / 1000, ms % 1000);
    char *argv[] = { "/bin/sh", "-c", "sleep \"$1\"; sed -i 's/^#gfu-replug //' \"$2\"", "gfu-replug", secs, (char *)path, NULL };
    posix_spawn_file_actions_t fa;
    posix_spawnattr_t attr;
    posix_spawn_file_actions_init(&fa);
    for (int fd = 0; fd < 3; fd++) posix_spawn_file_actions_addopen(&fa, fd, "/dev/null", fd ? 1 : 0, 0);
    posix_spawnattr_init(&attr);
    posix_spawnattr_setflags(&attr, POSIX_SPAWN_SETSID);
    pid_t child;
    posix_spawn(&child, "/bin/sh", &fa, &attr, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    posix_spawnattr_destroy(&attr);
}

/* ---- the handle and its worker ---------------------------------------------------- */

int gfu_create(int product_id, struct gfu **out) {
    gfu_device_info_t info;
    if (!out) return GFU_ERROR_INVALID;
    *out = NULL;
    if (!family_of(product_id)) return GFU_ERROR_NO_DEVICE;
    int rc = read_device(product_id, &info);
    if (rc) { logf_(1, "no glasses 0x%04X", product_id); return rc; }
    struct gfu *h = calloc(1, sizeof *h);
    h->pid = product_id;
    pthread_mutex_init(&h->mu, NULL);
    pthread_cond_init(&h->cv, NULL);
    h->st.failed_phase = -1;
    *out = h;
    logf_(3, "opened 0x%04X", product_id);
    return GFU_SUCCESS;
}

int gfu_set_allow_test_firmware(struct gfu *h, int allow) {
    if (!h) return GFU_ERROR_INVALID;
    h->allow_test = allow != 0;
    return GFU_SUCCESS;
}

int gfu_query_device_info(struct gfu *h, gfu_device_info_t *out) {
    if (!h || !out) return GFU_ERROR_INVALID;
    return read_device(h->pid, out);
}

static void set(struct gfu *h, int phase, int phase_pct, int overall) {
    pthread_mutex_lock(&h->mu);
    h->st.phase = phase;
    h->st.phase_percent = phase_pct;
    if (overall > h->st.overall_percent) h->st.overall_percent = overall;
    pthread_mutex_unlock(&h->mu);
}

static void end(struct gfu *h, int phase, int error, int failed_phase) {
    /* Logged first: once the phase is terminal the caller may unhook and end at any moment. */
    logf_(2, "ended in phase %d (error %d, failed phase %d)", phase, error, failed_phase);
    pthread_mutex_lock(&h->mu);
    h->st.phase = phase;
    h->st.error = error;
    h->st.failed_phase = failed_phase;
    h->st.request_product_id = 0;
    h->running = 0;
    pthread_cond_broadcast(&h->cv);
    pthread_mutex_unlock(&h->mu);
}

/* One phase in `steps` steps from overall a to b; nonzero when the run ended in it. */
static int phase(struct gfu *h, int ph, int steps, int a, int b) {
    gfu_device_info_t info;
    logf_(3, "phase %d", ph);
    for (int i = 0; i <= steps; i++) {
        set(h, ph, i * 100 / steps, a + (b - a) * i / steps);
        if (h->cancel && ph <= 5) { end(h, 11, GFU_ERROR_CANCELLED, ph); return 1; }
        if (h->fail_phase == ph && i == steps / 2) {
            /* The display write died half-way: the MCU is new, the display is blank. */
            if (ph == 8) update_device(h->pid, h->pid, h->app, "000_000000", 0);
            end(h, 10, GFU_ERROR_IO, ph);
            return 1;
        }
        /* Pulled out mid-write (phases 6 and 7 are the device's own reboot). */
        if ((ph < 6 || ph == 8) && read_device(h->pid, &info)) {
            end(h, 10, GFU_ERROR_NO_DEVICE, ph);
            return 1;
        }
        struct timespec ts = { h->step_ms / 1000, (long)(h->step_ms % 1000) * 1000000L };
        nanosleep(&ts, NULL);
    }
    return 0;
}

static void *work(void *arg) {
    struct gfu *h = arg;
    int app_pid = h->pid + is_boot(h->pid);
    if (phase(h, 1, 2, 0, 3) || phase(h, 2, 2, 3, 6) || phase(h, 3, 2, 6, 10) || phase(h, 4, 10, 10, 60)
        || phase(h, 5, 5, 60, 75))
        return NULL;
    pthread_mutex_lock(&h->mu);
    h->st.request_product_id = app_pid;
    pthread_mutex_unlock(&h->mu);
    if (phase(h, 6, 2, 75, 80)) return NULL;
    /* The controller comes back from its reboot running the new app, under its application PID. */
    if (update_device(h->pid, app_pid, h->app, NULL, 0)) { end(h, 10, GFU_ERROR_NO_DEVICE, 7); return NULL; }
    h->pid = app_pid;
    if (phase(h, 7, 2, 80, 85)) return NULL;
    if (h->dp[0] && phase(h, 8, 5, 85, 99)) return NULL;
    if (update_device(h->pid, h->pid, NULL, h->dp[0] ? h->dp : NULL, 1)) { end(h, 10, GFU_ERROR_NO_DEVICE, 8); return NULL; }
    set(h, 9, 100, 100);
    end(h, 9, GFU_SUCCESS, -1);
    const char *ms = getenv("GFU_REPLUG_MS");
    replug_later(ms ? atoi(ms) : 2500);
    return NULL;
}

int gfu_start_files(struct gfu *h, const gfu_file_t *files, int count, void *callback, void *user_data) {
    (void)callback; (void)user_data;
    if (!h || !files || count <= 0) return GFU_ERROR_INVALID;
    pthread_mutex_lock(&h->mu);
    int busy = h->running;
    pthread_mutex_unlock(&h->mu);
    if (busy) return GFU_ERROR_BUSY;
    const char *family = family_of(h->pid), *test_env = getenv("GFU_TEST_IMAGE");
    char app[64] = "", dp[32] = "";
    /* Everything is checked before anything is written. */
    for (int i = 0; i < count; i++) {
        const char *name = files[i].name ? files[i].name : "";
        char base[256];
        snprintf(base, sizeof base, "%s", name);
        char *dot = strrchr(base, '.');
        if (dot) *dot = 0;
        char *k = strchr(base, '_'), *v = k ? strchr(k + 1, '_') : NULL;
        if (!files[i].data || files[i].length == 0 || !k || !v || !v[1]) {
            logf_(1, "not an image: %s", name);
            return GFU_ERROR_IMAGE;
        }
        *k = 0; *v = 0;
        if (strcmp(base, family) != 0) { logf_(1, "%s is for family %s, the glasses are %s", name, base, family); return GFU_ERROR_IMAGE; }
        if ((strcasestr(name, "test") || (test_env && *test_env == '1')) && !h->allow_test) {
            logf_(1, "%s is a test image", name);
            return GFU_ERROR_TEST_IMAGE;
        }
        if (strcmp(k + 1, "app") == 0) snprintf(app, sizeof app, "%s", v + 1);
        else if (strcmp(k + 1, "dp") == 0 && !is_boot(h->pid)) snprintf(dp, sizeof dp, "%s", v + 1);
        else { logf_(1, "no such image kind: %s", name); return GFU_ERROR_IMAGE; }
    }
    if (!app[0]) { logf_(1, "no application image"); return GFU_ERROR_IMAGE; }
    if (h->started) pthread_join(h->worker, NULL);
    strcpy(h->app, app);
    strcpy(h->dp, dp);
    const char *fail = getenv("GFU_FAIL_PHASE"), *step = getenv("GFU_STEP_MS");
    h->fail_phase = fail ? atoi(fail) : -1;
    h->step_ms = step ? atoi(step) : 30;
    h->cancel = 0;
    memset(&h->st, 0, sizeof h->st);
    h->st.failed_phase = -1;
    h->running = 1;
    if (pthread_create(&h->worker, NULL, work, h) != 0) { h->running = 0; return GFU_ERROR_IO; }
    h->started = 1;
    logf_(2, "writing app %s%s%s", app, dp[0] ? ", display " : "", dp);
    return GFU_SUCCESS;
}

int gfu_get_status(struct gfu *h, gfu_progress_t *out) {
    if (!h || !out) return GFU_ERROR_INVALID;
    pthread_mutex_lock(&h->mu);
    *out = h->st;
    pthread_mutex_unlock(&h->mu);
    return GFU_SUCCESS;
}

int gfu_cancel(struct gfu *h) {
    if (!h) return GFU_ERROR_INVALID;
    h->cancel = 1;
    logf_(2, "cancel requested");
    return GFU_SUCCESS;
}

int gfu_wait(struct gfu *h, int timeout_ms) {
    if (!h) return GFU_ERROR_INVALID;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout_ms / 1000;
    until.tv_nsec += (long)(timeout_ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&h->mu);
    int rc = 0;
    while (h->running && rc != ETIMEDOUT)
        rc = timeout_ms < 0 ? pthread_cond_wait(&h->cv, &h->mu) : pthread_cond_timedwait(&h->cv, &h->mu, &until);
    int running = h->running;
    pthread_mutex_unlock(&h->mu);
    return running ? GFU_ERROR_TIMEOUT : GFU_SUCCESS;
}

void gfu_destroy(struct gfu *h) {
    if (!h) return;
    if (h->started) { h->cancel = 1; pthread_join(h->worker, NULL); }
    pthread_mutex_destroy(&h->mu);
    pthread_cond_destroy(&h->cv);
    free(h);
}

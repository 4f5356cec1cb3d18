/* Plain stand-in for the Windows libraries used by the program under Mono on Linux; not Windows.
 * State file access and the table of fake windows, shared by all stand-in libraries. */
#define _GNU_SOURCE
#include "state.h"
#include <ctype.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

/* Guards read-modify-write within this library; flock() on the file extends it to the other
 * stand-in libraries of the process (each has its own copy of this code). */
static pthread_mutex_t state_mu = PTHREAD_MUTEX_INITIALIZER;

static const char *state_path(void)
{
    const char *p = getenv("WIN32_STUB_STATE");
    return p && *p ? p : "win32-stub.state";
}

static char *slurp(int fd)
{
    size_t len = 0, cap = 1024;
    char *t = malloc(cap);
    ssize_t k;
    while (t && (k = pread(fd, t + len, cap - len - 1, len)) > 0) {
        len += k;
        if (len + 1 == cap) {
            char *nt = realloc(t, cap *= 2);
            if (!nt) { free(t); return NULL; }
            t = nt;
        }
    }
    if (t) t[len] = 0;
    return t;
}

/* Start of the first line "key=...", or NULL. */
static const char *find_line(const char *t, const char *key)
{
    size_t kl = strlen(key);
    for (const char *l = t; l && *l; l = strchr(l, '\n'), l = l ? l + 1 : NULL)
        if (!strncmp(l, key, kl) && l[kl] == '=')
            return l;
    return NULL;
}

static int copy_value(const char *t, const char *key, char *out, size_t n)
{
    const char *l = t ? find_line(t, key) : NULL;
    if (!l || !n) return 0;
    const char *v = l + strlen(key) + 1, *e = v + strcspn(v, "\n");
    while (v < e && (*v == ' ' || *v == '\t')) v++;
    while (e > v && isspace((unsigned char)e[-1])) e--;
    size_t len = (size_t)(e - v) < n - 1 ? (size_t)(e - v) : n - 1;
    memcpy(out, v, len);
    out[len] = 0;
    return 1;
}

int state_get(const char *key, char *out, size_t n)
{
    int fd = open(state_path(), O_RDONLY | O_CLOEXEC);
    if (fd < 0) return 0;
    flock(fd, LOCK_SH);
    char *t = slurp(fd);
    close(fd);
    int found = copy_value(t, key, out, n);
    free(t);
    return found;
}

unsigned long long stub_parse_num(const char *s, int *ok)
{
    char *end;
    while (*s == ' ') s++;
    int hex = s[0] == '0' && (s[1] == 'x' || s[1] == 'X');
    unsigned long long v = strtoull(s, &end, hex ? 16 : 10);
    if (ok) *ok = end != s && !*end;
    return v;
}

unsigned long long state_num(const char *key, unsigned long long def)
{
    char buf[64];
    int ok;
    if (!state_get(key, buf, sizeof buf)) return def;
    unsigned long long v = stub_parse_num(buf, &ok);
    return ok ? v : def;
}

int state_rect(const char *key, stub_rect *r)
{
    char buf[128];
    stub_rect t;
    if (!state_get(key, buf, sizeof buf)) return 0;
    if (sscanf(buf, "%d ,%d ,%d ,%d", &t.x, &t.y, &t.w, &t.h) != 4) return 0;
    *r = t;
    return 1;
}

/* Replace the first line of key (or append one) and rewrite the whole file. With toggle set,
 * the new value is 1 when the current one is 0 or missing, else 0. Returns the toggled value
 * or 1 for a plain write; -1 on failure. */
static int rewrite(const char *key, const char *value, int toggle)
{
    int ret = -1;
    pthread_mutex_lock(&state_mu);
    int fd = open(state_path(), O_RDWR | O_CREAT | O_CLOEXEC, 0644);
    if (fd >= 0) {
        flock(fd, LOCK_EX);
        char *t = slurp(fd), cur[64] = "0", tv[4];
        if (t) {
            if (toggle) {
                copy_value(t, key, cur, sizeof cur);
                snprintf(tv, sizeof tv, "%d", !stub_parse_num(cur, NULL));
                value = tv;
            }
            const char *l = find_line(t, key);
            size_t tl = strlen(t);
            char *o = NULL;
            int len;
            if (l) {
                const char *rest = l + strcspn(l, "\n");
                len = asprintf(&o, "%.*s%s=%s\n%s", (int)(l - t), t, key, value, *rest ? rest + 1 : "");
            } else {
                len = asprintf(&o, "%s%s%s=%s\n", t, tl && t[tl - 1] != '\n' ? "\n" : "", key, value);
            }
            if (len >= 0 && ftruncate(fd, 0) == 0 && pwrite(fd, o, len, 0) == len)
                ret = toggle ? value[0] == '1' : 1;
            if (len >= 0) free(o);
            free(t);
        }
        close(fd);
    }
    pthread_mutex_unlock(&state_mu);
    return ret;
}

int state_set(const char *key, const char *value) { return rewrite(key, value, 0) == 1; }
int state_toggle(const char *key) { return rewrite(key, NULL, 1); }

int fake_windows(struct fake_win w[FAKE_MAX])
{
    stub_rect scr = {0, 0, 1280, 1024}, tb, fg = {100, 100, 800, 600};
    state_rect("screen", &scr);
    tb = (stub_rect){scr.x, scr.y + scr.h - 40, scr.w, 40};
    state_rect("taskbar", &tb);
    state_rect("foreground_rect", &fg);
    /* Right end of the taskbar: notification area 160 px, input indicator 40 px, clock 80 px. */
    stub_rect tn = {tb.x + tb.w - 160, tb.y, 160, tb.h};
    int n = 0;
#define ADD(h, c, t, p, rr) w[n++] = (struct fake_win){h, c, t, p, rr, SHELL_PID, SHELL_TID}
    ADD(HWND_PROGMAN, "Progman", "Program Manager", 0, scr);
    ADD(HWND_DEFVIEW, "SHELLDLL_DefView", "", HWND_PROGMAN, scr);
    ADD(HWND_TASKBAR, "Shell_TrayWnd", "", 0, tb);
    ADD(HWND_START, "Start", "Start", HWND_TASKBAR, ((stub_rect){tb.x, tb.y, 48, tb.h}));
    ADD(HWND_TRAYNOTIFY, "TrayNotifyWnd", "", HWND_TASKBAR, tn);
    ADD(HWND_INPUTIND, "TrayInputIndicatorWClass", "", HWND_TRAYNOTIFY, ((stub_rect){tn.x, tb.y, 40, tb.h}));
    ADD(HWND_CLOCK, "TrayClockWClass", "", HWND_TRAYNOTIFY, ((stub_rect){tn.x + 80, tb.y, 80, tb.h}));
#undef ADD
    if (state_num("foreground", 1))
        w[n++] = (struct fake_win){HWND_FOREGROUND, "StubForegroundWindow", "Stub foreground window", 0,
                                   fg, (unsigned)state_num("foreground_pid", getpid()), FOREGROUND_TID};
    return n;
}

int fake_window(uintptr_t hwnd, struct fake_win *out)
{
    struct fake_win w[FAKE_MAX];
    int n = fake_windows(w);
    for (int i = 0; i < n; i++)
        if (w[i].hwnd == hwnd) { *out = w[i]; return 1; }
    return 0;
}

size_t w16_to_utf8(const uint16_t *w, char *out, size_t n)
{
    size_t o = 0;
    for (; w && *w; w++) {
        uint32_t c = *w;
        unsigned char b[4];
        int k;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) { b[0] = c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 63); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 63); b[2] = 0x80 | (c & 63); k = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 63); b[2] = 0x80 | (c >> 6 & 63); b[3] = 0x80 | (c & 63); k = 4; }
        if (o + k >= n) break;
        memcpy(out + o, b, k);
        o += k;
    }
    if (n) out[o] = 0;
    return o;
}

int w16_match(const uint16_t *w, const char *a)
{
    for (; *w && *a; w++, a++)
        if (*w >= 128 || tolower(*w) != tolower((unsigned char)*a)) return 0;
    return !*w && !*a;
}

unsigned stub_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (unsigned)(ts.tv_sec * 1000ull + ts.tv_nsec / 1000000);
}

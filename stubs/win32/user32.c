/* Plain stand-in for the Windows library user32 used by the program under Mono on Linux; not
 * Windows. Fake shell windows come from state.c; other handles get a small in-memory table. */
#define _GNU_SOURCE
#include "state.h"
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define WS_DISABLED 0x08000000
#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define LWA_ALPHA 0x2
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define WM_INPUTLANGCHANGEREQUEST 0x50
#define LLKHF_UP 0x80
#define MAX_HOOKS 8
#define KBD_HOOK_BASE 0x20000
#define WEV_HOOK_BASE 0x21000

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct {
    int cbSize, flags;
    void *hwndActive, *hwndFocus, *hwndCapture, *hwndMenuOwner, *hwndMoveSize, *hwndCaret;
    RECT rcCaret;
} GUITHREADINFO;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int state, flags, gradientColor, animationId; } AccentPolicy;
typedef struct { int attribute; void *data; int size; } WinCompatTrData;
typedef intptr_t (*kbd_proc)(int code, uintptr_t wparam, intptr_t lparam);
typedef void (*wev_proc)(void *hook, uint32_t event, void *hwnd, int32_t obj, int32_t child,
                         uint32_t thread, uint32_t time);

/* ---- windows that are not fake: the program's own handles ---- */

struct win {
    uintptr_t h, parent;
    int style, exstyle, alpha;
    unsigned affinity, tid;
    stub_rect r;                /* relative to the parent, as SetWindowPos takes it */
};
static struct win wins[64];
static int nwins;
static pthread_mutex_t win_mu = PTHREAD_MUTEX_INITIALIZER;

static struct win *win_find(uintptr_t h)
{
    for (int i = 0; i < nwins; i++)
        if (wins[i].h == h) return &wins[i];
    return NULL;
}

/* Entry of h, made on first use; NULL for 0 or a full table. */
static struct win *win_entry(uintptr_t h)
{
    if (!h) return NULL;
    pthread_mutex_lock(&win_mu);
    struct win *w = win_find(h);
    if (!w && nwins < (int)(sizeof wins / sizeof *wins)) {
        w = &wins[nwins++];
        *w = (struct win){.h = h, .alpha = 255, .tid = (unsigned)gettid()};
    }
    pthread_mutex_unlock(&win_mu);
    return w;
}

/* Screen rect of a fake window or a known table window (its origin adds its parents'). */
static int win_rect(uintptr_t h, stub_rect *r, int depth)
{
    struct fake_win f;
    struct win *w;
    if (fake_window(h, &f)) { *r = f.r; return 1; }
    if (!h || !(w = win_find(h))) return 0;
    stub_rect p = {0, 0, 0, 0};
    if (w->parent && depth < 16) win_rect(w->parent, &p, depth + 1);
    *r = (stub_rect){p.x + w->r.x, p.y + w->r.y, w->r.w, w->r.h};
    return 1;
}

STUB_EXPORT void *FindWindowExW(void *parent, void *after, const uint16_t *cls, const uint16_t *title)
{
    struct fake_win w[FAKE_MAX];
    int n = fake_windows(w), i = 0;
    if (after) {
        while (i < n && w[i].hwnd != (uintptr_t)after) i++;
        i++;
    }
    for (; i < n; i++)
        if (w[i].parent == (uintptr_t)parent && (!cls || w16_match(cls, w[i].cls)) &&
            (!title || w16_match(title, w[i].title)))
            return (void *)w[i].hwnd;
    return NULL;
}

STUB_EXPORT void *FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    return FindWindowExW(NULL, NULL, cls, title);
}

STUB_EXPORT int GetWindowLongW(void *h, int index)
{
    struct win *w = win_entry((uintptr_t)h);
    if (!w) return 0;
    return index == -16 ? w->style : index == -20 ? w->exstyle : 0;
}

STUB_EXPORT int SetWindowLongW(void *h, int index, int value)
{
    struct win *w = win_entry((uintptr_t)h);
    int *field = !w ? NULL : index == -16 ? &w->style : index == -20 ? &w->exstyle : NULL;
    if (!field) return 0;
    int old = *field;
    *field = value;
    return old;
}

STUB_EXPORT BOOL SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    struct fake_win f;
    struct win *w;
    (void)after;
    if (fake_window((uintptr_t)h, &f) || !(w = win_entry((uintptr_t)h))) return 0;
    if (!(flags & SWP_NOMOVE)) { w->r.x = x; w->r.y = y; }
    if (!(flags & SWP_NOSIZE)) { w->r.w = cx; w->r.h = cy; }
    return 1;
}

STUB_EXPORT BOOL MoveWindow(void *h, int x, int y, int width, int height, BOOL repaint)
{
    (void)repaint;
    return SetWindowPos(h, NULL, x, y, width, height, 0);
}

STUB_EXPORT void *GetParent(void *h)
{
    struct fake_win f;
    struct win *w;
    if (fake_window((uintptr_t)h, &f)) return (void *)f.parent;
    return (w = win_entry((uintptr_t)h)) ? (void *)w->parent : NULL;
}

/* Returns the previous parent (NULL when it was top-level); fake windows keep theirs. */
STUB_EXPORT void *SetParent(void *child, void *parent)
{
    struct fake_win f;
    struct win *w;
    if (fake_window((uintptr_t)child, &f) || !(w = win_entry((uintptr_t)child))) return NULL;
    void *old = (void *)w->parent;
    w->parent = (uintptr_t)parent;
    return old;
}

/* Returns nonzero if the window was disabled before, as Windows does. */
STUB_EXPORT BOOL EnableWindow(void *h, BOOL enable)
{
    struct win *w = win_entry((uintptr_t)h);
    if (!w) return 0;
    BOOL was = (w->style & WS_DISABLED) != 0;
    w->style = enable ? w->style & ~WS_DISABLED : w->style | WS_DISABLED;
    return was;
}

STUB_EXPORT BOOL DestroyIcon(void *icon) { return icon != NULL; }

STUB_EXPORT int SetWindowCompositionAttribute(void *h, WinCompatTrData *d)
{
    if (!h) return 0;
    if (d && d->attribute == 19 && d->data && d->size >= (int)sizeof(AccentPolicy)) {
        AccentPolicy *a = d->data;
        char key[40], val[40];
        snprintf(key, sizeof key, "accent.0x%llx", (unsigned long long)(uintptr_t)h);
        snprintf(val, sizeof val, "%d,0x%08x", a->state, (unsigned)a->gradientColor);
        state_set(key, val);
    }
    return 1;
}

STUB_EXPORT BOOL SetWindowDisplayAffinity(void *h, unsigned affinity)
{
    struct win *w = win_entry((uintptr_t)h);
    if (!w) return 0;
    w->affinity = affinity;
    return 1;
}

STUB_EXPORT BOOL SetLayeredWindowAttributes(void *h, unsigned key, unsigned char alpha, unsigned flags)
{
    struct win *w = win_entry((uintptr_t)h);
    (void)key;
    if (!w) return 0;
    if (flags & LWA_ALPHA) {
        w->alpha = alpha;
        if ((uintptr_t)h == HWND_TASKBAR) {
            char val[8];
            snprintf(val, sizeof val, "%u", alpha);
            state_set("taskbar_alpha", val);
        }
    }
    return 1;
}

STUB_EXPORT BOOL GetWindowRect(void *h, RECT *out)
{
    stub_rect r;
    if (!out || !win_rect((uintptr_t)h, &r, 0)) return 0;
    *out = (RECT){r.x, r.y, r.x + r.w, r.y + r.h};
    return 1;
}

STUB_EXPORT BOOL ClientToScreen(void *h, POINT *p)
{
    stub_rect r;
    if (!p || !win_rect((uintptr_t)h, &r, 0)) return 0;
    p->x += r.x;
    p->y += r.y;
    return 1;
}

STUB_EXPORT void *GetForegroundWindow(void)
{
    return state_num("foreground", 1) ? (void *)HWND_FOREGROUND : NULL;
}

STUB_EXPORT unsigned GetWindowThreadProcessId(void *h, unsigned *pid)
{
    struct fake_win f;
    struct win *w = NULL;
    unsigned p = 0, t = 0;
    if (fake_window((uintptr_t)h, &f)) { p = f.pid; t = f.tid; }
    else if (h && (w = win_find((uintptr_t)h))) { p = getpid(); t = w->tid; }
    if (pid) *pid = p;
    return t;
}

STUB_EXPORT void *GetKeyboardLayout(unsigned tid)
{
    (void)tid;
    return (void *)(uintptr_t)state_num("layout", 0);
}

STUB_EXPORT BOOL GetGUIThreadInfo(unsigned tid, GUITHREADINFO *g)
{
    struct fake_win f;
    stub_rect c;
    (void)tid;
    if (!g || !fake_window(HWND_FOREGROUND, &f)) return 0;
    g->flags = 0;
    g->hwndActive = g->hwndFocus = (void *)HWND_FOREGROUND;
    g->hwndCapture = g->hwndMenuOwner = g->hwndMoveSize = g->hwndCaret = NULL;
    g->rcCaret = (RECT){0, 0, 0, 0};
    if (state_rect("caret", &c)) {
        g->hwndCaret = (void *)HWND_FOREGROUND;
        c.x -= f.r.x;
        c.y -= f.r.y;
        g->rcCaret = (RECT){c.x, c.y, c.x + c.w, c.y + c.h};
    }
    return 1;
}

STUB_EXPORT BOOL PostMessageW(void *h, unsigned msg, uintptr_t wparam, intptr_t lparam)
{
    stub_rect r;
    (void)wparam;
    if (msg == WM_INPUTLANGCHANGEREQUEST) {
        char val[24];
        snprintf(val, sizeof val, "0x%llx", (unsigned long long)(uintptr_t)lparam);
        return state_set("requested_layout", val) && state_set("layout", val);
    }
    return win_rect((uintptr_t)h, &r, 0);   /* other messages: accepted for known windows only */
}

/* ---- low-level keyboard hook ---- */

static pthread_mutex_t hook_mu = PTHREAD_MUTEX_INITIALIZER;
static kbd_proc kbd_hooks[MAX_HOOKS];
static int kbd_started;
static unsigned kbd_gen;          /* a key thread runs while the generation it was started with stands */
static pthread_t kbd_tid;
static long kbd_offset;
static volatile unsigned char held[256];

static const char *toggle_key(unsigned vk)
{
    return vk == 0x14 ? "caps" : vk == 0x90 ? "num" : vk == 0x91 ? "scroll" : NULL;
}

static const char *keys_path(void)
{
    const char *p = getenv("WIN32_STUB_KEYS");
    return p && *p ? p : "win32-stub.keys";
}

static void deliver_line(const char *line)
{
    char word[8];
    int n, ok;
    if (sscanf(line, " %7s %n", word, &n) != 1) return;
    int down = !strcmp(word, "down");
    if (!down && strcmp(word, "up")) return;
    char num[32];
    if (sscanf(line + n, "%31s", num) != 1) return;
    unsigned long long vk = stub_parse_num(num, &ok);
    if (!ok || vk > 255) return;
    if (down && !held[vk] && toggle_key(vk)) state_toggle(toggle_key(vk));
    held[vk] = down;
    KBDLLHOOKSTRUCT k = {(uint32_t)vk, 0, down ? 0 : LLKHF_UP, stub_ms(), 0};
    for (int i = 0; i < MAX_HOOKS; i++) {
        pthread_mutex_lock(&hook_mu);
        kbd_proc p = kbd_hooks[i];
        pthread_mutex_unlock(&hook_mu);
        if (p) p(0, down ? WM_KEYDOWN : WM_KEYUP, (intptr_t)&k);
    }
}

/* Ends a hook's thread and waits for it, unless the hook is removed from that thread itself. */
static void end_thread(pthread_t t)
{
    if (pthread_equal(t, pthread_self())) pthread_detach(t);
    else pthread_join(t, NULL);
}

static void *kbd_thread(void *arg)
{
    char *line = NULL;
    size_t cap = 0;
    unsigned gen = (unsigned)(uintptr_t)arg;
    for (;;) {
        usleep(30000);
        pthread_mutex_lock(&hook_mu);
        int live = kbd_gen == gen;
        pthread_mutex_unlock(&hook_mu);
        if (!live) break;
        FILE *f = fopen(keys_path(), "r");
        struct stat st;
        if (!f) { kbd_offset = 0; continue; }
        if (fstat(fileno(f), &st) == 0 && st.st_size < kbd_offset) kbd_offset = 0;  /* truncated */
        fseek(f, kbd_offset, SEEK_SET);
        ssize_t len;
        while ((len = getline(&line, &cap, f)) > 0 && line[len - 1] == '\n') {
            kbd_offset += len;
            deliver_line(line);
        }
        fclose(f);
    }
    free(line);
    return NULL;
}

STUB_EXPORT void *SetWindowsHookExW(int id, kbd_proc proc, void *hmod, unsigned tid)
{
    (void)hmod; (void)tid;
    if (id != 13 || !proc) return NULL;
    void *handle = NULL;
    pthread_mutex_lock(&hook_mu);
    for (int i = 0; i < MAX_HOOKS && !handle; i++)
        if (!kbd_hooks[i]) { kbd_hooks[i] = proc; handle = (void *)(uintptr_t)(KBD_HOOK_BASE + i + 1); }
    if (handle && !kbd_started) {
        struct stat st;
        kbd_offset = stat(keys_path(), &st) == 0 ? st.st_size : 0;
        kbd_started = pthread_create(&kbd_tid, NULL, kbd_thread, (void *)(uintptr_t)kbd_gen) == 0;
    }
    pthread_mutex_unlock(&hook_mu);
    return handle;
}

STUB_EXPORT BOOL UnhookWindowsHookEx(void *hook)
{
    uintptr_t i = (uintptr_t)hook - KBD_HOOK_BASE - 1;
    if (i >= MAX_HOOKS) return 0;
    pthread_mutex_lock(&hook_mu);
    BOOL ok = kbd_hooks[i] != NULL;
    kbd_hooks[i] = NULL;
    int last = kbd_started;
    for (int j = 0; j < MAX_HOOKS; j++)
        if (kbd_hooks[j]) last = 0;
    if (last) { kbd_started = 0; kbd_gen++; }   /* the last hook gone: the key thread ends */
    pthread_t t = kbd_tid;
    pthread_mutex_unlock(&hook_mu);
    if (last) end_thread(t);
    return ok;
}

STUB_EXPORT intptr_t CallNextHookEx(void *hook, int code, uintptr_t wparam, intptr_t lparam)
{
    (void)hook; (void)code; (void)wparam; (void)lparam;
    return 0;
}

STUB_EXPORT short GetKeyState(int vk)
{
    if (vk < 0 || vk > 255) return 0;
    int on = toggle_key(vk) && state_num(toggle_key(vk), 0);
    return (short)((held[vk] ? 0x8000 : 0) | on);
}

/* ---- WinEvent hook: EVENT_SYSTEM_FOREGROUND from the state ---- */

struct fg_id { uintptr_t hwnd; unsigned pid; stub_rect r; };
struct wev { int active; unsigned gen, min, max; wev_proc proc; struct fg_id last; pthread_t tid; };
static struct wev wevs[MAX_HOOKS];

static void fg_identity(struct fg_id *id)
{
    struct fake_win f;
    memset(id, 0, sizeof *id);
    if (fake_window(HWND_FOREGROUND, &f)) *id = (struct fg_id){f.hwnd, f.pid, f.r};
}

static void *wev_thread(void *arg)
{
    int i = (int)((uintptr_t)arg & 0xff);
    unsigned gen = (unsigned)((uintptr_t)arg >> 8);
    struct fg_id last = wevs[i].last, now;
    for (;;) {
        usleep(50000);
        fg_identity(&now);
        pthread_mutex_lock(&hook_mu);
        int live = wevs[i].active && wevs[i].gen == gen;
        wev_proc p = wevs[i].proc;
        int wanted = wevs[i].min <= 3 && 3 <= wevs[i].max;
        pthread_mutex_unlock(&hook_mu);
        if (!live) return NULL;
        if (memcmp(&now, &last, sizeof now)) {
            last = now;
            if (now.hwnd && wanted)
                p((void *)(uintptr_t)(WEV_HOOK_BASE + i + 1), 3, (void *)now.hwnd, 0, 0, FOREGROUND_TID, stub_ms());
        }
    }
}

STUB_EXPORT void *SetWinEventHook(unsigned min, unsigned max, void *hmod, wev_proc proc,
                                  unsigned pid, unsigned tid, unsigned flags)
{
    (void)hmod; (void)pid; (void)tid; (void)flags;
    if (!proc) return NULL;
    void *handle = NULL;
    pthread_mutex_lock(&hook_mu);
    for (int i = 0; i < MAX_HOOKS && !handle; i++) {
        if (wevs[i].active) continue;
        unsigned gen = wevs[i].gen + 1;
        wevs[i] = (struct wev){.active = 1, .gen = gen, .min = min, .max = max, .proc = proc};
        fg_identity(&wevs[i].last);
        if (pthread_create(&wevs[i].tid, NULL, wev_thread, (void *)(uintptr_t)(gen << 8 | i)) != 0) {
            wevs[i].active = 0;
            break;
        }
        handle = (void *)(uintptr_t)(WEV_HOOK_BASE + i + 1);
    }
    pthread_mutex_unlock(&hook_mu);
    return handle;
}

STUB_EXPORT BOOL UnhookWinEvent(void *hook)
{
    uintptr_t i = (uintptr_t)hook - WEV_HOOK_BASE - 1;
    if (i >= MAX_HOOKS) return 0;
    pthread_mutex_lock(&hook_mu);
    BOOL ok = wevs[i].active;
    wevs[i].active = 0;
    pthread_t t = wevs[i].tid;
    pthread_mutex_unlock(&hook_mu);
    if (ok) end_thread(t);   /* the hook's thread ends before the call returns */
    return ok;
}

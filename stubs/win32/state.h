/* Plain stand-in for the Windows libraries (user32, kernel32, dwmapi, ntdll, ...) used by the
 * program under Mono on Linux; not Windows. Shared helpers: the state file and the fake windows.
 * Compiled into every stand-in library; only STUB_EXPORT functions are visible outside. */
#ifndef WIN32_STUB_STATE_H
#define WIN32_STUB_STATE_H
#include <stddef.h>
#include <stdint.h>

#define STUB_EXPORT __attribute__((visibility("default")))
typedef int BOOL;

typedef struct { int x, y, w, h; } stub_rect;

/* Handles, process and thread ids of the fixed fake windows. */
enum {
    HWND_PROGMAN = 0x10010, HWND_DEFVIEW = 0x10020, HWND_TASKBAR = 0x10030, HWND_START = 0x10040,
    HWND_TRAYNOTIFY = 0x10050, HWND_INPUTIND = 0x10060, HWND_CLOCK = 0x10070, HWND_FOREGROUND = 0x10080,
    SHELL_PID = 4242, SHELL_TID = 4243, FOREGROUND_TID = 5151
};
#define FAKE_MAX 8

struct fake_win {
    uintptr_t hwnd;
    const char *cls, *title;
    uintptr_t parent;       /* 0 = top-level */
    stub_rect r;            /* screen coordinates */
    unsigned pid, tid;
};

/* State file (env WIN32_STUB_STATE, default ./win32-stub.state), re-read on every call. */
int state_get(const char *key, char *out, size_t n);           /* 1 if the key is present */
unsigned long long state_num(const char *key, unsigned long long def); /* hex (0x..) or decimal */
int state_rect(const char *key, stub_rect *r);                  /* 1 and *r set if "x,y,w,h" */
int state_set(const char *key, const char *value);              /* write back; 1 on success */
int state_toggle(const char *key);                              /* 0 <-> 1; returns new value */
unsigned long long stub_parse_num(const char *s, int *ok);

/* Fake windows in a fixed order (parents before children); the foreground one only while
 * `foreground` is not 0. Rects come from the state. */
int fake_windows(struct fake_win out[FAKE_MAX]);
int fake_window(uintptr_t hwnd, struct fake_win *out);          /* 1 if hwnd is a fake window */

/* UTF-16LE helpers: conversion to UTF-8, and case-insensitive compare with an ASCII string. */
size_t w16_to_utf8(const uint16_t *w, char *out, size_t n);
int w16_match(const uint16_t *w, const char *a);
unsigned stub_ms(void);                                          /* monotonic milliseconds */
#endif

/*
 * corsair_stub.c - a plain stand-in for the Corsair iCUE SDK (iCUESDK.x64_2019.dll)
 * with one simulated keyboard, so the program's Corsair code can run on Linux.
 * It is NOT the SDK: it is written only from the program's own declarations in
 * src/App_Code/Corsair/CorsairLib/CorsairApi.cs and their use in CorsairKeyboard.cs.
 * Instead of lighting LEDs it writes the keyboard's colours to a text file
 * (see README.md). Only the five functions the program imports are exported.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))

enum { Success = 0, NotConnected = 1, InvalidArguments = 4, DeviceNotFound = 6 };
enum { CSS_Closed = 1, CSS_Connecting = 2, CSS_Connected = 6 };
#define CDT_Keyboard 0x1u
#define STRING_SIZE_M 128
#define LED_COUNT 104           /* keyboard group (0) ids 1..104 */
#define LEDS_PER_ROW 19
#define KEY_PITCH_MM 19.05

typedef struct { uint32_t deviceTypeMask; } CorsairDeviceFilter;
typedef struct {
    uint32_t type;
    char id[STRING_SIZE_M], serial[STRING_SIZE_M], model[STRING_SIZE_M];
    int32_t ledCount, channelCount;
} CorsairDeviceInfo;                                        /* 396 bytes */
typedef struct { uint32_t id; double cx, cy; } CorsairLedPosition; /* 24 bytes */
typedef struct { uint32_t id; uint8_t r, g, b, a; } CorsairLedColor; /* 8 bytes */
typedef struct { int32_t major, minor, patch; } CorsairVersion;
typedef struct {
    int32_t state;
    CorsairVersion clientVersion, serverVersion, serverHostVersion;
} CorsairSessionStateChanged;                               /* 40 bytes */
typedef void (*StateChangedHandler)(void *context, const CorsairSessionStateChanged *ev);

_Static_assert(sizeof(CorsairDeviceInfo) == 396, "CorsairDeviceInfo layout");
_Static_assert(sizeof(CorsairLedPosition) == 24, "CorsairLedPosition layout");
_Static_assert(sizeof(CorsairLedColor) == 8, "CorsairLedColor layout");
_Static_assert(sizeof(CorsairSessionStateChanged) == 40, "CorsairSessionStateChanged layout");

static const char DEVICE_ID[] = "{stub-keyboard-1}";
static const char DEVICE_SERIAL[] = "STUB0000000001";
static const char DEVICE_MODEL[] = "Stub Keyboard (simulated)";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int connected;
static unsigned generation;          /* bumped by Connect/Disconnect; stale reports are dropped */
static StateChangedHandler handler;
static void *handler_context;
static uint8_t colors[LED_COUNT][4]; /* r, g, b, a per LED id 1..LED_COUNT */
static int color_set[LED_COUNT];

static void report(StateChangedHandler cb, void *ctx, int state)
{
    CorsairSessionStateChanged ev;
    memset(&ev, 0, sizeof ev);
    ev.state = state;
    if (cb) cb(ctx, &ev);
}

/* Caller holds the lock. Path: $CORSAIR_STUB_STATE, else next to this library. */
static void write_state_file(void)
{
    char path[PATH_MAX], tmp[PATH_MAX + 8];
    const char *env = getenv("CORSAIR_STUB_STATE");
    Dl_info info;
    if (env && *env) {
        snprintf(path, sizeof path, "%s", env);
    } else if (dladdr((void *)write_state_file, &info) && info.dli_fname) {
        char dir[PATH_MAX];
        snprintf(dir, sizeof dir, "%s", info.dli_fname);
        snprintf(path, sizeof path, "%s/corsair-keyboard.txt", dirname(dir));
    } else {
        snprintf(path, sizeof path, "corsair-keyboard.txt");
    }
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    fprintf(f, "connected=%d\ndevice=%s\n", connected, DEVICE_ID);
    int same = 1;
    for (int i = 0; i < LED_COUNT; i++) {
        if (color_set[i])
            fprintf(f, "led %d=#%02X%02X%02X%02X\n", i + 1,
                    colors[i][0], colors[i][1], colors[i][2], colors[i][3]);
        else
            fprintf(f, "led %d=unset\n", i + 1);
        if (!color_set[i] || memcmp(colors[i], colors[0], 4) != 0) same = 0;
    }
    if (same)
        fprintf(f, "all=#%02X%02X%02X%02X\n", colors[0][0], colors[0][1], colors[0][2], colors[0][3]);
    else
        fprintf(f, "all=mixed\n");
    if (fclose(f) == 0) rename(tmp, path);
    else remove(tmp);
}

/* The real SDK reports session changes asynchronously; do the same from a thread. */
static void *connect_thread(void *arg)
{
    unsigned gen = (unsigned)(uintptr_t)arg;
    pthread_mutex_lock(&lock);
    StateChangedHandler cb = handler;
    void *ctx = handler_context;
    int current = (gen == generation);
    int was_connected = connected;
    pthread_mutex_unlock(&lock);
    if (!current) return NULL;
    if (!was_connected) report(cb, ctx, CSS_Connecting);

    pthread_mutex_lock(&lock);
    current = (gen == generation);
    if (current) connected = 1;
    pthread_mutex_unlock(&lock);
    if (current) report(cb, ctx, CSS_Connected);
    return NULL;
}

static int is_our_device(const char *deviceId)
{
    return deviceId && strcmp(deviceId, DEVICE_ID) == 0;
}

API int CorsairConnect(StateChangedHandler onStateChanged, void *context)
{
    pthread_t t;
    pthread_mutex_lock(&lock);
    handler = onStateChanged;
    handler_context = context;
    unsigned gen = ++generation;
    pthread_mutex_unlock(&lock);
    if (pthread_create(&t, NULL, connect_thread, (void *)(uintptr_t)gen) != 0)
        connect_thread((void *)(uintptr_t)gen); /* fall back to reporting inline */
    else
        pthread_detach(t);
    return Success;
}

API int CorsairDisconnect(void)
{
    pthread_mutex_lock(&lock);
    if (!connected) {
        pthread_mutex_unlock(&lock);
        return NotConnected;
    }
    connected = 0;
    generation++;
    StateChangedHandler cb = handler;
    void *ctx = handler_context;
    write_state_file();
    pthread_mutex_unlock(&lock);
    report(cb, ctx, CSS_Closed);
    return Success;
}

API int CorsairGetDevices(const CorsairDeviceFilter *filter, int32_t sizeMax,
                          CorsairDeviceInfo *devices, int32_t *size)
{
    if (!filter || !size || sizeMax < 0 || (sizeMax > 0 && !devices)) return InvalidArguments;
    pthread_mutex_lock(&lock);
    int ok = connected;
    pthread_mutex_unlock(&lock);
    if (!ok) return NotConnected;
    int32_t count = 0;
    if ((filter->deviceTypeMask & CDT_Keyboard) && count < sizeMax) {
        CorsairDeviceInfo *d = &devices[count++];
        memset(d, 0, sizeof *d);
        d->type = CDT_Keyboard;
        snprintf(d->id, sizeof d->id, "%s", DEVICE_ID);
        snprintf(d->serial, sizeof d->serial, "%s", DEVICE_SERIAL);
        snprintf(d->model, sizeof d->model, "%s", DEVICE_MODEL);
        d->ledCount = LED_COUNT;
        d->channelCount = 0;
    }
    *size = count;
    return Success;
}

API int CorsairGetLedPositions(const char *deviceId, int32_t sizeMax,
                               CorsairLedPosition *positions, int32_t *size)
{
    if (!size || sizeMax < 0 || (sizeMax > 0 && !positions)) return InvalidArguments;
    pthread_mutex_lock(&lock);
    int ok = connected;
    pthread_mutex_unlock(&lock);
    if (!ok) return NotConnected;
    if (!is_our_device(deviceId)) return DeviceNotFound;
    int32_t count = sizeMax < LED_COUNT ? sizeMax : LED_COUNT;
    for (int32_t i = 0; i < count; i++) {
        memset(&positions[i], 0, sizeof positions[i]);
        positions[i].id = (uint32_t)(i + 1);
        positions[i].cx = (i % LEDS_PER_ROW + 0.5) * KEY_PITCH_MM;
        positions[i].cy = (i / LEDS_PER_ROW + 0.5) * KEY_PITCH_MM;
    }
    *size = count;
    return Success;
}

API int CorsairSetLedColors(const char *deviceId, int32_t size, const CorsairLedColor *ledColors)
{
    if (size < 0 || (size > 0 && !ledColors)) return InvalidArguments;
    pthread_mutex_lock(&lock);
    int rc = Success;
    if (!connected) rc = NotConnected;
    else if (!is_our_device(deviceId)) rc = DeviceNotFound;
    for (int32_t i = 0; rc == Success && i < size; i++) /* validate all before applying any */
        if (ledColors[i].id < 1 || ledColors[i].id > LED_COUNT) rc = InvalidArguments;
    if (rc == Success) {
        for (int32_t i = 0; i < size; i++) {
            uint8_t *c = colors[ledColors[i].id - 1];
            c[0] = ledColors[i].r; c[1] = ledColors[i].g; c[2] = ledColors[i].b; c[3] = ledColors[i].a;
            color_set[ledColors[i].id - 1] = 1;
        }
        write_state_file();
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

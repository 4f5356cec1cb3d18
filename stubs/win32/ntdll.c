/* Plain stand-in for the Windows library ntdll used by the program under Mono on Linux; not
 * Windows. The version comes from the state key windows_version (major.minor.build). */
#include "state.h"
#include <stdio.h>
#include <string.h>

typedef struct {
    uint32_t size, major, minor, build, platform;
    uint16_t csd[128];
    uint16_t sp_major, sp_minor, suite;
    uint8_t product_type, reserved;
} OSVERSIONINFOEXW;

STUB_EXPORT int RtlGetVersion(OSVERSIONINFOEXW *v)
{
    char buf[64];
    unsigned ver[3] = {10, 0, 19045};
    if (!v) return (int)0xC000000D;          /* STATUS_INVALID_PARAMETER */
    if (state_get("windows_version", buf, sizeof buf))
        sscanf(buf, "%u.%u.%u", &ver[0], &ver[1], &ver[2]);
    v->major = ver[0];
    v->minor = ver[1];
    v->build = ver[2];
    v->platform = 2;                         /* VER_PLATFORM_WIN32_NT */
    memset(v->csd, 0, sizeof v->csd);
    return 0;
}

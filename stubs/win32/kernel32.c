/* Plain stand-in for the Windows library kernel32 used by the program under Mono on Linux; not
 * Windows. Module handles are dlopen handles of the already loaded stand-in libraries. */
#define _GNU_SOURCE
#include "state.h"
#include <ctype.h>
#include <dlfcn.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>

STUB_EXPORT BOOL SetDllDirectoryW(const uint16_t *path)
{
    char buf[PATH_MAX];
    w16_to_utf8(path, buf, sizeof buf);     /* NULL path (default search order) gives "" */
    return state_set("dll_directory", buf);
}

/* "user32.dll" / "USER32" -> the loaded libuser32.so, looked up by soname and then beside this
 * library; NULL when it is not loaded. */
STUB_EXPORT void *GetModuleHandleW(const uint16_t *name)
{
    char base[256], file[PATH_MAX + 300];
    Dl_info info;
    if (!name || !w16_to_utf8(name, base, sizeof base)) return NULL;
    for (char *c = base; *c; c++) *c = tolower((unsigned char)*c);
    size_t n = strlen(base);
    if (n > 4 && !strcmp(base + n - 4, ".dll")) base[n - 4] = 0;
    snprintf(file, sizeof file, "lib%s.so", base);
    void *h = dlopen(file, RTLD_LAZY | RTLD_NOLOAD);
    if (!h && dladdr((void *)GetModuleHandleW, &info) && info.dli_fname && strchr(info.dli_fname, '/')) {
        int dir = (int)(strrchr(info.dli_fname, '/') - info.dli_fname);
        snprintf(file, sizeof file, "%.*s/lib%s.so", dir, info.dli_fname, base);
        h = dlopen(file, RTLD_LAZY | RTLD_NOLOAD);
    }
    return h;
}

STUB_EXPORT void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

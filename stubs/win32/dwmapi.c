/* Plain stand-in for the Windows library dwmapi used by the program under Mono on Linux; not
 * Windows. Composition is on or off as the state key dwm_composition says. */
#include "state.h"

STUB_EXPORT int DwmIsCompositionEnabled(BOOL *enabled)
{
    if (!enabled) return (int)0x80070057;   /* E_INVALIDARG */
    *enabled = state_num("dwm_composition", 1) != 0;
    return 0;
}

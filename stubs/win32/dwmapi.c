/* Stand-in for dwmapi.dll: with no window manager drawing frames or shadows, a window's visible
 * frame (DWMWA_EXTENDED_FRAME_BOUNDS) is its window rectangle. */
#include "win32.h"

WINBOOL GetWindowRect(HWND h, RECT *r);

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_HANDLE ((int32_t)0x80070006)

int32_t DwmGetWindowAttribute(HWND h, DWORD what, void *out, DWORD size)
{
    if (!out) return E_INVALIDARG;
    if (what == DWMWA_EXTENDED_FRAME_BOUNDS && size >= sizeof(RECT))
        return GetWindowRect(h, out) ? 0 : E_HANDLE;
    return E_INVALIDARG;
}

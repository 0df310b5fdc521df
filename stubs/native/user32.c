/* Stand-in for the Windows user32.dll under Mono: built as libuser32.so beside the exe.
 * It answers the window calls the app makes. Mono's Windows Forms draws through X11, not
 * through Windows window handles, so there is no foreground window, no window device context
 * and no native edit control here: each call reports that, and the callers take their
 * no-screenshot, no-cue paths. */
#include <stddef.h>
#include <stdint.h>

/* No window of this process is the Windows foreground window. */
void *GetForegroundWindow(void)
{
    return NULL;
}

/* No device context can be had for a window here; the caller then takes no screenshot. */
void *GetDC(void *hwnd)
{
    (void)hwnd;
    return NULL;
}

/* Nothing was handed out by GetDC, so nothing is released (0 = not released). */
int32_t ReleaseDC(void *hwnd, void *dc)
{
    (void)hwnd; (void)dc;
    return 0;
}

/* There is no native window to redraw (FALSE); Mono repaints its own windows. */
int32_t RedrawWindow(void *hwnd, const void *rect, void *region, uint32_t flags)
{
    (void)hwnd; (void)rect; (void)region; (void)flags;
    return 0;
}

/* No native control receives window messages here; 0 is "not handled", which for
 * EM_SETCUEBANNER means the cue was not set. */
intptr_t SendMessageW(void *hwnd, uint32_t message, uintptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)message; (void)wparam; (void)lparam;
    return 0;
}

/* Stand-in for the Windows dwmapi.dll under Mono: built as libdwmapi.so beside the exe.
 * There is no Desktop Window Manager here, so both calls answer as Windows does when desktop
 * composition is off: DWM_E_COMPOSITIONDISABLED. Nothing is applied or waited for. */
#include <stdint.h>

#define DWM_E_COMPOSITIONDISABLED ((int32_t)0x80263001)

int32_t DwmFlush(void)
{
    return DWM_E_COMPOSITIONDISABLED;
}

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return DWM_E_COMPOSITIONDISABLED;
}

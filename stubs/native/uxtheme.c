/* Stand-in for the Windows uxtheme.dll under Mono: built as libuxtheme.so beside the exe.
 * There are no visual styles here to apply to a window, so SetWindowTheme reports the call as
 * not implemented and the controls keep the look Mono draws. */
#include <stdint.h>

#define E_NOTIMPL ((int32_t)0x80004001)

int32_t SetWindowTheme(void *hwnd, const uint16_t *app_name, const uint16_t *id_list)
{
    (void)hwnd; (void)app_name; (void)id_list;
    return E_NOTIMPL;
}

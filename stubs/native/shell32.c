/* Stand-in for the Windows shell32.dll under Mono: built as libshell32.so beside the exe.
 * It answers the taskbar-identity calls DesktopTaskbar makes. There is no taskbar here, so the
 * process ID is only kept and a window property store is reported as not available. */
#include <stddef.h>
#include <stdint.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)

static uint16_t process_app_id[256];

int32_t SetCurrentProcessExplicitAppUserModelID(const uint16_t *app_id)
{
    size_t i = 0;
    if (app_id == NULL) return (int32_t)0x80070057; /* E_INVALIDARG */
    for (; app_id[i] != 0 && i < 255; i++) process_app_id[i] = app_id[i];
    process_app_id[i] = 0;
    return S_OK;
}

int32_t SHGetPropertyStoreForWindow(void *hwnd, const void *iid, void **store)
{
    (void)hwnd; (void)iid;
    if (store != NULL) *store = NULL;
    return E_NOTIMPL;
}

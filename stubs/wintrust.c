/* Stand-in for wintrust.dll's WinVerifyTrust under Mono (found as libwintrust.so beside the
 * program). No file is signed here, so it always answers TRUST_E_NOSIGNATURE. */
#include <stdint.h>

int32_t WinVerifyTrust(void *window, void *action, void *data)
{
    (void)window; (void)action; (void)data;
    return (int32_t)0x800B0100u;
}

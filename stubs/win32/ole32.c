/* Stand-in for the two ole32.dll functions that the local server calls. There is no COM here:
   registering a class object only hands back a cookie, and revoking it does nothing. */
#include <stdint.h>

#define S_OK 0

static uint32_t next_cookie = 1;

int32_t CoRegisterClassObject(const void *clsid, void *unknown, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    *cookie = next_cookie++;
    return S_OK;
}

int32_t CoRevokeClassObject(uint32_t cookie)
{
    return S_OK;
}

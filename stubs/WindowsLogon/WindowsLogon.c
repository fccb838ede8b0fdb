/* Stand-in for the Windows logon that EX2K7 mode checks (advapi32's LogonUser, kernel32's CloseHandle):
   a sign-in service, not rebuilt. It accepts every logon and hands back a non-zero token.
   The build compiles it as libadvapi32.so and libkernel32.so, where Mono looks for advapi32.dll and kernel32.dll. */
#include <stdint.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, intptr_t *token)
{
    *token = 1;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}

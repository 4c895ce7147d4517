/* Stand-in for shell32.dll's SHChangeNotify: the setup's build compiles it into libshell32.so beside
   WindowsPhoneDeviceSetup.exe, where Mono finds it for [DllImport("shell32.dll")]. It prints the event it got. */
#include <stdio.h>

#define SHCNE_ASSOCCHANGED 0x08000000u

void SHChangeNotify(unsigned int eventId, unsigned int flags, void *item1, void *item2)
{
    printf("SHChangeNotify: event 0x%08X%s, flags 0x%X\n", eventId, eventId == SHCNE_ASSOCCHANGED ? " (SHCNE_ASSOCCHANGED)" : "", flags);
    fflush(stdout);
}

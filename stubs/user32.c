/* Stand-in for user32.dll, the Windows window manager, which these machines lack: only FindWindow,
   which finds nothing, as no Windows window exists here. */
#include <stddef.h>

void *FindWindow(const char *className, const char *windowName)
{
    return NULL;
}

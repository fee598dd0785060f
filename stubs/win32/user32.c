/* Stand-in for the user32.dll function that the setup dialog calls. There is no Windows window
   manager here, so there is never a foreground window and the dialog is shown unowned. */
#include <stddef.h>

void *GetForegroundWindow(void)
{
    return NULL;
}

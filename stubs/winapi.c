/* Stand-in for the Windows DLLs that the add-in calls (user32, kernel32, the Skype window hook
   SkypeWinHk); mceSkypeListener.dll.config maps all three to this library. */
#include <stddef.h>

/* No window of Skype's class exists here. */
void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return NULL;
}

/* There is no window to hook. */
void *StartHook(void *HandleofTarget, void *HandleOfApp)
{
    return NULL;
}

void *StopHook(void)
{
    return NULL;
}

int CreateMutex(void *lpMutexAttributes, int bInitialOwner, const char *lpName)
{
    return 1;
}

/*
 * Stand-in for the Windows console API that setup.exe calls (kernel32 FreeConsole, AllocConsole,
 * AttachConsole; user32 GetForegroundWindow, GetWindowThreadProcessId). Under Mono a process keeps
 * the terminal it was started from, so there is nothing to free, allocate or attach: each call
 * succeeds. The foreground window belongs to the parent process, as it does for a setup started
 * from a shell.
 */
#include <stdint.h>
#include <unistd.h>

int32_t FreeConsole(void)
{
    return 1;
}

int32_t AllocConsole(void)
{
    return 1;
}

int32_t AttachConsole(int32_t process_id)
{
    (void)process_id;
    return 1;
}

void *GetForegroundWindow(void)
{
    return (void *)1;
}

uint32_t GetWindowThreadProcessId(void *window, int32_t *process_id)
{
    (void)window;
    *process_id = (int32_t)getppid();
    return (uint32_t)getpid();
}

/*
 * Stand-in for the two Windows functions that Program.Main calls (Kernel32's GetConsoleWindow and
 * user32's ShowWindow), built as libKernel32.so and libuser32.so beside the client for Mono.
 * There is no console window to hide here.
 */
#include <stddef.h>

void *GetConsoleWindow(void)
{
    return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 0;
}

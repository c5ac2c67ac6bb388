/*
 * Stand-in for Windows' user32.dll, for running SetPathEnvVar off Windows.
 * It holds the one member the program calls, SendMessageTimeout. There is no
 * window to tell here, so the broadcast is written as one line to stderr
 * (message number in hex and the lParam string), and it returns nonzero as a
 * delivered message does. .NET passes the lParam string as UTF-8 here.
 */
#include <stdint.h>
#include <stdio.h>

intptr_t SendMessageTimeout(intptr_t hWnd, int Msg, intptr_t wParam,
                            const char *lParam, unsigned int fuFlags,
                            unsigned int uTimeout, intptr_t lpdwResult)
{
    fprintf(stderr, "user32 stand-in: SendMessageTimeout to 0x%lx msg 0x%04x \"%s\"\n",
            (long)hWnd, (unsigned int)Msg, lParam ? lParam : "");
    return 1;
}

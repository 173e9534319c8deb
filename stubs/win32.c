/* Stand-in for Windows' user32.dll and kernel32.dll, which this Linux machine does not have.
   Built by start.sh into libuser32.so and libkernel32.so and found through LD_LIBRARY_PATH.
   It knows no monitor and no window, so the launcher takes its own Screen fallback, and Linux
   has no 8.3 names, so GetShortPathNameW hands back the long path. */
#include <stdint.h>
#include <stddef.h>

typedef int (*EnumProc)(void *window, void *param);

void *MonitorFromWindow(void *window, uint32_t flags) { (void)window; (void)flags; return NULL; }

int GetMonitorInfo(void *monitor, void *info) { (void)monitor; (void)info; return 0; }

int EnumWindows(EnumProc callback, void *param) { (void)callback; (void)param; return 1; }

/* Windows' contract: on success the length copied without the terminator; when the buffer is
   too small, the size needed with it; 0 for no path. */
uint32_t GetShortPathNameW(const uint16_t *longPath, uint16_t *shortPath, uint32_t size)
{
    uint32_t n = 0;
    if (longPath == NULL) return 0;
    while (longPath[n]) n++;
    if (n == 0) return 0;
    if (shortPath == NULL || size <= n) return n + 1;
    for (uint32_t i = 0; i <= n; i++) shortPath[i] = longPath[i];
    return n;
}

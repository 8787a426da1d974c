/* Stand-in for the Windows calls of the shell (user32, dwmapi, shell32), compiled by the shell's
 * build into libuser32.so, libdwmapi.so and libshell32.so next to SolmeLor.exe, where Mono looks
 * for user32.dll, dwmapi.dll and shell32.dll. Plain answers: there is no system move or resize
 * loop, no DWM frame, and the asked bar rectangle is granted. See README, "Stand-ins". */
#include <stdint.h>
#include <string.h>

typedef struct { int32_t l, o, r, u; } Rechteck;
typedef struct { int32_t cbSize; intptr_t hWnd; int32_t uCallbackMessage, uEdge; Rechteck rc; intptr_t lParam; } AppBarDaten;

/* user32 */
int32_t ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t h, int32_t msg, intptr_t w, intptr_t l) { return 0; }
int32_t GetSystemMetrics(int32_t i) { return 0; }
int32_t IsZoomed(intptr_t h) { return 0; }
int16_t GetAsyncKeyState(int32_t taste) { return 0; }

/* A message number of its own for each name, from 0xC000 on as on Windows. */
static uint16_t namen[64][64];
static int anzahl;
int32_t RegisterWindowMessage(const uint16_t *name)
{
    uint16_t kurz[64] = { 0 };
    for (int i = 0; i < 63 && name[i]; i++) kurz[i] = name[i];
    for (int i = 0; i < anzahl; i++)
        if (!memcmp(namen[i], kurz, sizeof kurz)) return 0xC000 + i;
    if (anzahl == 64) return 0;
    memcpy(namen[anzahl], kurz, sizeof kurz);
    return 0xC000 + anzahl++;
}

/* dwmapi */
int32_t DwmSetWindowAttribute(intptr_t h, int32_t attr, int32_t *wert, int32_t groesse) { return 0; }
int32_t DwmExtendFrameIntoClientArea(intptr_t h, void *raender) { return 0; }

/* shell32: NEW, REMOVE, QUERYPOS and SETPOS all succeed and leave the rectangle as asked. */
uintptr_t SHAppBarMessage(int32_t msg, AppBarDaten *d) { return 1; }

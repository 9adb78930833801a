/* Stand-in for Windows' display API (user32.dll), so that ReSwitch runs off Windows.
   USER32_CURRENT=WxH is the current size; USER32_MODES=WxH,WxH,... the sizes the display lists. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    char dmDeviceName[32];
    short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    short dmLogPixels, dmBitsPerPel;
    int dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType;
    int dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODE;

typedef struct
{
    int w, h;
} Size;

static int loaded, hasCurrent, count;
static Size current, *modes;

static void load(void)
{
    const char *s;
    if (loaded)
        return;
    loaded = 1;
    s = getenv("USER32_CURRENT");
    hasCurrent = s && sscanf(s, "%dx%d", &current.w, &current.h) == 2;
    for (s = getenv("USER32_MODES"); s && *s; s = strchr(s, ','), s = s ? s + 1 : NULL)
    {
        modes = realloc(modes, (count + 1) * sizeof *modes);
        if (sscanf(s, "%dx%d", &modes[count].w, &modes[count].h) == 2)
            count++;
    }
}

int EnumDisplaySettings(const char *deviceName, int modeNum, DEVMODE *devMode)
{
    load();
    if (modeNum == -1 || modeNum == -2)
    {
        if (!hasCurrent)
            return 0;
        devMode->dmPelsWidth = current.w;
        devMode->dmPelsHeight = current.h;
        return 1;
    }
    if (modeNum < 0 || modeNum >= count)
        return 0;
    devMode->dmPelsWidth = modes[modeNum].w;
    devMode->dmPelsHeight = modes[modeNum].h;
    return 1;
}

int ChangeDisplaySettings(DEVMODE *devMode, int flags)
{
    int i, ok;
    load();
    ok = count == 0 && devMode->dmPelsWidth <= current.w && devMode->dmPelsHeight <= current.h;
    for (i = 0; i < count; i++)
        ok |= devMode->dmPelsWidth == modes[i].w && devMode->dmPelsHeight == modes[i].h;
    if (!ok)
        return -2;
    if (!(flags & 2))
    {
        current.w = devMode->dmPelsWidth;
        current.h = devMode->dmPelsHeight;
    }
    return 0;
}

/* Stand-in for the Windows functions that the program imports from user32.dll and gdi32.dll,
   built only off Windows. Mono loads it as libuser32.so from the executable's folder, and the
   dllmap in stubs/App.config sends gdi32.dll here too. A device context is a small record of the
   object selected into it; a bitmap handle is the libgdiplus image that Bitmap.GetHbitmap made.
   Compositing a layered window is Windows' work: UpdateLayeredWindow accepts it and draws nothing. */
#include <stdlib.h>

typedef struct { void *selected; } context;
int GdipDisposeImage(void *image);

int SetProcessDPIAware(void) { return 1; }
void *GetDC(void *window) { return calloc(1, sizeof(context)); }
int ReleaseDC(void *window, void *dc) { free(dc); return dc != NULL; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(context)); }
int DeleteDC(void *dc) { free(dc); return dc != NULL; }
int DeleteObject(void *object) { return object != NULL && GdipDisposeImage(object) == 0; }

void *SelectObject(void *dc, void *object)
{
    context *target = dc;
    void *prior = target->selected;
    target->selected = object;
    return prior;
}

int UpdateLayeredWindow(void *window, void *dst, void *location, void *size, void *src, void *origin,
                        unsigned color, void *blend, unsigned flags)
{
    return window != NULL && src != NULL;
}

/* Stand-in for gdi32.dll's memory DCs, for Show Me's layered window on Mono: a DC holds the bitmap
 * selected into it; a bitmap is the GpBitmap that Mono's Bitmap.GetHbitmap made. */
#include <stdlib.h>
#include "win32.h"

/* what a new memory DC holds before anything is selected */
static char stock_bitmap;

void *CreateCompatibleDC(void *dc)
{
    (void)dc;
    DC *m = calloc(1, sizeof(DC));
    m->magic = DC_MAGIC;
    m->bitmap = &stock_bitmap;
    return m;
}

WINBOOL DeleteDC(void *dc)
{
    if (!dc || ((DC *)dc)->magic != DC_MAGIC) return 0;
    ((DC *)dc)->magic = 0;
    free(dc);
    return 1;
}

void *SelectObject(void *dc, void *obj)
{
    if (!dc || ((DC *)dc)->magic != DC_MAGIC || !obj) return 0;
    void *old = ((DC *)dc)->bitmap;
    ((DC *)dc)->bitmap = obj;
    return old;
}

/* a bitmap from GetHbitmap is the caller's own copy: give it back to libgdiplus */
WINBOOL DeleteObject(void *obj)
{
    int (*dispose)(void *) = (int (*)(void *))gdip("GdipDisposeImage");
    if (!obj || obj == &stock_bitmap || ((DC *)obj)->magic == DC_MAGIC || !dispose) return 0;
    return dispose(obj) == 0;
}

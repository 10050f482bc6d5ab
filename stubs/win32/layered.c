/* Stand-in for user32's layered windows (UpdateLayeredWindow) on an X display without a compositor.
 * The picture goes into a child window of the form's window, and the form's frame is shaped to the picture's
 * opaque pixels (alpha >= 128; the rest is left out, nothing is blended with what lies beneath) with
 * an empty input shape, so it never takes a click. While the window is excluded from capture its
 * bounding shape is empty: the picture stays off the screen that every capture reads. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/shape.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"
#include "user32.h"

typedef struct Layer { Window frame, pic; Pixmap bg, mask; int x, y, w, h; struct Layer *next; } Layer;
static Layer *layers;           /* guarded by the X lock */

static Layer *layer_for(Window f, int create)
{
    for (Layer *l = layers; l; l = l->next)
        if (l->frame == f) return l;
    if (!create) return NULL;
    Layer *l = calloc(1, sizeof(Layer));
    l->frame = f;
    l->next = layers;
    layers = l;
    return l;
}

void layered_shape(Window f)
{
    Display *d = x_lock();
    Layer *l = layer_for(f, 0);
    if (l)
    {
        XShapeCombineRectangles(d, f, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        if (l->mask && !excluded(affinity_of(f)))
            XShapeCombineMask(d, f, ShapeBounding, l->x, l->y, l->mask, ShapeSet);
        else
            XShapeCombineRectangles(d, f, ShapeBounding, 0, 0, NULL, 0, ShapeSet, Unsorted);
    }
    x_unlock();
}

void raise_layered(void)
{
    Display *d = x_lock();
    for (Layer *l = layers; l; l = l->next)
        if (l->mask) XRaiseWindow(d, l->frame);
    x_ok();
    x_unlock();
}

typedef int (*Size)(void *, UINT *);
typedef int (*Lock)(void *, const int *, UINT, int, BitmapData *);
typedef int (*Unlock)(void *, BitmapData *);

/* shows the picture selected into src at pos (screen), size pixels of it from srcpos */
WINBOOL UpdateLayeredWindow(HWND h, void *dst, POINT *pos, SIZE *size, void *src, POINT *srcpos,
    DWORD key, void *blend, DWORD flags)
{
    (void)dst; (void)key; (void)blend; (void)flags;
    DC *dc = src;
    Size width = (Size)gdip("GdipGetImageWidth"), height = (Size)gdip("GdipGetImageHeight");
    Lock lock = (Lock)gdip("GdipBitmapLockBits");
    Unlock unlock = (Unlock)gdip("GdipBitmapUnlockBits");
    if (!h || !dc || dc->magic != DC_MAGIC || !dc->bitmap || !width || !height || !lock || !unlock) return 0;
    UINT bw = 0, bh = 0;
    width(dc->bitmap, &bw);
    height(dc->bitmap, &bh);
    int sx = srcpos ? srcpos->x : 0, sy = srcpos ? srcpos->y : 0;
    int w = size ? size->cx : (int)bw, hh = size ? size->cy : (int)bh;
    if (w <= 0 || hh <= 0 || sx < 0 || sy < 0 || sx + w > (int)bw || sy + hh > (int)bh) return 0;
    int rect[4] = { sx, sy, w, hh };
    union { BitmapData d; char room[256]; } bits;      /* room for libgdiplus's own fields after them */
    memset(&bits, 0, sizeof bits);
    if (lock(dc->bitmap, rect, 1 /* read */, PixelFormat32bppARGB, &bits.d) != 0) return 0;

    Display *d = x_lock();
    if (!d) { unlock(dc->bitmap, &bits.d); return 0; }
    Window f = frame_of(h), root = DefaultRootWindow(d), child;
    XWindowAttributes fa;
    int fx = 0, fy = 0, hx = 0, hy = 0;
    WINBOOL ok = 0;
    if (f && XGetWindowAttributes(d, f, &fa) && XTranslateCoordinates(d, f, root, 0, 0, &fx, &fy, &child)
        && XTranslateCoordinates(d, h, root, 0, 0, &hx, &hy, &child) && x_ok())
    {
        Layer *l = layer_for(f, 1);
        if (!l->pic)
        {
            /* inside the window itself: above whatever Mono paints there, whatever Mono raises */
            XSetWindowAttributes sa = { .background_pixmap = None };
            l->pic = XCreateWindow(d, h, 0, 0, w, hh, 0, CopyFromParent, InputOutput, CopyFromParent,
                CWBackPixmap, &sa);
            XShapeCombineRectangles(d, l->pic, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        }
        if (l->w != w || l->h != hh)
        {
            if (l->bg) XFreePixmap(d, l->bg);
            l->bg = XCreatePixmap(d, f, w, hh, fa.depth);
            l->w = w; l->h = hh;
        }
        l->x = pos ? pos->x - fx : l->x;
        l->y = pos ? pos->y - fy : l->y;

        /* the colours as they are, and a one-bit mask of the pixels that show */
        XImage *img = XCreateImage(d, fa.visual, fa.depth, ZPixmap, 0, malloc((size_t)w * hh * 4), w, hh,
            32, 0);
        int row = (w + 7) / 8;
        char *mask = calloc((size_t)row * hh, 1);
        Visual *v = fa.visual;
        for (int y = 0; y < hh; y++)
        {
            uint32_t *p = (uint32_t *)((char *)bits.d.scan0 + (size_t)y * bits.d.stride);
            for (int x = 0; x < w; x++)
            {
                uint32_t c = p[x], a = c >> 24;
                unsigned long r = (c >> 16 & 0xFF) * v->red_mask / 255 & v->red_mask;
                unsigned long g = (c >> 8 & 0xFF) * v->green_mask / 255 & v->green_mask;
                unsigned long b = (c & 0xFF) * v->blue_mask / 255 & v->blue_mask;
                XPutPixel(img, x, y, r | g | b);
                if (a >= 128) mask[y * row + x / 8] |= 1 << (x % 8);
            }
        }
        unlock(dc->bitmap, &bits.d);
        GC gc = XCreateGC(d, l->bg, 0, NULL);
        XPutImage(d, l->bg, gc, img, 0, 0, 0, 0, w, hh);
        XFreeGC(d, gc);
        XDestroyImage(img);
        if (l->mask) XFreePixmap(d, l->mask);
        l->mask = XCreateBitmapFromData(d, f, mask, w, hh);
        free(mask);

        XSetWindowBackgroundPixmap(d, l->pic, l->bg);
        XMoveResizeWindow(d, l->pic, l->x + fx - hx, l->y + fy - hy, w, hh);
        XClearWindow(d, l->pic);
        XMapRaised(d, l->pic);
        layered_shape(f);
        XRaiseWindow(d, f);
        ok = x_ok();
    }
    else unlock(dc->bitmap, &bits.d);
    x_unlock();
    return ok;
}

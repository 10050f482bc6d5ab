/* Stand-in for user32.dll (Windows' window manager calls) on an X display, for Show Me run with
 * Mono under Xvfb. A window handle is an X window id. A top-level is a child of the root; for a Mono
 * form its handle is the client window inside that frame, for any other X client the frame itself.
 * Foreground = the top-level holding the X input focus (under the pointer while focus follows it).
 * PrintWindow reads a window's own pixels through the Composite extension; a window's capture
 * affinity is kept in a property on its frame, so every process sees it. A layered window's
 * picture is a child window over the (shaped away) Mono window. Hooks and SendInput: hooks.c. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xcomposite.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/shape.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "win32.h"
#include "user32.h"

static Display *dpy;
static pthread_mutex_t xlock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static int xerr, depth;
static XErrorHandler prev;

/* errors on our connection are noted, everyone else's go to the handler that was there */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { xerr = e->error_code; return 0; }
    return prev ? prev(d, e) : 0;
}

static void redraw(Window w)
{
    Window root, parent, *kids;
    unsigned n;
    if (w != DefaultRootWindow(dpy)) XClearArea(dpy, w, 0, 0, 0, 0, True);
    if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) return;
    for (unsigned i = 0; i < n; i++) redraw(kids[i]);
    if (kids) XFree(kids);
}

/* Activation, which Windows does for a window that is shown and X leaves to a window manager: a
 * Mono form asks for it with a _NET_ACTIVE_WINDOW message to the root, and gets raised and focused
 * here when it is this process's. */
WINBOOL SetForegroundWindow(HWND h);

static void *desktop(void *unused)
{
    (void)unused;
    Display *d = XOpenDisplay(NULL);
    if (!d) return NULL;
    Atom active = XInternAtom(d, "_NET_ACTIVE_WINDOW", False);
    XSelectInput(d, DefaultRootWindow(d), SubstructureNotifyMask);
    for (;;)
    {
        XEvent e;
        XNextEvent(d, &e);
        if (e.type != ClientMessage || e.xclient.message_type != active) continue;
        Window w = e.xclient.window;
        if (x_lock())
        {
            int mine = pid_of(w) == getpid();
            x_unlock();
            if (mine) SetForegroundWindow(w);
        }
    }
    return NULL;
}

Display *x_lock(void)
{
    pthread_mutex_lock(&xlock);
    if (!dpy && !(dpy = XOpenDisplay(NULL))) { pthread_mutex_unlock(&xlock); return NULL; }
    if (depth++ == 0)
    {
        XErrorHandler old = XSetErrorHandler(on_error);
        if (old != on_error) prev = old;
        xerr = 0;
    }
    static int started;
    if (!started)
    {
        started = 1;
        pthread_t t;
        if (pthread_create(&t, NULL, desktop, NULL) == 0) pthread_detach(t);
        /* every top-level gets its own pixels, so a picture of one never holds another; windows
         * already there are asked to draw again, or what lay over them would stay in theirs */
        int ev, er;
        if (XCompositeQueryExtension(dpy, &ev, &er))
        {
            XCompositeRedirectSubwindows(dpy, DefaultRootWindow(dpy), CompositeRedirectAutomatic);
            redraw(DefaultRootWindow(dpy));
            XSync(dpy, False);
            xerr = 0;
        }
    }
    return dpy;
}

void x_unlock(void)
{
    if (--depth == 0) XFlush(dpy);
    pthread_mutex_unlock(&xlock);
}

/* true when the requests so far went through */
int x_ok(void)
{
    XSync(dpy, False);
    return !xerr;
}

static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

static Window parent_of(Window w)
{
    Window root, parent, *kids;
    unsigned n;
    if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return parent;
}

/* the child of the root that holds w; 0 for the root or a window that isn't there */
Window frame_of(Window w)
{
    Window root = DefaultRootWindow(dpy);
    for (int i = 0; w && w != root && i < 100; i++)
    {
        Window p = parent_of(w);
        if (p == root) return w;
        w = p;
    }
    return 0;
}

int pid_of(Window w)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    int pid = 0;
    if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
    {
        for (long i = 0; i < n; i++)
            if (XResGetClientPid(&ids[i]) > 0) pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    return pid;
}

static int is_mono(int pid)
{
    char path[64], exe[512];
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t n = readlink(path, exe, sizeof exe - 1);
    if (n <= 0) return 0;
    exe[n] = 0;
    char *base = strrchr(exe, '/');
    return strncmp(base ? base + 1 : exe, "mono", 4) == 0;
}

/* the handle a program knows a top-level by: a Mono form's client window, else the frame */
static Window handle_of(Window frame)
{
    if (!frame || !is_mono(pid_of(frame))) return frame;
    Window root, parent, *kids, h = frame;
    unsigned n;
    if (XQueryTree(dpy, frame, &root, &parent, &kids, &n) && kids)
    {
        if (n > 0) h = kids[0];
        XFree(kids);
    }
    return h;
}

Window top_of(Window w) { return handle_of(frame_of(w)); }

/* the window whose rectangle and pixels stand for h: the frame for a top-level's handle */
static Window shown_as(Window h)
{
    Window f = frame_of(h);
    return f && handle_of(f) == h ? f : h;
}

static long prop_card(Window w, Atom a, long fallback)
{
    Atom type;
    int format;
    unsigned long n, left;
    unsigned char *data = NULL;
    long v = fallback;
    if (XGetWindowProperty(dpy, w, a, 0, 1, False, AnyPropertyType, &type, &format, &n, &left, &data) == Success
        && data && n > 0)
        v = format == 32 ? ((long *)data)[0] : fallback;
    if (data) XFree(data);
    return v;
}

long affinity_of(Window frame) { return prop_card(frame, atom("_WIN32_DISPLAY_AFFINITY"), 0); }

/* ---- the foreground window */

static Window under_pointer(void)
{
    Window root = DefaultRootWindow(dpy), r, child = 0;
    int rx, ry, x, y;
    unsigned m;
    XQueryPointer(dpy, root, &r, &child, &rx, &ry, &x, &y, &m);
    return child;
}

HWND GetForegroundWindow(void)
{
    if (!x_lock()) return 0;
    Window f = 0;
    int revert;
    XGetInputFocus(dpy, &f, &revert);
    if (f == PointerRoot || f == DefaultRootWindow(dpy)) f = under_pointer();
    HWND h = f ? top_of(f) : 0;
    x_unlock();
    return h;
}

WINBOOL SetForegroundWindow(HWND h)
{
    if (!x_lock()) return 0;
    Window f = frame_of(h);
    WINBOOL ok = 0;
    if (f)
    {
        XRaiseWindow(dpy, f);
        XSetInputFocus(dpy, f, RevertToPointerRoot, CurrentTime);
        ok = x_ok();
        raise_layered();            /* the guide's marks stay on top */
    }
    x_unlock();
    return ok;
}

/* ---- what a window is */

WINBOOL IsWindow(HWND h)
{
    if (!h || !x_lock()) return 0;
    XWindowAttributes a;
    WINBOOL ok = XGetWindowAttributes(dpy, h, &a) && x_ok();
    x_unlock();
    return ok;
}

/* minimised: the frame says so through WM_STATE or _NET_WM_STATE_HIDDEN */
WINBOOL IsIconic(HWND h)
{
    if (!h || !x_lock()) return 0;
    Window f = frame_of(h);
    WINBOOL iconic = 0;
    if (f)
    {
        iconic = prop_card(f, atom("WM_STATE"), 1) == IconicState;
        Atom type, hidden = atom("_NET_WM_STATE_HIDDEN");
        int format;
        unsigned long n = 0, left;
        unsigned char *data = NULL;
        if (XGetWindowProperty(dpy, f, atom("_NET_WM_STATE"), 0, 64, False, XA_ATOM, &type, &format, &n, &left,
            &data) == Success && data)
        {
            for (unsigned long i = 0; i < n; i++)
                if (((Atom *)data)[i] == hidden) iconic = 1;
            XFree(data);
        }
    }
    x_unlock();
    return iconic;
}

WINBOOL GetWindowRect(HWND h, RECT *r)
{
    if (!h || !r || !x_lock()) return 0;
    Window w = shown_as(h), child;
    XWindowAttributes a;
    int x = 0, y = 0;
    WINBOOL ok = XGetWindowAttributes(dpy, w, &a)
        && XTranslateCoordinates(dpy, w, DefaultRootWindow(dpy), -a.border_width, -a.border_width, &x, &y, &child)
        && x_ok();
    if (ok)
    {
        r->left = x; r->top = y;
        r->right = x + a.width + 2 * a.border_width;
        r->bottom = y + a.height + 2 * a.border_width;
    }
    x_unlock();
    return ok;
}

DWORD GetWindowThreadProcessId(HWND h, DWORD *pid)
{
    if (pid) *pid = 0;
    if (!h || !x_lock()) return 0;
    int p = pid_of(h);
    x_unlock();
    if (pid) *pid = p;
    return p;       /* no threads to tell apart here: the process id stands for its thread */
}

/* ---- titles: _NET_WM_NAME, else WM_NAME, on the window or (a Mono window's inner one) its parent */

static char *name_of(Window w)
{
    Atom utf8 = atom("UTF8_STRING"), type;
    int format;
    unsigned long n, left;
    unsigned char *data = NULL;
    char *name = NULL, *s = NULL;
    if (XGetWindowProperty(dpy, w, atom("_NET_WM_NAME"), 0, 4096, False, utf8, &type, &format, &n, &left, &data)
        == Success && data && type == utf8)
        s = strdup((char *)data);
    else if (XFetchName(dpy, w, &name) && name)
        s = strdup(name);
    if (data) XFree(data);
    if (name) XFree(name);
    return s;
}

static char *title_of(Window h)
{
    char *s = name_of(h);
    Window p = s ? 0 : parent_of(h);
    if (p && p != DefaultRootWindow(dpy)) s = name_of(p);
    return s ? s : strdup("");
}

/* UTF-8 to UTF-16, at most max units (surrogate pairs kept whole); returns the units written */
static int utf16(const char *s, uint16_t *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        int units = c >= 0x10000 ? 2 : 1;
        if (n + units > max) break;
        if (out)
        {
            if (units == 2) { c -= 0x10000; out[n] = 0xD800 | (c >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            else out[n] = c;
        }
        n += units;
    }
    return n;
}

int GetWindowTextW(HWND h, uint16_t *buf, int max)
{
    if (!buf || max <= 0) return 0;
    buf[0] = 0;
    if (!h || !x_lock()) return 0;
    char *s = title_of(h);
    x_unlock();
    int n = utf16(s, buf, max - 1);
    buf[n] = 0;
    free(s);
    return n;
}

int GetWindowTextLengthW(HWND h)
{
    if (!h || !x_lock()) return 0;
    char *s = title_of(h);
    x_unlock();
    int n = utf16(s, NULL, 1 << 30);
    free(s);
    return n;
}

/* ---- where things are */

/* the deepest window under the point that takes clicks; a top-level as its handle */
HWND WindowFromPoint(POINT p)
{
    if (!x_lock()) return 0;
    Window root = DefaultRootWindow(dpy), w = root, child;
    int x, y;
    for (int i = 0; i < 100; i++)
    {
        if (!XTranslateCoordinates(dpy, root, w, p.x, p.y, &x, &y, &child) || !child) break;
        w = child;
    }
    HWND h = w == root ? 0 : frame_of(w) == w ? handle_of(w) : w;
    x_unlock();
    return h;
}

#define GA_PARENT 1
HWND GetAncestor(HWND h, UINT flags)
{
    if (!h || !x_lock()) return 0;
    HWND r = flags == GA_PARENT ? parent_of(h) : top_of(h);
    x_unlock();
    return r;
}

UINT GetDpiForWindow(HWND h) { (void)h; return 96; }

WINBOOL SetProcessDpiAwarenessContext(intptr_t context)
{
    (void)context;
    if (x_lock()) x_unlock();     /* connect now, so top-levels keep their own pixels from the start */
    return 1;
}

/* ---- capture */

#define WDA_MONITOR 1
#define WDA_EXCLUDEFROMCAPTURE 0x11

int excluded(long affinity) { return affinity == WDA_MONITOR || affinity == WDA_EXCLUDEFROMCAPTURE; }

/* only the process that owns a window may set it, as on Windows */
WINBOOL SetWindowDisplayAffinity(HWND h, DWORD affinity)
{
    if (affinity != 0 && !excluded(affinity)) return 0;
    if (!h || !x_lock()) return 0;
    Window f = frame_of(h);
    WINBOOL ok = 0;
    if (f && pid_of(f) == getpid())
    {
        long v = affinity;
        XChangeProperty(dpy, f, atom("_WIN32_DISPLAY_AFFINITY"), XA_CARDINAL, 32, PropModeReplace,
            (unsigned char *)&v, 1);
        ok = x_ok();
        if (ok) layered_shape(f);
    }
    x_unlock();
    return ok;
}

typedef int (*CreateFromScan0)(int, int, int, int, void *, void **);
typedef int (*DrawRect)(void *, void *, int, int, int, int);
typedef int (*Dispose)(void *);
typedef int (*ReleaseHdc)(void *, void *);
typedef int (*GetHdc)(void *, void **);

/* draws BGRA pixels (alpha 255) at 0,0 into the GpGraphics whose HDC this is; the Graphics is
 * busy while its HDC is out, so the HDC is handed back for the drawing and taken again after */
static int draw_into(void *graphics, int w, int h, uint32_t *px)
{
    CreateFromScan0 create = (CreateFromScan0)gdip("GdipCreateBitmapFromScan0");
    DrawRect draw = (DrawRect)gdip("GdipDrawImageRectI");
    Dispose dispose = (Dispose)gdip("GdipDisposeImage");
    ReleaseHdc release = (ReleaseHdc)gdip("GdipReleaseDC");
    GetHdc get = (GetHdc)gdip("GdipGetDC");
    void *bmp = NULL, *again = NULL;
    if (!create || !draw || !dispose || !release || !get || release(graphics, graphics) != 0) return 0;
    int ok = create(w, h, w * 4, PixelFormat32bppARGB, px, &bmp) == 0 && draw(graphics, bmp, 0, 0, w, h) == 0;
    if (bmp) dispose(bmp);
    return get(graphics, &again) == 0 && again == graphics && ok;
}

/* The window's own pixels, whatever lies over it, into the Graphics behind hdc. A window kept out
 * of capture comes out black. */
WINBOOL PrintWindow(HWND h, void *hdc, UINT flags)
{
    (void)flags;
    if (!h || !hdc || ((DC *)hdc)->magic == DC_MAGIC || !x_lock()) return 0;
    Window w = shown_as(h), f = frame_of(h), child;
    XWindowAttributes a, fa;
    int x = 0, y = 0;
    WINBOOL ok = 0;
    uint32_t *px = NULL;
    if (f && XGetWindowAttributes(dpy, w, &a) && XGetWindowAttributes(dpy, f, &fa) && x_ok()
        && fa.map_state == IsViewable && a.width > 0 && a.height > 0)
    {
        XTranslateCoordinates(dpy, w, f, -a.border_width, -a.border_width, &x, &y, &child);
        int W = a.width + 2 * a.border_width, H = a.height + 2 * a.border_width;
        px = calloc((size_t)W * H, 4);
        if (excluded(affinity_of(f)))
        {
            for (int i = 0; i < W * H; i++) px[i] = 0xFF000000;
            ok = 1;
        }
        else
        {
            Pixmap pm = XCompositeNameWindowPixmap(dpy, f);
            XImage *img = x_ok()
                ? XGetImage(dpy, pm, x + fa.border_width, y + fa.border_width, W, H, AllPlanes, ZPixmap) : NULL;
            if (img)
            {
                Visual *v = fa.visual;
                for (int j = 0; j < H; j++)
                    for (int i = 0; i < W; i++)
                    {
                        unsigned long p = XGetPixel(img, i, j);
                        uint32_t r = (p & v->red_mask) * 255 / v->red_mask;
                        uint32_t g = (p & v->green_mask) * 255 / v->green_mask;
                        uint32_t b = (p & v->blue_mask) * 255 / v->blue_mask;
                        px[j * W + i] = 0xFF000000 | r << 16 | g << 8 | b;
                    }
                XDestroyImage(img);
                ok = 1;
            }
            XFreePixmap(dpy, pm);
            x_ok();
        }
        x_unlock();
        if (ok) ok = draw_into(hdc, W, H, px);
        free(px);
        return ok;
    }
    x_unlock();
    return 0;
}

/* ---- DCs: a screen DC is a DC with nothing selected */

void *GetDC(HWND h)
{
    (void)h;
    DC *dc = calloc(1, sizeof(DC));
    dc->magic = DC_MAGIC;
    return dc;
}

int ReleaseDC(HWND h, void *dc)
{
    (void)h;
    if (!dc || ((DC *)dc)->magic != DC_MAGIC) return 0;
    ((DC *)dc)->magic = 0;
    free(dc);
    return 1;
}

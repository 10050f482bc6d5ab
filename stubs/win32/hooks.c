/* Stand-in for user32's low-level keyboard and mouse hooks and SendInput on an X display.
 * The hooks see every key, button and pointer move the X server handles (RECORD extension). Input
 * that SendInput made carries the injected flag: SendInput sets a root property (_WIN32_INJECTORS)
 * before it sends through XTEST, and RECORD shows, in order, which connection set it and which sent
 * each XTEST request, so a hook can tell it from anyone else's: xdotool's, through XTEST or a
 * pointer warp, is the person here. Windows calls a low-level hook on the thread that installed
 * it, from that thread's message loop; Mono's WinForms has no Win32 message loop, so here the hooks
 * are called one event at a time, in order, on a thread of this library: a hook hands its work over
 * to the UI thread itself (BeginInvoke). Presses and clicks reach the hooks before any window does
 * (see hold below). */
#include <X11/Xlib.h>
#include <X11/Xlibint.h>
#include <X11/Xproto.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/xtestproto.h>
#include <xcb/xcb.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "win32.h"
#include "user32.h"

#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14
#define LLKHF_EXTENDED 0x01
#define LLKHF_INJECTED 0x10
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define LLMHF_INJECTED 0x01

typedef LRESULT (*HOOKPROC)(int, WPARAM, LPARAM);
typedef struct Hook { int type; HOOKPROC proc; struct Hook *next; } Hook;
typedef struct { DWORD vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; DWORD data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { int32_t dx, dy; DWORD data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; DWORD flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static Hook *hooks;
static pthread_mutex_t hlock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static int recording;           /* 0 not yet, 1 starting, 2 on, -1 can't */
static int xtest;               /* XTEST's major opcode */
static int alt, ctrl;           /* of the recording thread */
static DWORD vk_of_code[256];

/* ---- virtual-key codes and X keysyms */

static const struct { KeySym sym; DWORD vk; } keys[] = {
    { XK_BackSpace, 0x08 }, { XK_Tab, 0x09 }, { XK_Return, 0x0D }, { XK_KP_Enter, 0x0D },
    { XK_Pause, 0x13 }, { XK_Caps_Lock, 0x14 }, { XK_Escape, 0x1B }, { XK_space, 0x20 },
    { XK_Prior, 0x21 }, { XK_Next, 0x22 }, { XK_End, 0x23 }, { XK_Home, 0x24 }, { XK_Left, 0x25 },
    { XK_Up, 0x26 }, { XK_Right, 0x27 }, { XK_Down, 0x28 }, { XK_Print, 0x2C }, { XK_Insert, 0x2D },
    { XK_Delete, 0x2E }, { XK_Super_L, 0x5B }, { XK_Super_R, 0x5C }, { XK_Menu, 0x5D },
    { XK_KP_Multiply, 0x6A }, { XK_KP_Add, 0x6B }, { XK_KP_Subtract, 0x6D }, { XK_KP_Decimal, 0x6E },
    { XK_KP_Divide, 0x6F }, { XK_Num_Lock, 0x90 }, { XK_Scroll_Lock, 0x91 },
    { XK_Shift_L, 0xA0 }, { XK_Shift_R, 0xA1 }, { XK_Control_L, 0xA2 }, { XK_Control_R, 0xA3 },
    { XK_Alt_L, 0xA4 }, { XK_Alt_R, 0xA5 }, { XK_ISO_Level3_Shift, 0xA5 },
    { XK_semicolon, 0xBA }, { XK_equal, 0xBB }, { XK_comma, 0xBC }, { XK_minus, 0xBD },
    { XK_period, 0xBE }, { XK_slash, 0xBF }, { XK_grave, 0xC0 }, { XK_bracketleft, 0xDB },
    { XK_backslash, 0xDC }, { XK_bracketright, 0xDD }, { XK_apostrophe, 0xDE },
};

static DWORD vk_of_sym(KeySym s)
{
    if (s >= XK_a && s <= XK_z) return 'A' + (s - XK_a);
    if ((s >= XK_A && s <= XK_Z) || (s >= XK_0 && s <= XK_9)) return s;
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (s - XK_F1);
    if (s >= XK_KP_0 && s <= XK_KP_9) return 0x60 + (s - XK_KP_0);
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].sym == s) return keys[i].vk;
    return 0;
}

static KeySym sym_of_vk(DWORD vk)
{
    if (vk == 0x10) vk = 0xA0;          /* VK_SHIFT, VK_CONTROL, VK_MENU: the left one */
    if (vk == 0x11) vk = 0xA2;
    if (vk == 0x12) vk = 0xA4;
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return vk;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].vk == vk) return keys[i].sym;
    return NoSymbol;
}

static int extended(DWORD vk, KeySym s)
{
    return vk == 0xA3 || vk == 0xA5 || (vk >= 0x21 && vk <= 0x28) || vk == 0x2D || vk == 0x2E
        || (vk >= 0x5B && vk <= 0x5D) || vk == 0x6F || vk == 0x90 || s == XK_KP_Enter;
}

/* ---- the hooks */

/* Events wait in a queue for a dispatching thread that ends once nothing has come for a moment:
 * running a hook makes a thread Mono's, and Mono at exit waits for its threads to end. */
typedef struct
{
    int type, xtype, xdetail;
    DWORD xtime;
    WPARAM msg;
    union { KBDLLHOOKSTRUCT k; MSLLHOOKSTRUCT m; } info;
} Event;
#define QUEUE 1024
static Event queue[QUEUE];
static int head, count, dispatching;    /* guarded by hlock */
/* the last presses dispatched: while the keyboard is frozen, later presses can reach the hooks
 * before hold has had the first one back */
static struct { int xtype, xdetail, swallow; DWORD xtime; } done[32];
static unsigned ndone;

static void *dispatch(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&hlock);
    for (;;)
    {
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_nsec += 200000000;
        if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
        while (count == 0)
            if (pthread_cond_timedwait(&changed, &hlock, &until) != 0 && count == 0)
            {
                dispatching = 0;
                pthread_mutex_unlock(&hlock);
                return NULL;
            }
        Event e = queue[head];
        head = (head + 1) % QUEUE;
        count--;
        HOOKPROC procs[32];
        int n = 0, swallow = 0;
        for (Hook *h = hooks; h && n < 32; h = h->next)
            if (h->type == e.type) procs[n++] = h->proc;
        pthread_mutex_unlock(&hlock);
        for (int i = 0; i < n; i++) swallow |= procs[i](0 /* HC_ACTION */, e.msg, (LPARAM)&e.info) != 0;
        pthread_mutex_lock(&hlock);
        if (e.xtype == KeyPress || e.xtype == ButtonPress || e.xtype == ButtonRelease)
        {
            unsigned i = ndone++ % 32;
            done[i].xtype = e.xtype; done[i].xdetail = e.xdetail; done[i].xtime = e.xtime; done[i].swallow = swallow;
            pthread_cond_broadcast(&changed);
        }
    }
}

static void call(int type, const xEvent *x, WPARAM msg, const void *info, size_t size)
{
    pthread_mutex_lock(&hlock);
    if (count < QUEUE)
    {
        Event *e = &queue[(head + count++) % QUEUE];
        e->type = type;
        e->xtype = x->u.u.type & 0x7F;
        e->xdetail = x->u.u.detail;
        e->xtime = x->u.keyButtonPointer.time;
        e->msg = msg;
        memcpy(&e->info, info, size);
    }
    pthread_cond_broadcast(&changed);
    pthread_t t;
    if (!dispatching && pthread_create(&t, NULL, dispatch, NULL) == 0)
    {
        pthread_detach(t);
        dispatching = 1;
    }
    pthread_mutex_unlock(&hlock);
}

/* ---- input reaches the hooks before any window. A key press is held (a passive grab on the root
 * that freezes the keyboard) until the hooks have had it, then let through, or dropped when a hook
 * answered non-zero. A click is held whole, press to release, then played to the windows again
 * through XTEST (the hooks don't see that again): a drag reaches a window only once it is done.
 * Only one process can hold these grabs: in any other the hooks get input alongside the windows.
 * Key releases and pointer moves are never held. */

static XID replayer;            /* the connection that plays clicks again */

static int hooked(int type)
{
    for (Hook *h = hooks; h; h = h->next)
        if (h->type == type) return 1;
    return 0;
}

/* the hooks' answer for a press they have had: 1 drop it, 0 let it through, -1 not had yet */
static int answer(int xtype, int xdetail, DWORD xtime)
{
    for (unsigned i = 0; i < 32 && i < ndone; i++)
    {
        unsigned j = (ndone - 1 - i) % 32;
        if (done[j].xtype == xtype && done[j].xdetail == xdetail && done[j].xtime == xtime) return done[j].swallow;
    }
    return -1;
}

/* waits (at most a second) until the hooks have had this event; true when one wants it dropped */
static int swallowed(int xtype, int xdetail, DWORD xtime)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 1;
    pthread_mutex_lock(&hlock);
    int type = xtype == KeyPress ? WH_KEYBOARD_LL : WH_MOUSE_LL;
    while (recording == 2 && hooked(type) && answer(xtype, xdetail, xtime) < 0)
        if (pthread_cond_timedwait(&changed, &hlock, &until) != 0) break;
    int r = answer(xtype, xdetail, xtime) > 0;
    pthread_mutex_unlock(&hlock);
    return r;
}

static void let_go(xcb_connection_t *c, xcb_window_t root)
{
    xcb_ungrab_key(c, XCB_GRAB_ANY, root, XCB_MOD_MASK_ANY);
    xcb_ungrab_button(c, XCB_BUTTON_INDEX_ANY, root, XCB_MOD_MASK_ANY);
}

static void *hold(void *unused)
{
    (void)unused;
    xcb_connection_t *c = xcb_connect(NULL, NULL);
    Display *play = XOpenDisplay(NULL);
    if (xcb_connection_has_error(c) || !play) return NULL;
    replayer = play->resource_base;
    xcb_window_t root = xcb_setup_roots_iterator(xcb_get_setup(c)).data->root;
    xcb_button_press_event_t click[16];     /* a click's presses and releases, as they came */
    int held = 0, wait = 0, clicks = 0, drop = 0;
    for (;;)
    {
        pthread_mutex_lock(&hlock);
        int want = hooks != NULL;
        pthread_mutex_unlock(&hlock);
        if (want && !held && wait-- <= 0)
        {
            xcb_generic_error_t *k = xcb_request_check(c, xcb_grab_key_checked(c, 1, root, XCB_MOD_MASK_ANY,
                XCB_GRAB_ANY, XCB_GRAB_MODE_ASYNC, XCB_GRAB_MODE_SYNC));
            xcb_generic_error_t *b = xcb_request_check(c, xcb_grab_button_checked(c, 0, root,
                XCB_EVENT_MASK_BUTTON_PRESS | XCB_EVENT_MASK_BUTTON_RELEASE, XCB_GRAB_MODE_SYNC,
                XCB_GRAB_MODE_ASYNC, XCB_NONE, XCB_NONE, XCB_BUTTON_INDEX_ANY, XCB_MOD_MASK_ANY));
            held = !k && !b;
            free(k);
            free(b);
            if (!held) let_go(c, root);     /* another process holds them: try again in a few seconds */
            if (!held) wait = 25;
        }
        else if (held && !want)
        {
            let_go(c, root);
            held = 0;
        }
        xcb_generic_event_t *e;
        while ((e = xcb_poll_for_event(c)))
        {
            int t = e->response_type & 0x7F;
            xcb_button_press_event_t *p = (xcb_button_press_event_t *)e;
            if (t == XCB_KEY_PRESS)
                xcb_allow_events(c, swallowed(t, p->detail, p->time) ? XCB_ALLOW_ASYNC_KEYBOARD
                    : XCB_ALLOW_REPLAY_KEYBOARD, p->time);
            else if (t == XCB_BUTTON_PRESS || t == XCB_BUTTON_RELEASE)
            {
                int s = swallowed(t, p->detail, p->time);
                if (clicks == 0) drop = s;
                if (clicks < 16) click[clicks++] = *p;
                int buttons = p->state & (XCB_BUTTON_MASK_1 | XCB_BUTTON_MASK_2 | XCB_BUTTON_MASK_3
                    | XCB_BUTTON_MASK_4 | XCB_BUTTON_MASK_5);
                int last = t == XCB_BUTTON_RELEASE && (buttons & ~(XCB_BUTTON_MASK_1 << (p->detail - 1))) == 0;
                xcb_allow_events(c, last ? XCB_ALLOW_ASYNC_POINTER : XCB_ALLOW_SYNC_POINTER, p->time);
                if (last && !drop)
                {
                    /* the grab is over: play the click to the windows, out of the grab's way */
                    xcb_ungrab_button(c, XCB_BUTTON_INDEX_ANY, root, XCB_MOD_MASK_ANY);
                    free(xcb_get_input_focus_reply(c, xcb_get_input_focus(c), NULL));
                    for (int i = 0; i < clicks; i++)
                    {
                        XTestFakeMotionEvent(play, -1, click[i].root_x, click[i].root_y, CurrentTime);
                        XTestFakeButtonEvent(play, click[i].detail,
                            (click[i].response_type & 0x7F) == XCB_BUTTON_PRESS, CurrentTime);
                    }
                    XSync(play, False);
                    xcb_grab_button(c, 0, root, XCB_EVENT_MASK_BUTTON_PRESS | XCB_EVENT_MASK_BUTTON_RELEASE,
                        XCB_GRAB_MODE_SYNC, XCB_GRAB_MODE_ASYNC, XCB_NONE, XCB_NONE, XCB_BUTTON_INDEX_ANY,
                        XCB_MOD_MASK_ANY);
                }
                if (last) clicks = 0;
            }
            free(e);
        }
        xcb_flush(c);
        if (xcb_connection_has_error(c)) return NULL;
        struct pollfd fd = { xcb_get_file_descriptor(c), POLLIN, 0 };
        poll(&fd, 1, 200);
    }
}

/* Which input a program sent, worked out in the order the server handled things: a connection
 * becomes a program's when it sets _WIN32_INJECTORS on the root (SendInput does, each time), and
 * stops being one when it closes. Each XTEST request waits here, with whose it was, for the event
 * it makes (a frozen keyboard can hold events back behind later requests). Record thread only. */
static Atom injectors;
static XID programs[64];
static struct { int xtype, detail, program; struct timespec at; } sent[64];
static int nprograms, nsent;

static int program(XID base)
{
    for (int i = 0; i < nprograms; i++)
        if (programs[i] == base) return 1;
    return 0;
}

static void request(int xtype, int detail, XID base)
{
    if (nsent == 64) memmove(sent, sent + 1, --nsent * sizeof sent[0]);
    sent[nsent].xtype = xtype;
    sent[nsent].detail = detail;
    sent[nsent].program = base == replayer ? -1 : program(base);
    clock_gettime(CLOCK_MONOTONIC, &sent[nsent++].at);
}

/* did a program's request make this event? 1 yes, 0 no, -1 it is a click played again (requests
 * whose event hasn't come within a second are forgotten) */
static int made_by_program(int xtype, int detail)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    while (nsent > 0 && now.tv_sec - sent[0].at.tv_sec > 1) memmove(sent, sent + 1, --nsent * sizeof sent[0]);
    for (int i = 0; i < nsent; i++)
        if (sent[i].xtype == xtype && (xtype == MotionNotify || sent[i].detail == detail))
        {
            int r = sent[i].program;
            memmove(sent + i, sent + i + 1, (--nsent - i) * sizeof sent[0]);
            return r;
        }
    return 0;   /* a device's */
}

static void deliver(const xEvent *e)
{
    int type = e->u.u.type & 0x7F, detail = e->u.u.detail;
    int injected = made_by_program(type, detail);
    DWORD time = e->u.keyButtonPointer.time;
    if (injected < 0) return;
    if (type == KeyPress || type == KeyRelease)
    {
        int up = type == KeyRelease;
        DWORD vk = vk_of_code[detail & 0xFF];
        if (vk == 0xA4 || vk == 0xA5) alt = !up;
        if (vk == 0xA2 || vk == 0xA3) ctrl = !up;
        KBDLLHOOKSTRUCT k = { vk, detail - 8,
            (extended(vk, 0) ? LLKHF_EXTENDED : 0) | (injected ? LLKHF_INJECTED : 0)
            | (alt ? LLKHF_ALTDOWN : 0) | (up ? LLKHF_UP : 0), time, 0 };
        int sys = vk == 0xA4 || vk == 0xA5 || (alt && !ctrl);
        call(WH_KEYBOARD_LL, e, sys ? (up ? 0x105 : 0x104) : (up ? 0x101 : 0x100), &k, sizeof k);
        return;
    }
    MSLLHOOKSTRUCT m = { { e->u.keyButtonPointer.rootX, e->u.keyButtonPointer.rootY }, 0,
        injected ? LLMHF_INJECTED : 0, time, 0 };
    WPARAM msg = 0x200;                                 /* WM_MOUSEMOVE */
    if (type == ButtonPress || type == ButtonRelease)
    {
        int up = type == ButtonRelease;
        switch (detail)
        {
        case 1: msg = up ? 0x202 : 0x201; break;        /* left */
        case 2: msg = up ? 0x208 : 0x207; break;        /* middle */
        case 3: msg = up ? 0x205 : 0x204; break;        /* right */
        case 4: case 5: case 6: case 7:                 /* wheels: one notch a press */
            if (up) return;
            msg = detail < 6 ? 0x20A : 0x20E;
            m.data = (uint32_t)(uint16_t)(int16_t)(detail == 4 || detail == 7 ? 120 : -120) << 16;
            break;
        default: msg = up ? 0x20C : 0x20B; m.data = (uint32_t)(detail == 8 ? 1 : 2) << 16;
        }
    }
    else if (type != MotionNotify) return;
    call(WH_MOUSE_LL, e, msg, &m, sizeof m);
}

static void on_record(XPointer unused, XRecordInterceptData *r)
{
    (void)unused;
    const unsigned char *p = r->data;
    if (r->category == XRecordStartOfData)
    {
        pthread_mutex_lock(&hlock);
        recording = 2;
        pthread_cond_broadcast(&changed);
        pthread_mutex_unlock(&hlock);
    }
    else if (r->category == XRecordFromClient && p && p[0] == xtest && p[1] == X_XTestFakeInput)
        request(p[4] & 0x7F, p[5], r->id_base);
    else if (r->category == XRecordFromClient && p && p[0] == X_WarpPointer)
        request(MotionNotify, 0, r->id_base);
    else if (r->category == XRecordFromClient && p && p[0] == X_ChangeProperty
        && ((const xChangePropertyReq *)p)->property == injectors && !program(r->id_base) && nprograms < 64)
        programs[nprograms++] = r->id_base;
    else if (r->category == XRecordClientDied)
    {
        for (int i = 0; i < nprograms; i++)
            if (programs[i] == r->id_base) programs[i--] = programs[--nprograms];
    }
    else if (r->category == XRecordFromServer && p)
        deliver((const xEvent *)p);
    XRecordFreeData(r);
}

static void *record(void *unused)
{
    (void)unused;
    Display *data = XOpenDisplay(NULL), *d = x_lock();
    XRecordContext ctx = 0;
    int ev, er, lo, hi;
    if (data && d && XQueryExtension(d, "XTEST", &xtest, &ev, &er) && XRecordQueryVersion(d, &lo, &hi))
    {
        XDisplayKeycodes(d, &lo, &hi);
        for (int k = lo; k <= hi && k < 256; k++) vk_of_code[k] = vk_of_sym(XkbKeycodeToKeysym(d, k, 0, 0));
        injectors = XInternAtom(d, "_WIN32_INJECTORS", False);
        XRecordRange *range[2] = { XRecordAllocRange(), XRecordAllocRange() };
        range[0]->device_events.first = KeyPress;
        range[0]->device_events.last = MotionNotify;
        range[0]->ext_requests.ext_major.first = range[0]->ext_requests.ext_major.last = xtest;
        range[0]->ext_requests.ext_minor.first = range[0]->ext_requests.ext_minor.last = X_XTestFakeInput;
        range[0]->core_requests.first = range[0]->core_requests.last = X_WarpPointer;
        range[1]->core_requests.first = range[1]->core_requests.last = X_ChangeProperty;
        range[1]->client_died = True;
        XRecordClientSpec all = XRecordAllClients;
        ctx = XRecordCreateContext(d, 0, &all, 1, range, 2);
        XFree(range[0]);
        XFree(range[1]);
        if (!x_ok()) ctx = 0;
    }
    if (d) x_unlock();
    if (ctx) XRecordEnableContext(data, ctx, on_record, NULL);     /* runs until the process ends */
    pthread_mutex_lock(&hlock);
    recording = -1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&hlock);
    return NULL;
}

void *SetWindowsHookExW(int type, HOOKPROC proc, void *module, DWORD thread)
{
    (void)module; (void)thread;
    if ((type != WH_KEYBOARD_LL && type != WH_MOUSE_LL) || !proc) return NULL;
    Hook *h = calloc(1, sizeof(Hook));
    h->type = type;
    h->proc = proc;
    pthread_mutex_lock(&hlock);
    if (recording == 0)
    {
        pthread_t t;
        recording = pthread_create(&t, NULL, record, NULL) == 0 ? 1 : -1;
        if (recording == 1) pthread_detach(t);
        if (recording == 1 && pthread_create(&t, NULL, hold, NULL) == 0) pthread_detach(t);
    }
    /* input sent after this returns must reach the hook: wait for the recording to start */
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 5;
    while (recording == 1 && pthread_cond_timedwait(&changed, &hlock, &until) == 0) { }
    if (recording == 2) { h->next = hooks; hooks = h; }
    else { free(h); h = NULL; }
    pthread_mutex_unlock(&hlock);
    return h;
}


WINBOOL UnhookWindowsHookEx(void *hook)
{
    WINBOOL found = 0;
    pthread_mutex_lock(&hlock);
    for (Hook **p = &hooks; *p; p = &(*p)->next)
        if (*p == hook) { *p = ((Hook *)hook)->next; free(hook); found = 1; break; }
    pthread_mutex_unlock(&hlock);
    return found;
}

LRESULT CallNextHookEx(void *hook, int code, WPARAM w, LPARAM l)
{
    (void)hook; (void)code; (void)w; (void)l;
    return 0;
}

/* ---- SendInput: through XTEST, after naming this connection as a program's */

#define MOUSEEVENTF_MOVE 0x0001
#define MOUSEEVENTF_WHEEL 0x0800
#define MOUSEEVENTF_HWHEEL 0x1000
#define MOUSEEVENTF_ABSOLUTE 0x8000
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4
#define KEYEVENTF_SCANCODE 0x8

UINT SendInput(UINT n, const void *inputs, int size)
{
    if (!inputs || size < (int)sizeof(INPUT)) return 0;
    Display *d = x_lock();
    if (!d) return 0;
    long me = getpid();
    XChangeProperty(d, DefaultRootWindow(d), XInternAtom(d, "_WIN32_INJECTORS", False), XA_CARDINAL, 32,
        PropModeReplace, (unsigned char *)&me, 1);
    static const struct { DWORD flag; int button, press; } buttons[] = {
        { 0x02, 1, 1 }, { 0x04, 1, 0 }, { 0x08, 3, 1 }, { 0x10, 3, 0 }, { 0x20, 2, 1 }, { 0x40, 2, 0 },
        { 0x80, 8, 1 }, { 0x100, 8, 0 } };
    UINT sent = 0;
    for (UINT i = 0; i < n; i++)
    {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (in->type == 0)
        {
            const MOUSEINPUT *m = &in->u.mi;
            if (m->flags & MOUSEEVENTF_MOVE)
            {
                if (m->flags & MOUSEEVENTF_ABSOLUTE)
                    XTestFakeMotionEvent(d, -1, (int)((int64_t)m->dx * DisplayWidth(d, DefaultScreen(d)) / 65536),
                        (int)((int64_t)m->dy * DisplayHeight(d, DefaultScreen(d)) / 65536), CurrentTime);
                else
                    XTestFakeRelativeMotionEvent(d, m->dx, m->dy, CurrentTime);
            }
            for (size_t b = 0; b < sizeof buttons / sizeof buttons[0]; b++)
                if (m->flags & buttons[b].flag)
                    XTestFakeButtonEvent(d, buttons[b].button + (buttons[b].button == 8 && m->data == 2),
                        buttons[b].press, CurrentTime);
            if (m->flags & (MOUSEEVENTF_WHEEL | MOUSEEVENTF_HWHEEL))
            {
                int delta = (int32_t)m->data, button = m->flags & MOUSEEVENTF_WHEEL
                    ? (delta > 0 ? 4 : 5) : (delta > 0 ? 7 : 6);
                for (int notch = 0; notch < (abs(delta) + 119) / 120; notch++)
                {
                    XTestFakeButtonEvent(d, button, True, CurrentTime);
                    XTestFakeButtonEvent(d, button, False, CurrentTime);
                }
            }
            sent++;
        }
        else if (in->type == 1)
        {
            const KEYBDINPUT *k = &in->u.ki;
            KeyCode code = k->flags & KEYEVENTF_SCANCODE ? k->scan + 8
                : XKeysymToKeycode(d, k->flags & KEYEVENTF_UNICODE
                    ? (k->scan < 0x100 ? (KeySym)k->scan : 0x1000000 | k->scan) : sym_of_vk(k->vk));
            if (!code) continue;
            XTestFakeKeyEvent(d, code, !(k->flags & KEYEVENTF_KEYUP), CurrentTime);
            sent++;
        }
    }
    if (!x_ok()) sent = 0;
    x_unlock();
    return sent;
}

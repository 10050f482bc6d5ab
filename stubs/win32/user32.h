/* Stand-in for user32's insides: what user32.c, layered.c and hooks.c share (not exported). */
#ifndef USER32_STANDIN_H
#define USER32_STANDIN_H

#include <X11/Xlib.h>

#pragma GCC visibility push(hidden)
Display *x_lock(void);          /* the process's X connection, locked; NULL without a display */
void x_unlock(void);
int x_ok(void);                 /* syncs: true when no request since x_lock failed */
Window frame_of(Window w);
Window top_of(Window w);
int pid_of(Window w);
long affinity_of(Window frame);
int excluded(long affinity);
void layered_shape(Window frame);
void raise_layered(void);
#pragma GCC visibility pop

#endif

/* Stand-in for the Windows headers the Win32 stand-ins need (user32, gdi32, dwmapi, kernel32 over
 * Xlib): the few Windows types they use, the memory DC that gdi32 makes and user32 reads, and the
 * libgdiplus calls (Mono's System.Drawing: an HDC from Graphics.GetHdc is a GpGraphics*, an HBITMAP
 * from Bitmap.GetHbitmap is a GpBitmap*). */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <stdint.h>
#include <dlfcn.h>

typedef int WINBOOL;
typedef uint32_t DWORD, UINT;
typedef uintptr_t HWND, WPARAM;
typedef intptr_t LPARAM, LRESULT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* a memory DC: just the bitmap selected into it */
#define DC_MAGIC 0x57334443u
typedef struct { uint32_t magic; void *bitmap; } DC;

/* libgdiplus, the one Mono has loaded */
static inline void *gdip(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_NOLOAD);
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_NOW);
    return lib ? dlsym(lib, name) : 0;
}

/* GDI+'s BitmapData (libgdiplus reads only these fields from the caller) */
typedef struct { UINT width, height; int32_t stride; int32_t format; void *scan0; uintptr_t reserved; } BitmapData;
#define PixelFormat32bppARGB 0x26200A

#endif

/* Stand-in for the kernel32.dll calls Show Me makes that Mono does not answer itself: a process
 * here already writes to the terminal that started it, and a module handle is only ever passed on. */
#include <stdint.h>
#include <dlfcn.h>

int AttachConsole(int32_t pid) { (void)pid; return 1; }

/* every module asked for is taken as loaded: the handle is the program's own */
void *GetModuleHandleW(const void *name) { (void)name; return dlopen(0, RTLD_NOW); }

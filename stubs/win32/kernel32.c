/* Stand-in for Windows' kernel32.dll on Linux: the memory, library and path functions the viewer calls.
 * A local or global memory handle is the malloc'ed block itself (Mono's CoTaskMem and HGlobal blocks are
 * malloc'ed too); a library is a dlopen handle (Susie plug-ins are shared objects named *.spi). */
#include "win32.h"
#include <stdlib.h>
#include <string.h>
#include <malloc.h>
#include <dlfcn.h>

#define LMEM_ZEROINIT 0x40

void *LocalAlloc(uint32_t flags, uint32_t bytes)
{
	return flags & LMEM_ZEROINIT ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
}
void *LocalLock(void *h) { return h; }
BOOL LocalUnlock(void *h) { return FALSE; } /* the lock count is 0 again */
void *LocalFree(void *h) { free(h); return NULL; }
size_t LocalSize(void *h) { return h ? malloc_usable_size(h) : 0; }
void *GlobalLock(void *h) { return h; }
BOOL GlobalUnlock(void *h) { return FALSE; }
void *GlobalFree(void *h) { free(h); return NULL; }
void RtlMoveMemory(void *dst, const void *src, size_t n) { memmove(dst, src, n); }

void *LoadLibrary(const char *name) { return dlopen(name, RTLD_NOW | RTLD_LOCAL); }
void *LoadLibraryA(const char *name) __attribute__((alias("LoadLibrary")));
void *GetProcAddress(void *lib, const char *name) { return lib ? dlsym(lib, name) : NULL; }
BOOL FreeLibrary(void *lib) { return lib && dlclose(lib) == 0; }

/* Linux has no short names: the path comes back as it is. */
uint32_t GetShortPathName(const WCHAR *path, WCHAR *buf, uint32_t size)
{
	uint32_t n = 0;
	if (!path)
		return 0;
	while (path[n])
		n++;
	if (!buf || size <= n)
		return n + 1;
	memcpy(buf, path, (n + 1) * sizeof(WCHAR));
	return n;
}
uint32_t GetShortPathNameW(const WCHAR *, WCHAR *, uint32_t) __attribute__((alias("GetShortPathName")));

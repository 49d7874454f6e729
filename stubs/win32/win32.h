/* Stand-in for the Windows SDK headers on Linux: the types and helpers the stand-ins for the Windows
 * DLLs (libwin32.so) share. */
#ifndef WIN32_H
#define WIN32_H
#include <stdint.h>
#include <stddef.h>

typedef int BOOL;
typedef uint16_t WCHAR; /* UTF-16, never wchar_t (4 bytes here) */
typedef void *HANDLE;
#define TRUE 1
#define FALSE 0

/* What a device context handle is: 0 when it is not one of gdi32.c's (e.g. a GpGraphics from Mono's
 * Graphics.GetHdc()), else one of these. */
enum { DC_DISPLAY = 1, DC_PRINTER, DC_MEMORY };
int win32_dc_kind(void *hdc);

/* Calls Win32Host.Call(hWnd, msg, wParam, lParam), the managed part (Win32Host.dll beside libwin32.so),
 * through Mono's embedding API; 0 when it cannot. */
intptr_t win32_host(void *hwnd, int msg, intptr_t wparam, intptr_t lparam);

#endif

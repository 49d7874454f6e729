/* Stand-in for Windows' user32.dll (SendMessage, monitors), uxtheme.dll, dwmapi.dll and winspool.drv on
 * Linux. Window work is done on the Windows Forms control behind a handle by Win32Host.Call, the managed
 * part (Win32Host.dll beside libwin32.so), reached through Mono's embedding API. One display; no
 * themes, no DWM attributes, no printers. */
#define _GNU_SOURCE
#include "win32.h"
#include <stdio.h>
#include <string.h>
#include <errno.h>
#include <dlfcn.h>
#include <pthread.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

intptr_t win32_host(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
	static void *domain, *method, *(*domain_get)(void), *(*open)(void *, const char *), *(*image)(void *);
	static void *(*klass)(void *, const char *, const char *), *(*get_method)(void *, const char *, int);
	static void *(*invoke)(void *, void *, void **, void **), *(*unbox)(void *);
	void *m, *r, *exc = NULL, *args[] = { &hwnd, &msg, &wparam, &lparam };
	pthread_mutex_lock(&lock);
	if (!unbox) {
#define S(v, n) (v = dlsym(RTLD_DEFAULT, n))
		if (!(S(domain_get, "mono_domain_get") && S(open, "mono_domain_assembly_open") && S(image, "mono_assembly_get_image") &&
		      S(klass, "mono_class_from_name") && S(get_method, "mono_class_get_method_from_name") &&
		      S(invoke, "mono_runtime_invoke") && S(unbox, "mono_object_unbox")))
			unbox = NULL;
#undef S
	}
	if (unbox && domain_get() != domain) { /* first call in this application domain */
		Dl_info info;
		char path[4096];
		void *a, *c;
		domain = domain_get();
		method = NULL;
		if (dladdr((void *)win32_host, &info) && info.dli_fname) {
			const char *slash = strrchr(info.dli_fname, '/');
			snprintf(path, sizeof path, "%.*sWin32Host.dll", slash ? (int)(slash - info.dli_fname + 1) : 0, info.dli_fname);
			if ((a = open(domain, path)) && (c = klass(image(a), "", "Win32Host")))
				method = get_method(c, "Call", 4);
		}
	}
	m = unbox ? method : NULL;
	pthread_mutex_unlock(&lock);
	if (!m || !(r = invoke(m, NULL, args, &exc)) || exc)
		return 0;
	return *(intptr_t *)unbox(r);
}

/* WM_GETTEXTLENGTH, EM_SETSEL, EM_REPLACESEL (lParam a UTF-8 string) ... on the control behind hWnd. */
intptr_t SendMessage(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
	return win32_host(hwnd, (int)msg, wparam, lparam);
}

static int monitor; /* the one display */
void *MonitorFromWindow(void *hwnd, uint32_t flags) { return &monitor; }

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; char device[32]; } MONITORINFOEXA;

/* The display's bounds and work area come from Mono's Screen (Win32Host.Call's message -1). */
BOOL GetMonitorInfo(void *hmon, MONITORINFOEXA *info)
{
	RECT r[2];
	if (hmon != &monitor || !info || info->size < 40 || !win32_host(NULL, -1, 0, (intptr_t)r))
		return FALSE;
	info->monitor = r[0];
	info->work = r[1];
	info->flags = 1; /* MONITORINFOF_PRIMARY */
	if (info->size >= sizeof *info)
		strcpy(info->device, "\\\\.\\DISPLAY1");
	return TRUE;
}
BOOL GetMonitorInfoA(void *, MONITORINFOEXA *) __attribute__((alias("GetMonitorInfo")));

/* uxtheme: no visual styles and no dark mode here. */
int SetWindowTheme(void *hwnd, const WCHAR *app, const WCHAR *ids) { return 0; }
void RefreshImmersiveColorPolicyState(void) __asm__("\"#104\"");
void RefreshImmersiveColorPolicyState(void) {}
BOOL AllowDarkModeForWindow(void *hwnd, BOOL allow) __asm__("\"#133\"");
BOOL AllowDarkModeForWindow(void *hwnd, BOOL allow) { return FALSE; }
int SetPreferredAppMode(int mode) __asm__("\"#135\"");
int SetPreferredAppMode(int mode)
{
	static int current;
	int old = current;
	current = mode;
	return old;
}

/* dwmapi: no attribute is known, as on a Windows 10 that lacks them. The program's first call with its
 * window (at start, before any paste) readies the managed part (WM_NULL). */
int DwmSetWindowAttribute(void *hwnd, uint32_t attr, const void *value, uint32_t size)
{
	win32_host(hwnd, 0, 0, 0);
	return (int)0x80070057; /* E_INVALIDARG */
}

/* winspool: no printer is known (GetLastError is errno under Mono). */
BOOL OpenPrinter(const WCHAR *name, void **printer, void *defaults)
{
	if (printer)
		*printer = NULL;
	errno = 1801; /* ERROR_INVALID_PRINTER_NAME */
	return FALSE;
}
BOOL OpenPrinterW(const WCHAR *, void **, void *) __attribute__((alias("OpenPrinter")));
BOOL GetPrinter(void *printer, uint32_t level, void *buf, uint32_t size, uint32_t *needed)
{
	if (needed)
		*needed = 0;
	errno = 6; /* ERROR_INVALID_HANDLE */
	return FALSE;
}
BOOL GetPrinterW(void *, uint32_t, void *, uint32_t, uint32_t *) __attribute__((alias("GetPrinter")));
BOOL ClosePrinter(void *printer)
{
	errno = 6;
	return FALSE;
}

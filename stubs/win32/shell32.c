/* Stand-in for Windows' shell32.dll and shlwapi.dll on Linux: the shell namespace over the file
   system. IShellFolder, IEnumIDList and IStream are COM objects with C vtables; an ID list (PIDL)
   holds a path's parts (SHITEMID: USHORT cb, the UTF-8 name, NUL), the desktop is "/". Also the
   ID-list helpers, SHGetPathFromIDListW, StrRetToBSTR (a BSTR as Mono lays it out and frees it) and
   CommandLineToArgvW. UTF-16 strings are WCHAR (uint16_t). */
#include "win32.h"
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define OLE_GUID(x) { x, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
static const GUID IID_IUnknown = OLE_GUID(0), IID_IShellFolder = OLE_GUID(0x000214E6),
	IID_IEnumIDList = OLE_GUID(0x000214F2), IID_IStream = OLE_GUID(0x0000000C),
	IID_ISequentialStream = { 0x0C733A30, 0x2A1C, 0x11CE, { 0xAD, 0xE5, 0x00, 0xAA, 0x00, 0x44, 0x77, 0x3D } };
enum { SFGAO_STREAM = 0x400000, SFGAO_FILESYSANCESTOR = 0x10000000, SFGAO_FOLDER = 0x20000000,
	SFGAO_FILESYSTEM = 0x40000000, SHCONTF_FOLDERS = 0x20, SHCONTF_NONFOLDERS = 0x40,
	SHCONTF_INCLUDEHIDDEN = 0x80, SHGDN_INFOLDER = 1, STRRET_WSTR = 0 };

/* STRRET: the type, then the union, which its pointer aligns (at 8 in a 64-bit process). */
typedef struct { uint32_t uType; union { WCHAR *pOleStr; uint32_t uOffset; char cStr[260]; }; } STRRET;

/* One layout for the three objects: a folder (path), an enumerator (names, pos), a stream (fd). */
typedef struct {
	void **vt;
	int refs;
	const GUID *iid, *iid2;
	char *path, **names;
	int count, pos, fd;
} Obj;

static HRESULT fail(void) {
	return errno == ENOENT ? (HRESULT)0x80070002 : errno == ENOTDIR ? (HRESULT)0x80070003
		: errno == EACCES ? (HRESULT)0x80070005 : E_FAIL;
}

static int same(const GUID *a, const GUID *b) { return b && !memcmp(a, b, sizeof(GUID)); }

/* ---- UTF-8 <-> UTF-16 ---- */
static size_t len16(const WCHAR *w) {
	size_t n = 0;
	while (w[n]) n++;
	return n;
}

static WCHAR *to16(const char *s) {
	const unsigned char *p = (const unsigned char *)s;
	WCHAR *w = malloc((strlen(s) + 1) * 2), *d = w;
	while (*p) {
		uint32_t c = *p++, k = 0;
		if (c >= 0xF8 || (c >= 0x80 && c < 0xC0)) c = 0xFFFD;
		else if (c >= 0xF0) c &= 7, k = 3;
		else if (c >= 0xE0) c &= 15, k = 2;
		else if (c >= 0xC0) c &= 31, k = 1;
		for (; k && (*p & 0xC0) == 0x80; k--) c = c << 6 | (*p++ & 0x3F);
		if (k || c > 0x10FFFF) c = 0xFFFD;
		if (c >= 0x10000) *d++ = 0xD7C0 + (c >> 10), *d++ = 0xDC00 | (c & 0x3FF);
		else *d++ = c;
	}
	*d = 0;
	return w;
}

static char *to8(const WCHAR *w) {
	char *s = malloc(len16(w) * 3 + 1), *d = s;
	for (; *w; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
		if (c < 0x80) *d++ = c;
		else {
			int k = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			*d++ = 0xFF << (7 - k) | c >> 6 * k;
			while (k--) *d++ = 0x80 | (c >> 6 * k & 0x3F);
		}
	}
	*d = 0;
	return s;
}

/* ---- ID lists ---- */
static unsigned cb(const uint8_t *p) { return p[0] | p[1] << 8; }

static size_t pidl_size(const uint8_t *p) {
	size_t n = 2;
	for (; cb(p); p += cb(p)) n += cb(p);
	return n;
}

/* The folder's path joined with the ID list's parts. */
static char *join(const char *base, const uint8_t *p) {
	size_t n = strlen(base);
	char *s = malloc(n + (p ? pidl_size(p) : 0) + 2), *d = s + n;
	strcpy(s, base);
	if (d > s && d[-1] == '/') *--d = 0;
	for (; p && cb(p); p += cb(p)) *d++ = '/', d = stpcpy(d, (const char *)p + 2);
	if (d == s) *d++ = '/';
	*d = 0;
	return s;
}

/* Writes one item (cb, the name, NUL) at d and the list terminator after it; returns the terminator. */
static uint8_t *append(uint8_t *d, const char *name, size_t n) {
	d[0] = (n + 3) & 0xFF, d[1] = (n + 3) >> 8;
	memcpy(d + 2, name, n);
	d[n + 2] = 0;
	d += n + 3;
	d[0] = d[1] = 0;
	return d;
}

uint8_t *ILFindLastID(uint8_t *p) {
	uint8_t *last = p;
	for (; p && cb(p); p += cb(p)) last = p;
	return last;
}

BOOL ILRemoveLastID(uint8_t *p) {
	if (!p || !cb(p)) return 0;
	p = ILFindLastID(p);
	p[0] = p[1] = 0;
	return 1;
}

uint8_t *ILClone(const uint8_t *p) {
	if (!p) return NULL;
	size_t n = pidl_size(p);
	return memcpy(malloc(n), p, n);
}

uint8_t *ILCombine(const uint8_t *a, const uint8_t *b) {
	if (!a && !b) return NULL;
	size_t na = a ? pidl_size(a) - 2 : 0, nb = b ? pidl_size(b) : 2;
	uint8_t *r = malloc(na + nb);
	if (a) memcpy(r, a, na);
	if (b) memcpy(r + na, b, nb);
	else r[na] = r[na + 1] = 0;
	return r;
}

void ILFree(void *p) { free(p); }

BOOL SHGetPathFromIDListW(const uint8_t *p, WCHAR *out) {
	if (!p || !out) return 0;
	char *s = join("/", p);
	WCHAR *w = to16(s);
	size_t n = len16(w);
	if (n < 4096) memcpy(out, w, (n + 1) * 2);
	else out[0] = 0;
	free(s);
	free(w);
	return n < 4096;
}

/* ---- COM objects ---- */
static uint32_t AddRef(Obj *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Obj *o) {
	int n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
	if (n) return n;
	free(o->path);
	for (int i = 0; i < o->count; i++) free(o->names[i]);
	free(o->names);
	if (o->fd > 0) close(o->fd);
	free(o);
	return 0;
}

static HRESULT QueryInterface(Obj *o, const GUID *iid, void **out) {
	if (!out) return E_POINTER;
	*out = NULL;
	if (!same(iid, &IID_IUnknown) && !same(iid, o->iid) && !same(iid, o->iid2)) return E_NOINTERFACE;
	AddRef(o);
	*out = o;
	return S_OK;
}

static HRESULT NotImpl(void) { return E_NOTIMPL; }

static Obj *make(void **vt, const GUID *iid, const GUID *iid2) {
	Obj *o = calloc(1, sizeof(Obj));
	o->vt = vt, o->refs = 1, o->iid = iid, o->iid2 = iid2;
	return o;
}

static uint32_t attributes(const struct stat *st) {
	return SFGAO_FILESYSTEM | (S_ISDIR(st->st_mode) ? SFGAO_FOLDER | SFGAO_FILESYSANCESTOR : SFGAO_STREAM);
}

/* Windows' order of names: ignoring case first. */
static int compare_names(const char *a, const char *b) {
	int r = strcasecmp(a, b);
	return r ? r : strcmp(a, b);
}

static int sort_names(const void *a, const void *b) { return compare_names(*(char **)a, *(char **)b); }

/* IEnumIDList */
static HRESULT EnumNext(Obj *o, uint32_t count, uint8_t **items, uint32_t *fetched) {
	uint32_t i = 0;
	for (; i < count && o->pos < o->count; i++, o->pos++) {
		const char *name = o->names[o->pos];
		size_t n = strlen(name);
		append(items[i] = malloc(n + 5), name, n);
	}
	if (fetched) *fetched = i;
	return i == count ? S_OK : S_FALSE;
}

static HRESULT EnumSkip(Obj *o, uint32_t count) {
	int left = o->count - o->pos;
	o->pos += count < (uint32_t)left ? (int)count : left;
	return count <= (uint32_t)left ? S_OK : S_FALSE;
}

static HRESULT EnumReset(Obj *o) {
	o->pos = 0;
	return S_OK;
}

static void *enum_vt[] = { QueryInterface, AddRef, Release, EnumNext, EnumSkip, EnumReset, NotImpl };

/* IStream (read only) */
typedef struct {
	WCHAR *name;
	uint32_t type;
	uint64_t size, mtime, ctime, atime;
	uint32_t mode, locks;
	GUID clsid;
	uint32_t bits, reserved;
} STATSTG;

static HRESULT StreamRead(Obj *o, uint8_t *buffer, uint32_t count, uint32_t *done) {
	uint32_t total = 0;
	ssize_t n = 0;
	while (total < count && (n = read(o->fd, buffer + total, count - total)) > 0) total += n;
	if (done) *done = total;
	return n < 0 ? (HRESULT)0x8003001E /* STG_E_READFAULT */ : S_OK;
}

static uint64_t filetime(struct timespec t) {
	return ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000 + t.tv_nsec / 100;
}

static HRESULT StreamStat(Obj *o, STATSTG *s, uint32_t flags) {
	struct stat st;
	if (fstat(o->fd, &st)) return fail();
	memset(s, 0, sizeof *s);
	s->type = 2; /* STGTY_STREAM */
	s->size = st.st_size;
	s->mtime = filetime(st.st_mtim), s->ctime = filetime(st.st_ctim), s->atime = filetime(st.st_atim);
	if (!(flags & 1)) s->name = to16(strrchr(o->path, '/') + 1); /* STATFLAG_NONAME not set */
	return S_OK;
}

static void *stream_vt[] = { QueryInterface, AddRef, Release, StreamRead, NotImpl, NotImpl, NotImpl,
	NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, StreamStat, NotImpl };

/* IShellFolder */
static void *folder_vt[13];

static Obj *folder(char *path) {
	Obj *o = make(folder_vt, &IID_IShellFolder, NULL);
	o->path = path;
	return o;
}

static HRESULT ParseDisplayName(Obj *o, void *hwnd, void *bind, const WCHAR *name, uint32_t *eaten,
	uint8_t **result, uint32_t *attrs) {
	if (!name || !result) return E_INVALIDARG;
	char *s = to8(name), *part, *save = NULL;
	uint8_t *p = malloc(strlen(s) * 4 + 8), *end = p;
	end[0] = end[1] = 0;
	for (part = strtok_r(s, "/", &save); part; part = strtok_r(NULL, "/", &save)) {
		if (!strcmp(part, "..")) {
			if (ILRemoveLastID(p)) end = p + pidl_size(p) - 2;
		} else if (strcmp(part, ".")) end = append(end, part, strlen(part));
	}
	free(s);
	s = join(o->path, p);
	struct stat st;
	int missing = stat(s, &st);
	HRESULT hr = missing ? fail() : S_OK;
	free(s);
	if (missing) {
		free(p);
		p = NULL;
	} else if (attrs) *attrs &= attributes(&st);
	if (eaten) *eaten = missing ? 0 : len16(name);
	*result = p;
	return hr;
}

static HRESULT EnumObjects(Obj *o, void *hwnd, uint32_t flags, Obj **result) {
	*result = NULL;
	DIR *dir = opendir(o->path);
	if (!dir) return fail();
	Obj *e = make(enum_vt, &IID_IEnumIDList, NULL);
	struct dirent *entry;
	struct stat st;
	int size = 0;
	while ((entry = readdir(dir))) {
		const char *name = entry->d_name;
		if (!strcmp(name, ".") || !strcmp(name, "..") || (name[0] == '.' && !(flags & SHCONTF_INCLUDEHIDDEN)))
			continue;
		char *full = malloc(strlen(o->path) + strlen(name) + 2);
		strcpy(stpcpy(stpcpy(full, o->path), o->path[1] ? "/" : ""), name);
		int ok = !stat(full, &st) && (flags & (S_ISDIR(st.st_mode) ? SHCONTF_FOLDERS : SHCONTF_NONFOLDERS));
		free(full);
		if (!ok) continue;
		if (e->count == size) e->names = realloc(e->names, (size = size * 2 + 16) * sizeof(char *));
		e->names[e->count++] = strdup(name);
	}
	closedir(dir);
	qsort(e->names, e->count, sizeof(char *), sort_names);
	*result = e;
	return S_OK;
}

static HRESULT BindToObject(Obj *o, const uint8_t *p, void *bind, const GUID *iid, Obj **result) {
	struct stat st;
	*result = NULL;
	if (!same(iid, &IID_IShellFolder) && !same(iid, &IID_IUnknown)) return E_NOINTERFACE;
	char *path = join(o->path, p);
	HRESULT hr = stat(path, &st) ? fail() : S_ISDIR(st.st_mode) ? S_OK : E_INVALIDARG;
	if (hr) free(path);
	else *result = folder(path);
	return hr;
}

static HRESULT BindToStorage(Obj *o, const uint8_t *p, void *bind, const GUID *iid, Obj **result) {
	struct stat st;
	*result = NULL;
	if (!same(iid, &IID_IStream) && !same(iid, &IID_ISequentialStream) && !same(iid, &IID_IUnknown))
		return E_NOINTERFACE;
	char *path = join(o->path, p);
	int fd = open(path, O_RDONLY | O_CLOEXEC);
	if (fd < 0 || fstat(fd, &st) || S_ISDIR(st.st_mode)) {
		HRESULT hr = fd < 0 ? fail() : E_INVALIDARG;
		if (fd >= 0) close(fd);
		free(path);
		return hr;
	}
	Obj *s = make(stream_vt, &IID_IStream, &IID_ISequentialStream);
	s->fd = fd, s->path = path;
	*result = s;
	return S_OK;
}

/* As Windows: the sign of the comparison in the low word of a success HRESULT. */
static HRESULT CompareIDs(Obj *o, intptr_t column, const uint8_t *a, const uint8_t *b) {
	int r = 0;
	for (; !r && cb(a) && cb(b); a += cb(a), b += cb(b)) r = compare_names((const char *)a + 2, (const char *)b + 2);
	if (!r) r = cb(a) ? 1 : cb(b) ? -1 : 0;
	return (uint16_t)(r < 0 ? -1 : r > 0);
}

static HRESULT GetAttributesOf(Obj *o, uint32_t count, const uint8_t **items, uint32_t *attrs) {
	uint32_t found = ~0u;
	struct stat st;
	for (uint32_t i = 0; i < count; i++) {
		char *path = join(o->path, items[i]);
		int missing = stat(path, &st);
		free(path);
		if (missing) return fail();
		found &= attributes(&st);
	}
	*attrs &= found;
	return S_OK;
}

static HRESULT GetDisplayNameOf(Obj *o, const uint8_t *p, uint32_t flags, STRRET *strret) {
	char *path = join(o->path, p), *last = strrchr(path, '/');
	strret->pOleStr = to16((flags & SHGDN_INFOLDER) && last[1] ? last + 1 : path);
	strret->uType = STRRET_WSTR;
	free(path);
	return S_OK;
}

static void *folder_vt[13] = { QueryInterface, AddRef, Release, ParseDisplayName, EnumObjects, BindToObject,
	BindToStorage, CompareIDs, NotImpl, GetAttributesOf, NotImpl, GetDisplayNameOf, NotImpl };

HRESULT SHGetDesktopFolder(Obj **result) {
	if (!result) return E_INVALIDARG;
	*result = folder(strdup("/"));
	return S_OK;
}

/* shlwapi: Mono's BSTR (Mono 6.8 on Linux) is the UTF-16 text after a 4-byte byte length, one
   malloc block starting at the length, freed with free(bstr - 4). The STRRET's string is freed. */
HRESULT StrRetToBSTR(STRRET *strret, const void *pidl, WCHAR **bstr) {
	WCHAR *text = strret->pOleStr;
	*bstr = NULL;
	if (strret->uType != STRRET_WSTR || !text) return E_INVALIDARG;
	uint32_t n = len16(text) * 2;
	uint8_t *b = malloc(4 + n + 2);
	memcpy(b, &n, 4);
	memcpy(b + 4, text, n + 2);
	free(text);
	*bstr = (WCHAR *)(b + 4);
	return S_OK;
}

/* Windows' rules: the program name ends at the next quote if it starts with one, else at blank;
   then 2n backslashes + quote give n backslashes and toggle quoting, 2n+1 give n and a literal
   quote, a quote right after a closing quote is literal. One block: the pointers, then the text. */
WCHAR **CommandLineToArgvW(const WCHAR *line, int *count) {
	if (!count) return NULL;
	size_t n = line ? len16(line) : 0;
	char exe[4096];
	WCHAR *program = NULL;
	if (!n) {
		ssize_t k = readlink("/proc/self/exe", exe, sizeof exe - 1);
		exe[k > 0 ? k : 0] = 0;
		line = program = to16(exe);
		n = len16(line) + 2;
	}
	size_t slots = n / 2 + 2;
	WCHAR **argv = malloc(slots * sizeof(WCHAR *) + (n + 2) * 2), *d = (WCHAR *)(argv + slots);
	const WCHAR *s = line;
	int argc = 0;
	argv[argc++] = d;
	if (program) d = (WCHAR *)memcpy(d, line, (len16(line) + 1) * 2) + len16(line), s += len16(line);
	else if (*s == '"') {
		while (*++s && *s != '"') *d++ = *s;
		if (*s) s++;
	} else
		while (*s && *s != ' ' && *s != '\t') *d++ = *s++;
	*d++ = 0;
	while (*s == ' ' || *s == '\t') s++;
	if (*s) argv[argc++] = d;
	unsigned backslashes = 0, quotes = 0;
	while (*s) {
		if ((*s == ' ' || *s == '\t') && !quotes) {
			*d++ = 0;
			backslashes = 0;
			while (*s == ' ' || *s == '\t') s++;
			if (*s) argv[argc++] = d;
		} else if (*s == '\\') {
			*d++ = *s++;
			backslashes++;
		} else if (*s == '"') {
			d -= backslashes / 2;
			if (backslashes & 1) d[-1] = '"';
			else quotes++;
			backslashes = 0;
			for (s++; *s == '"'; s++)
				if (++quotes == 3) *d++ = '"', quotes = 0;
			if (quotes == 2) quotes = 0;
		} else {
			*d++ = *s++;
			backslashes = 0;
		}
	}
	*d = 0;
	argv[argc] = NULL;
	*count = argc;
	free(program);
	return argv;
}

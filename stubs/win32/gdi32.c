/* Stand-in for Windows' gdi32.dll and msimg32.dll (and user32's GetDC/ReleaseDC) on Linux: device
 * contexts and bitmaps of its own with 32-bit BGRA pixels, SetDIBits converting DIBs, and blits. A blit
 * onto an HDC that is not one of its own draws onto the GpGraphics that Mono's Graphics.GetHdc() hands
 * out, through libgdiplus, as GDI draws onto the HDC GDI+ hands out on Windows. */
#define _GNU_SOURCE
#include "win32.h"
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <pthread.h>
#include <dlfcn.h>

enum { T_DC = 0x4443, T_BMP = 0x424d };
enum { BLACKONWHITE = 1, WHITEONBLACK, COLORONCOLOR, HALFTONE };
enum { ICM_OFF = 1, ICM_ON, ICM_QUERY, ICM_DONE_OUTSIDEDC };
#define SRCCOPY 0xcc0020
#define AC_SRC_ALPHA 1

typedef struct { int type, w, h, bpp, sel; uint32_t *px; } Bmp;
typedef struct { int type, kind, stretch, icm; Bmp *bmp; } Dc;
typedef struct { uint8_t op, flags, sca, format; } BLENDFUNCTION;
typedef struct { int32_t type, w, h, wbytes; uint16_t planes, bpp; void *bits; } BITMAP;

/* A memory DC starts with a 1x1 monochrome bitmap, as on Windows. */
static uint32_t stock_px;
static Bmp stock = { T_BMP, 1, 1, 1, 0, &stock_px };

/* The handles this library gave out, to tell them from foreign ones. */
static void **objs;
static int nobj, cap;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void *reg(void *o)
{
	pthread_mutex_lock(&lock);
	if (nobj == cap)
		objs = realloc(objs, (cap = cap * 2 + 16) * sizeof *objs);
	objs[nobj++] = o;
	pthread_mutex_unlock(&lock);
	return o;
}
static void *find(void *h, int type, int remove)
{
	void *r = NULL;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < nobj; i++)
		if (objs[i] == h && *(int *)h == type) {
			r = h;
			if (remove)
				objs[i] = objs[--nobj];
			break;
		}
	pthread_mutex_unlock(&lock);
	return r;
}
#define dc_of(h) ((Dc *)find(h, T_DC, 0))
static Bmp *bmp_of(void *h) { return h == &stock ? &stock : find(h, T_BMP, 0); }
int win32_dc_kind(void *hdc) { Dc *d = dc_of(hdc); return d ? d->kind : 0; }

static Dc *new_dc(int kind)
{
	Dc *d = calloc(1, sizeof *d);
	if (!d)
		return NULL;
	*d = (Dc){ T_DC, kind, BLACKONWHITE, ICM_OFF, kind == DC_MEMORY ? &stock : NULL };
	return reg(d);
}
static Bmp *new_bmp(int w, int h)
{
	Bmp *b = w > 0 && h > 0 ? calloc(1, sizeof *b) : NULL;
	if (b && !(b->px = calloc((size_t)w * h, 4))) {
		free(b);
		return NULL;
	}
	if (b)
		*b = (Bmp){ T_BMP, w, h, 32, 0, b->px };
	return b ? reg(b) : NULL;
}

void *GetDC(void *hwnd) { return new_dc(DC_DISPLAY); }
void *CreateCompatibleDC(void *hdc) { return new_dc(DC_MEMORY); }
/* "DISPLAY" (or a display's device name) makes a display DC, "WINSPOOL" a printer one. */
void *CreateIC(const char *driver, const char *device, const char *output, const void *devmode)
{
	const char *d = driver ? driver : device;
	return !d ? NULL : strcasestr(d, "DISPLAY") ? new_dc(DC_DISPLAY) : !strcasecmp(d, "WINSPOOL") ? new_dc(DC_PRINTER) : NULL;
}
void *CreateICA(const char *, const char *, const char *, const void *) __attribute__((alias("CreateIC")));
void *CreateDC(const char *, const char *, const char *, const void *) __attribute__((alias("CreateIC")));
void *CreateDCA(const char *, const char *, const char *, const void *) __attribute__((alias("CreateIC")));

BOOL DeleteDC(void *hdc)
{
	Dc *d = find(hdc, T_DC, 1);
	if (!d)
		return FALSE;
	if (d->bmp)
		d->bmp->sel--;
	free(d);
	return TRUE;
}
int ReleaseDC(void *hwnd, void *hdc) { return win32_dc_kind(hdc) == DC_DISPLAY && DeleteDC(hdc); }

/* Only bitmaps are selected; a bitmap is in one DC at a time. */
void *SelectObject(void *hdc, void *obj)
{
	Dc *d = dc_of(hdc);
	Bmp *b = bmp_of(obj), *old;
	if (!d || d->kind != DC_MEMORY || !b || (b->sel && b != &stock && d->bmp != b))
		return NULL;
	old = d->bmp;
	old->sel--;
	b->sel++;
	d->bmp = b;
	return old;
}

BOOL DeleteObject(void *obj)
{
	Bmp *b = obj == &stock ? NULL : find(obj, T_BMP, 0);
	if (!b)
		return obj == &stock;
	if (b->sel)
		return FALSE;
	find(obj, T_BMP, 1);
	free(b->px);
	free(b);
	return TRUE;
}

int GetObject(void *obj, int size, BITMAP *out)
{
	Bmp *b = bmp_of(obj);
	if (!b)
		return 0;
	if (!out)
		return sizeof *out;
	if (size < (int)sizeof *out)
		return 0;
	*out = (BITMAP){ 0, b->w, b->h, b->bpp == 32 ? b->w * 4 : (b->w + 15) / 16 * 2, 1, b->bpp, NULL };
	return sizeof *out;
}
int GetObjectA(void *, int, BITMAP *) __attribute__((alias("GetObject")));

void *CreateBitmap(int w, int h, uint32_t planes, uint32_t bpp, const void *bits)
{
	Bmp *b = planes == 1 && bpp == 32 ? new_bmp(w, h) : NULL;
	if (b && bits)
		memcpy(b->px, bits, (size_t)w * h * 4);
	return b;
}
void *CreateCompatibleBitmap(void *hdc, int w, int h) { return w && h ? new_bmp(w, h) : &stock; }

int SetICMMode(void *hdc, int mode)
{
	Dc *d = dc_of(hdc);
	if (mode == ICM_QUERY)
		return d ? d->icm : ICM_OFF;
	if (mode < ICM_OFF || mode > ICM_DONE_OUTSIDEDC)
		return 0;
	if (d)
		d->icm = mode;
	return mode;
}

int GetDeviceCaps(void *hdc, int index)
{
	Dc *d = dc_of(hdc);
	int bpp = d && d->kind == DC_MEMORY ? d->bmp->bpp : 32;
	switch (index) {
	case 12: return bpp;                             /* BITSPIXEL */
	case 14: return 1;                               /* PLANES */
	case 88: case 90: return 96;                     /* LOGPIXELSX, LOGPIXELSY */
	case 121: return d && d->kind == DC_PRINTER ? 0 : 2; /* COLORMGMTCAPS: CM_NONE, CM_GAMMA_RAMP */
	}
	return 0;
}

/* ---- DIBs: BITMAPINFOHEADER, V4 or V5; 1, 4, 8 bits with a palette, 16, 24, 32 bits; BI_RGB, BI_BITFIELDS;
 * bottom-up BI_RLE8 (8 bits) and BI_RLE4 (4 bits) */
typedef struct { int w, h, bpp, stride, ncol, topdown, copy, rle; uint32_t size, mask[4]; const uint32_t *pal; } Dib;

static uint32_t rd32(const uint8_t *p) { uint32_t v; memcpy(&v, p, 4); return v; }

static int dib_parse(const uint8_t *bmi, Dib *d)
{
	uint32_t size = rd32(bmi), comp = rd32(bmi + 16), used = rd32(bmi + 32);
	const uint8_t *p = bmi + size;
	int32_t h = (int32_t)rd32(bmi + 8);
	memset(d, 0, sizeof *d);
	d->w = (int32_t)rd32(bmi + 4);
	d->topdown = h < 0;
	d->h = h < 0 ? -h : h;
	d->bpp = bmi[14] | bmi[15] << 8;
	d->rle = (comp == 1 && d->bpp == 8) || (comp == 2 && d->bpp == 4);
	d->size = rd32(bmi + 20);
	if (size < 40 || d->w <= 0 || (comp != 0 && comp != 3 && (!d->rle || d->topdown || !d->size)) || (comp == 3 && d->bpp != 16 && d->bpp != 32))
		return 0;
	if (d->bpp != 1 && d->bpp != 4 && d->bpp != 8 && d->bpp != 16 && d->bpp != 24 && d->bpp != 32)
		return 0;
	if (comp == 3) {
		if (size >= 52)
			memcpy(d->mask, bmi + 40, size >= 56 ? 16 : 12);
		else
			memcpy(d->mask, p, 12), p += 12;
	}
	if (!(d->mask[0] | d->mask[1] | d->mask[2])) { /* BI_RGB (or no masks given): the defaults */
		static const uint32_t m16[4] = { 0x7c00, 0x3e0, 0x1f, 0 }, m32[4] = { 0xff0000, 0xff00, 0xff, 0xff000000 };
		memcpy(d->mask, d->bpp == 16 ? m16 : m32, 16);
	}
	d->copy = d->bpp == 32 && d->mask[0] == 0xff0000 && d->mask[1] == 0xff00 && d->mask[2] == 0xff && d->mask[3] == 0xff000000;
	d->ncol = d->bpp > 8 ? 0 : used && used < 1u << d->bpp ? (int)used : 1 << d->bpp;
	d->pal = (const uint32_t *)p;
	d->stride = (d->w * d->bpp + 31) / 32 * 4;
	return 1;
}

/* A channel scaled to 8 bits. */
static uint32_t chan(uint32_t v, uint32_t m)
{
	int sh, n;
	uint64_t max;
	if (!m)
		return 0;
	sh = __builtin_ctz(m);
	n = __builtin_popcount(m);
	v = (v & m) >> sh;
	if (n >= 8)
		return v >> (n - 8);
	max = (1u << n) - 1;
	return (uint32_t)((v * 255 + max / 2) / max);
}

/* Colour v of the colour table; black past its end. */
static uint32_t dib_colour(const Dib *d, uint32_t v) { return (int)v < d->ncol ? rd32((const uint8_t *)(d->pal + v)) & 0xffffff : 0; }

static void dib_row(const Dib *d, const uint8_t *s, uint32_t *o, int n)
{
	for (int x = 0; x < n; x++) {
		uint32_t v;
		switch (d->bpp) {
		case 24:
			o[x] = s[x * 3] | s[x * 3 + 1] << 8 | s[x * 3 + 2] << 16;
			continue;
		case 16:
			v = s[x * 2] | s[x * 2 + 1] << 8;
			break;
		case 32:
			v = rd32(s + x * 4);
			if (d->copy) {
				o[x] = v;
				continue;
			}
			break;
		default: { /* palette */
			int bit = x * d->bpp;
			v = s[bit >> 3] >> (8 - d->bpp - (bit & 7)) & ((1 << d->bpp) - 1);
			o[x] = dib_colour(d, v);
			continue;
		}
		}
		o[x] = chan(v, d->mask[2]) | chan(v, d->mask[1]) << 8 | chan(v, d->mask[0]) << 16 | chan(v, d->mask[3]) << 24;
	}
}

/* The runs of an RLE DIB, from its bottom line up: a count and an index (RLE4: two indices taken in turn), or
 * an escape: 0,0 end of line, 0,1 end of bitmap, 0,2,dx,dy a delta, 0,n n indices as they are, padded to 16 bits.
 * Pixels that the runs skip keep their colour. Returns the lines decoded. */
static int dib_rle(const Dib *d, const uint8_t *s, Bmp *b)
{
	const uint8_t *end = s + d->size;
	int x = 0, y = 0;
	while (end - s >= 2 && y < d->h) {
		int n = s[0], c = s[1], abs = !n && c > 2, bytes = d->bpp == 8 ? c : (c + 1) / 2;
		s += 2;
		if (!n && c < 2) {
			if (c == 1)
				return d->h;
			x = 0, y++;
		} else if (!n && c == 2) {
			if (end - s < 2)
				break;
			x += s[0], y += s[1], s += 2;
		} else {
			if (abs && end - s < bytes)
				break;
			for (int i = 0; i < (abs ? c : n); i++, x++) {
				int v = abs ? s[d->bpp == 8 ? i : i / 2] : c;
				if (d->bpp == 4)
					v = i & 1 ? v & 15 : v >> 4;
				if (x < d->w && x < b->w && d->h - 1 - y < b->h)
					b->px[(size_t)(d->h - 1 - y) * b->w + x] = dib_colour(d, v);
			}
			if (abs)
				s += (bytes + 1) & ~1;
		}
	}
	return y < d->h ? y : d->h;
}

/* Scan lines start.. of the DIB (counted from its bottom when bottom-up) go to the bitmap's rows. */
int SetDIBits(void *hdc, void *hbm, uint32_t start, uint32_t lines, const void *bits, const void *bmi, uint32_t usage)
{
	Bmp *b = find(hbm, T_BMP, 0);
	Dib d;
	int n = 0;
	if (!b || !bits || !bmi || !dib_parse(bmi, &d))
		return 0;
	if (d.rle) /* decoded whole, as GDI does */
		return lines ? dib_rle(&d, bits, b) : 0;
	for (uint32_t i = 0; i < lines && start + i < (uint32_t)d.h; i++, n++) {
		int y = d.topdown ? (int)(start + i) : d.h - 1 - (int)(start + i);
		if (y < b->h)
			dib_row(&d, (const uint8_t *)bits + (size_t)i * d.stride, b->px + (size_t)y * b->w, d.w < b->w ? d.w : b->w);
	}
	return n;
}

/* ---- Blits */
static struct { void *g; int mode; } foreign[8]; /* stretch modes set on foreign HDCs */
static int nforeign;

int SetStretchBltMode(void *hdc, int mode)
{
	Dc *d = dc_of(hdc);
	int i, old = BLACKONWHITE;
	if (mode < BLACKONWHITE || mode > HALFTONE || !hdc)
		return 0;
	if (d) {
		old = d->stretch;
		d->stretch = mode;
		return old;
	}
	pthread_mutex_lock(&lock);
	for (i = 0; i < 8 && foreign[i].g != hdc; i++)
		;
	if (i == 8)
		foreign[i = nforeign++ % 8].g = hdc;
	else
		old = foreign[i].mode;
	foreign[i].mode = mode;
	pthread_mutex_unlock(&lock);
	return old;
}
static int foreign_mode(void *g)
{
	int mode = BLACKONWHITE;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < 8; i++)
		if (foreign[i].g == g)
			mode = foreign[i].mode;
	pthread_mutex_unlock(&lock);
	return mode;
}

/* Part c (in target pixels, relative to the target rectangle) of the source rectangle s scaled to w x h:
 * each target pixel takes the source pixels it covers, ANDed (BLACKONWHITE), ORed (WHITEONBLACK),
 * averaged (HALFTONE), or the first (COLORONCOLOR). */
typedef struct { int x, y, w, h; } Rect;

static uint32_t *scale(const Bmp *b, Rect s, int w, int h, Rect c, int mode)
{
	uint32_t *o = malloc((size_t)c.w * c.h * 4);
	for (int j = 0; o && j < c.h; j++) {
		int y0 = s.y + (int)((int64_t)(c.y + j) * s.h / h), y1 = s.y + (int)((int64_t)(c.y + j + 1) * s.h / h);
		for (int i = 0; i < c.w; i++) {
			int x0 = s.x + (int)((int64_t)(c.x + i) * s.w / w), x1 = s.x + (int)((int64_t)(c.x + i + 1) * s.w / w);
			uint32_t v = mode == BLACKONWHITE ? ~0u : 0, sum[4] = { 0 }, n = 0;
			if (mode == COLORONCOLOR || x1 <= x0)
				x1 = x0 + 1;
			if (mode == COLORONCOLOR || y1 <= y0)
				y1 = y0 + 1;
			for (int y = y0; y < y1; y++)
				for (int x = x0; x < x1; x++) {
					uint32_t p = x >= 0 && y >= 0 && x < b->w && y < b->h ? b->px[(size_t)y * b->w + x] : 0;
					v = mode == BLACKONWHITE ? v & p : v | p;
					for (int k = 0; mode == HALFTONE && k < 4; k++)
						sum[k] += p >> k * 8 & 255;
					n++;
				}
			if (mode == HALFTONE)
				v = (sum[0] + n / 2) / n | (sum[1] + n / 2) / n << 8 | (sum[2] + n / 2) / n << 16 | (sum[3] + n / 2) / n << 24;
			o[(size_t)j * c.w + i] = v;
		}
	}
	return o;
}

static uint32_t blend(uint32_t d, uint32_t s, BLENDFUNCTION bf)
{
	uint32_t r = 0, sa = bf.format & AC_SRC_ALPHA ? (s >> 24) * bf.sca / 255 : bf.sca;
	for (int c = 0; c < 32; c += 8) {
		uint32_t sc = s >> c & 255, dc = d >> c & 255;
		sc = bf.format & AC_SRC_ALPHA ? sc * bf.sca / 255 + dc * (255 - sa) / 255 : (sc * sa + dc * (255 - sa)) / 255;
		r |= (sc > 255 ? 255 : sc) << c;
	}
	return r;
}

/* libgdiplus, as Mono's System.Drawing has loaded it */
static int (*gpCreateBitmap)(int, int, int, int, void *, void **), (*gpDispose)(void *);
static int (*gpDraw)(void *, void *, int, int, int, int, int, int, int, int, int, void *, void *, void *);
static int (*gpSave)(void *, unsigned *), (*gpRestore)(void *, unsigned), (*gpResetTransform)(void *);
static int (*gpSetUnit)(void *, int), (*gpSetScale)(void *, float), (*gpSetInterp)(void *, int), (*gpSetOffset)(void *, int);
static int (*gpSetCompositing)(void *, int), (*gpGetDC)(void *, void **), (*gpReleaseDC)(void *, void *), (*gpClip)(void *, Rect *);

static int gp_init(void)
{
	static int ok = -1;
	void *l;
	if (ok < 0) {
		l = dlopen("libgdiplus.so.0", RTLD_NOW);
#define S(v, n) (v = dlsym(l, n))
		ok = l && S(gpCreateBitmap, "GdipCreateBitmapFromScan0") && S(gpDispose, "GdipDisposeImage") &&
			S(gpDraw, "GdipDrawImageRectRectI") && S(gpSave, "GdipSaveGraphics") && S(gpRestore, "GdipRestoreGraphics") &&
			S(gpResetTransform, "GdipResetWorldTransform") && S(gpSetUnit, "GdipSetPageUnit") &&
			S(gpSetScale, "GdipSetPageScale") && S(gpSetInterp, "GdipSetInterpolationMode") &&
			S(gpSetOffset, "GdipSetPixelOffsetMode") && S(gpSetCompositing, "GdipSetCompositingMode") &&
			S(gpGetDC, "GdipGetDC") && S(gpReleaseDC, "GdipReleaseDC") && S(gpClip, "GdipGetVisibleClipBoundsI");
#undef S
	}
	return ok;
}

/* The target rectangle r, clipped to the target bitmap or to the visible part of the foreign GpGraphics,
 * whose state is set for drawing in device pixels, as GDI draws on the HDC GDI+ hands out. */
static Rect clip(Dc *d, void *g, Rect r, unsigned *state, int *busy)
{
	Rect c = { 0, 0, 0, 0 };
	int x1, y1;
	if (d)
		c.w = d->bmp->w, c.h = d->bmp->h;
	else {
		*busy = gpReleaseDC(g, g) == 0; /* the Graphics is busy while its HDC is out */
		gpSave(g, state);
		gpResetTransform(g);
		gpSetUnit(g, 2); /* UnitPixel */
		gpSetScale(g, 1);
		gpSetInterp(g, 5); /* NearestNeighbor */
		gpSetOffset(g, 3); /* PixelOffsetModeNone */
		gpSetCompositing(g, 0); /* SourceOver */
		if (gpClip(g, &c))
			c = r;
	}
	x1 = r.x + r.w < c.x + c.w ? r.x + r.w : c.x + c.w;
	y1 = r.y + r.h < c.y + c.h ? r.y + r.h : c.y + c.h;
	c.x = r.x > c.x ? r.x : c.x;
	c.y = r.y > c.y ? r.y : c.y;
	c.w = x1 > c.x ? x1 - c.x : 0;
	c.h = y1 > c.y ? y1 - c.y : 0;
	return c;
}

static BOOL blit(void *hd, Rect r, void *hs, Rect s, int mode, const BLENDFUNCTION *bf)
{
	Dc *sd = dc_of(hs), *d = dc_of(hd);
	Bmp *b = sd ? sd->bmp : NULL, *t = d ? d->bmp : NULL;
	uint32_t *o, *p;
	unsigned state = 0;
	int busy = 0, ok = TRUE;
	void *img, *h;
	Rect c;
	if (!b || !hd || b->bpp != 32 || r.w <= 0 || r.h <= 0 || s.w <= 0 || s.h <= 0 || (d && (d->kind != DC_MEMORY || t->bpp != 32)) || (!d && !gp_init()))
		return FALSE;
	c = clip(d, hd, r, &state, &busy);
	for (int y = 0; ok && y < c.h; y += 256) { /* in bands of rows */
		Rect n = { c.x, c.y + y, c.w, c.h - y < 256 ? c.h - y : 256 };
		if (!(o = scale(b, s, r.w, r.h, (Rect){ n.x - r.x, n.y - r.y, n.w, n.h }, bf ? COLORONCOLOR : mode))) {
			ok = FALSE;
			break;
		}
		for (size_t k = 0; k < (size_t)n.w * n.h; k++)
			if (d) {
				p = t->px + (size_t)(n.y + k / n.w) * t->w + n.x + k % n.w;
				*p = bf ? blend(*p, o[k], *bf) : o[k];
			} else /* premultiplied for GDI+; alpha 255 when opaque */
				o[k] = !bf ? o[k] | 0xff000000u : blend(0, bf->format & AC_SRC_ALPHA ? o[k] : o[k] | 0xff000000u, (BLENDFUNCTION){ 0, 0, bf->sca, AC_SRC_ALPHA });
		if (!d && (ok = !gpCreateBitmap(n.w, n.h, n.w * 4, 0xe200b, o, &img))) {
			ok = !gpDraw(hd, img, n.x, n.y, n.w, n.h, 0, 0, n.w, n.h, 2, NULL, NULL, NULL);
			gpDispose(img);
		}
		free(o);
	}
	if (!d) {
		gpRestore(hd, state);
		if (busy)
			gpGetDC(hd, &h);
	}
	return ok;
}

BOOL StretchBlt(void *hd, int x, int y, int w, int h, void *hs, int sx, int sy, int sw, int sh, uint32_t rop)
{
	Dc *d = dc_of(hd);
	return rop == SRCCOPY && blit(hd, (Rect){ x, y, w, h }, hs, (Rect){ sx, sy, sw, sh }, d ? d->stretch : foreign_mode(hd), NULL);
}
BOOL BitBlt(void *hd, int x, int y, int w, int h, void *hs, int sx, int sy, uint32_t rop)
{
	return rop == SRCCOPY && blit(hd, (Rect){ x, y, w, h }, hs, (Rect){ sx, sy, w, h }, COLORONCOLOR, NULL);
}
/* msimg32: the source rectangle must lie in the source bitmap; stretching is always COLORONCOLOR. */
BOOL AlphaBlend(void *hd, int x, int y, int w, int h, void *hs, int sx, int sy, int sw, int sh, BLENDFUNCTION bf)
{
	Dc *s = dc_of(hs);
	if (!s || sx < 0 || sy < 0 || sx + sw > s->bmp->w || sy + sh > s->bmp->h || bf.op)
		return FALSE;
	return blit(hd, (Rect){ x, y, w, h }, hs, (Rect){ sx, sy, sw, sh }, COLORONCOLOR, &bf);
}

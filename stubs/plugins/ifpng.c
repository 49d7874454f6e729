/* Stand-in for a third-party Susie 00IN plug-in (ifpng.spi, a Windows DLL) on Linux: a shared object
   with the Susie exports DibImage calls, decoding PNG through libpng into a bottom-up DIB (24-bit BGR,
   or 32-bit straight-alpha BGRA when the PNG has alpha or tRNS). Susie's C long is int32_t here. */
#include <png.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#pragma pack(push, 1)
typedef struct {
	int32_t left, top, width, height;
	uint16_t x_density, y_density;
	int16_t colorDepth;
	void *hInfo;
} PictureInfo;
#pragma pack(pop)

typedef int (*Progress)(int done, int total, int32_t data);
typedef struct { const uint8_t *p; size_t n; } Mem;

static const char *info[] = { "00IN", "ifpng stand-in 1.0 (libpng " PNG_LIBPNG_VER_STRING ")", "*.png", "PNG file" };

static void rd(png_structp png, png_bytep out, size_t n)
{
	Mem *m = png_get_io_ptr(png);
	if (n > m->n)
		png_error(png, "truncated");
	memcpy(out, m->p, n);
	m->p += n;
	m->n -= n;
}

static void err(png_structp png, png_const_charp msg) { png_longjmp(png, 1); }
static void warn(png_structp png, png_const_charp msg) { }
static int skip(png_structp png, png_unknown_chunkp c) { return !memcmp(c->name, "IDAT", 4); }

/* pi != NULL: fill the picture info; otherwise decode into *hbi / *hbm. */
static int decode(const char *fn, const void *buf, int32_t len, unsigned flag, PictureInfo *pi,
	void **hbi, void **hbm, Progress cb, int32_t data)
{
	FILE *f = NULL;
	Mem m = { buf, len };
	uint8_t sig[8];
	png_structp png = NULL;
	png_infop in = NULL;
	uint8_t *volatile bi = NULL, *volatile bits = NULL;
	int rc = 2;

	if ((flag & 7) > 1)
		return -1;
	if ((flag & 7) == 0) {
		if (!fn || !(f = fopen(fn, "rb")) || fseek(f, len, SEEK_SET)) {
			if (f)
				fclose(f);
			return 6;
		}
		if (fread(sig, 1, 8, f) != 8)
			goto out;
	} else {
		if (!buf || len < 8)
			return 2;
		memcpy(sig, buf, 8);
		m.p += 8;
		m.n -= 8;
	}
	if (png_sig_cmp(sig, 0, 8))
		goto out;
	rc = 4;
	if (!(png = png_create_read_struct(PNG_LIBPNG_VER_STRING, NULL, err, warn)) || !(in = png_create_info_struct(png)))
		goto out;
	if (setjmp(png_jmpbuf(png))) {
		rc = 3;
		goto out;
	}
	if (f)
		png_init_io(png, f);
	else
		png_set_read_fn(png, &m, rd);
	png_set_sig_bytes(png, 8);
	if (pi) { /* text often follows IDAT: skip the pixel data unread to reach it */
		png_set_keep_unknown_chunks(png, PNG_HANDLE_CHUNK_NEVER, (png_const_bytep)"IDAT", 1);
		png_set_read_user_chunk_fn(png, NULL, skip);
		png_set_chunk_malloc_max(png, 0);
	}
	png_read_info(png, in);

	uint32_t w = png_get_image_width(png, in), h = png_get_image_height(png, in), rx = 0, ry = 0;
	int unit = -1;
	png_get_pHYs(png, in, &rx, &ry, &unit);
	if (unit != PNG_RESOLUTION_METER)
		rx = ry = 0;
	if (pi) {
		png_textp t;
		png_read_end(png, in);
		int n = png_get_text(png, in, &t, NULL);
		memset(pi, 0, sizeof *pi);
		pi->width = w;
		pi->height = h;
		pi->x_density = (rx * 254 + 5000) / 10000;
		pi->y_density = (ry * 254 + 5000) / 10000;
		pi->colorDepth = png_get_bit_depth(png, in) * png_get_channels(png, in);
		for (int i = 0; i < n; i++)
			if (!strcasecmp(t[i].key, "Description") || !strcasecmp(t[i].key, "Comment")) {
				pi->hInfo = strdup(t[i].text);
				break;
			}
		rc = 0;
		goto out;
	}

	png_set_expand(png);
	png_set_scale_16(png);
	png_set_gray_to_rgb(png);
	png_set_bgr(png);
	int passes = png_set_interlace_handling(png), total = h * passes, done = 0;
	png_read_update_info(png, in);
	int ch = png_get_channels(png, in);
	size_t stride = ((size_t)w * ch + 3) & ~(size_t)3;
	rc = 4;
	if (!(bi = calloc(1, 40)) || !(bits = calloc(h, stride)))
		goto out;
	int32_t hdr[10] = { 40, w, h, 1 | ch * 8 << 16, 0, stride * h, rx, ry };
	memcpy(bi, hdr, 40);
	rc = 1;
	if (cb && cb(0, total, data))
		goto out;
	for (int p = 0; p < passes; p++)
		for (uint32_t y = 0; y < h; y++) {
			png_read_row(png, bits + (h - 1 - y) * stride, NULL);
			if (cb && cb(++done, total, data))
				goto out;
		}
	*hbi = bi;
	*hbm = bits;
	bi = bits = NULL;
	rc = 0;
out:
	png_destroy_read_struct(&png, &in, NULL);
	if (f)
		fclose(f);
	free(bi);
	free(bits);
	return rc;
}

/* Susie's W entries take UTF-16 names: fopen wants UTF-8. */
static char *utf8(const uint16_t *w)
{
	size_t n = 0;
	if (!w)
		return NULL;
	while (w[n])
		n++;
	char *s = malloc(n * 3 + 1), *p = s;
	for (size_t i = 0; s && i < n; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80)
			*p++ = c;
		else {
			int k = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			*p++ = (0xFF80 >> k) | c >> 6 * k;
			while (k--)
				*p++ = 0x80 | (c >> 6 * k & 63);
		}
	}
	if (s)
		*p = 0;
	return s;
}

int GetPluginInfo(int n, char *buf, int size)
{
	if (n < 0 || n > 3 || !buf || size <= 0)
		return 0;
	snprintf(buf, size, "%s", info[n]);
	return strlen(buf);
}

int IsSupported(const char *fn, const void *dw)
{
	return dw && !png_sig_cmp(dw, 0, 8);
}

int IsSupportedW(const uint16_t *fn, const void *dw)
{
	return IsSupported(NULL, dw);
}

int GetPictureInfo(const char *buf, int32_t len, unsigned flag, PictureInfo *pi)
{
	return pi ? decode(buf, buf, len, flag, pi, NULL, NULL, NULL, 0) : 5;
}

int GetPicture(const char *buf, int32_t len, unsigned flag, void **hbi, void **hbm, Progress cb, int32_t data)
{
	return hbi && hbm ? decode(buf, buf, len, flag, NULL, hbi, hbm, cb, data) : 5;
}

int GetPictureInfoW(const uint16_t *buf, int32_t len, unsigned flag, PictureInfo *pi)
{
	if ((flag & 7) == 1)
		return GetPictureInfo((const char *)buf, len, flag, pi);
	char *s = utf8(buf);
	int rc = s ? GetPictureInfo(s, len, flag, pi) : 4;
	free(s);
	return rc;
}

int GetPictureW(const uint16_t *buf, int32_t len, unsigned flag, void **hbi, void **hbm, Progress cb, int32_t data)
{
	if ((flag & 7) == 1)
		return GetPicture((const char *)buf, len, flag, hbi, hbm, cb, data);
	char *s = utf8(buf);
	int rc = s ? GetPicture(s, len, flag, hbi, hbm, cb, data) : 4;
	free(s);
	return rc;
}

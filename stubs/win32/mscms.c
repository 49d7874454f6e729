/* Stand-in for Windows' mscms.dll (ICC colour management), icmui.dll's SetupColorMatchingW and
 * gdi32's GetICMProfile on Linux, built on LittleCMS 2. An HPROFILE is a cmsHPROFILE, an HTRANSFORM
 * a cmsHTRANSFORM from BGRA to BGRA that keeps the fourth byte. Settings of the stand-in:
 * WIN32_COLOR_DIRECTORY (the colour directory, default $TMPDIR/win32-color-UID, where the standard
 * sRGB profile is written once) and WIN32_DISPLAY_PROFILE (the display's .icc; default that sRGB). */
#include <lcms2.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "win32.h"

typedef uint32_t DWORD;

#define PROFILE_FILENAME 1
#define PROFILE_MEMBUFFER 2
#define LCS_SIGNATURE 0x50534F43u /* 'PSOC' */
#define LCS_sRGB 0x73524742u
#define LCS_WINDOWS_COLOR_SPACE 0x57696E20u
#define CMM_WINDOWS 0x57696E20u /* 'Win ' */
#define CMM_ADOBE 0x41444245u /* 'ADBE' */
#define PROOF_MODE 1
#define BEST_MODE 3
#define USE_RELATIVE_COLORIMETRIC 0x20000u
#define FAST_TRANSLATE 0x40000u
#define BM_x555RGB 0
#define BM_RGBTRIPLETS 2
#define BM_xRGBQUADS 8

typedef struct { DWORD dwType; void *pProfileData; DWORD cbDataSize; } PROFILE;

static DWORD cmm = CMM_WINDOWS;

/* UTF-16 (with surrogates) to a malloc'ed UTF-8 string. */
static char *utf8(const WCHAR *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	char *r = malloc(n * 3 + 1), *d = r;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80)
			*d++ = c;
		else if (c < 0x800)
			*d++ = 0xC0 | c >> 6, *d++ = 0x80 | (c & 63);
		else if (c < 0x10000)
			*d++ = 0xE0 | c >> 12, *d++ = 0x80 | (c >> 6 & 63), *d++ = 0x80 | (c & 63);
		else
			*d++ = 0xF0 | c >> 18, *d++ = 0x80 | (c >> 12 & 63), *d++ = 0x80 | (c >> 6 & 63), *d++ = 0x80 | (c & 63);
	}
	*d = 0;
	return r;
}

/* UTF-8 s into buf as UTF-16; *size is the buffer's size in bytes and becomes the bytes needed. */
static BOOL put_utf16(const char *s, WCHAR *buf, DWORD *size)
{
	const unsigned char *p = (const unsigned char *)s;
	WCHAR tmp[4096];
	DWORD n = 0;
	while (*p && n < 4094) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= more ? 0x3F >> more : 0x7F;
		while (more-- && (*p & 0xC0) == 0x80)
			c = c << 6 | (*p++ & 63);
		if (c >= 0x10000)
			tmp[n++] = 0xD800 + ((c - 0x10000) >> 10), c = 0xDC00 + (c & 0x3FF);
		tmp[n++] = c;
	}
	tmp[n++] = 0;
	if (!size)
		return FALSE;
	if (!buf || *size < n * 2) {
		*size = n * 2;
		return FALSE;
	}
	memcpy(buf, tmp, n * 2);
	*size = n * 2;
	return TRUE;
}

static const char *color_dir(void)
{
	static char dir[4096];
	const char *e = getenv("WIN32_COLOR_DIRECTORY"), *t = getenv("TMPDIR");
	if (e && *e)
		return e;
	snprintf(dir, sizeof dir, "%s/win32-color-%u", t && *t ? t : "/tmp", (unsigned)getuid());
	mkdir(dir, 0755);
	return dir;
}

/* The sRGB profile (v2, described as Windows' is), saved into a malloc'ed block. */
static void *srgb_bytes(DWORD *n)
{
	cmsHPROFILE p = cmsCreate_sRGBProfile();
	cmsMLU *mlu = cmsMLUalloc(NULL, 1);
	cmsUInt32Number size = 0;
	void *r = NULL;
	cmsMLUsetASCII(mlu, "en", "US", "sRGB IEC61966-2.1");
	cmsWriteTag(p, cmsSigProfileDescriptionTag, mlu);
	cmsMLUfree(mlu);
	cmsSetProfileVersion(p, 2.1);
	if (cmsSaveProfileToMem(p, NULL, &size) && (r = malloc(size)) && !cmsSaveProfileToMem(p, r, &size)) {
		free(r);
		r = NULL;
	}
	cmsCloseProfile(p);
	*n = size;
	return r;
}

/* The standard sRGB profile's file in the colour directory, written there once. */
static const char *srgb_file(void)
{
	static char path[4200];
	char tmp[4300];
	DWORD n;
	void *data;
	snprintf(path, sizeof path, "%s/sRGB Color Space Profile.icm", color_dir());
	if (access(path, R_OK) && (data = srgb_bytes(&n))) {
		FILE *f;
		snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
		if ((f = fopen(tmp, "wb"))) {
			int ok = fwrite(data, 1, n, f) == n;
			if (!fclose(f) && ok)
				rename(tmp, path);
			else
				unlink(tmp);
		}
		free(data);
	}
	return path;
}

void *OpenColorProfileW(const PROFILE *profile, DWORD access, DWORD share, DWORD creation)
{
	if (!profile || !profile->pProfileData)
		return NULL;
	if (profile->dwType == PROFILE_MEMBUFFER)
		return profile->cbDataSize ? cmsOpenProfileFromMem(profile->pProfileData, profile->cbDataSize) : NULL;
	if (profile->dwType != PROFILE_FILENAME)
		return NULL;
	char *name = utf8(profile->pProfileData);
	void *r = cmsOpenProfileFromFile(name, "r");
	free(name);
	return r;
}

BOOL CloseColorProfile(void *profile)
{
	return profile && cmsCloseProfile(profile);
}

/* The tag's bytes as stored (type signature first) from offset; no buffer: the size in *size. */
BOOL GetColorProfileElement(void *profile, DWORD tag, DWORD offset, DWORD *size, void *element, BOOL *reference)
{
	cmsUInt32Number n;
	unsigned char *all;
	if (!profile || !size || !(n = cmsReadRawTag(profile, tag, NULL, 0)) || offset > n)
		return FALSE;
	if (reference)
		*reference = 0;
	if (!element) {
		*size = n - offset;
		return TRUE;
	}
	if (!(all = malloc(n)) || cmsReadRawTag(profile, tag, all, n) != n) {
		free(all);
		return FALSE;
	}
	if (*size > n - offset)
		*size = n - offset;
	memcpy(element, all + offset, *size);
	free(all);
	return TRUE;
}

BOOL GetColorDirectoryW(const WCHAR *machine, WCHAR *buffer, DWORD *size)
{
	return !machine && put_utf16(color_dir(), buffer, size);
}

BOOL GetStandardColorSpaceProfileW(const WCHAR *machine, DWORD id, WCHAR *name, DWORD *size)
{
	return !machine && (id == LCS_sRGB || id == LCS_WINDOWS_COLOR_SPACE) && put_utf16(srgb_file(), name, size);
}

/* Only what the program asks: the sRGB (or Windows default, also sRGB) colour space. */
static BOOL profile_from_lcs(const DWORD *lcs, unsigned char **profile)
{
	DWORD n;
	if (!lcs || !profile || lcs[0] != LCS_SIGNATURE || (lcs[3] != LCS_sRGB && lcs[3] != LCS_WINDOWS_COLOR_SPACE))
		return FALSE;
	return (*profile = srgb_bytes(&n)) != NULL;
}

BOOL CreateProfileFromLogColorSpaceA(const void *lcs, unsigned char **profile)
{
	return profile_from_lcs(lcs, profile);
}

BOOL CreateProfileFromLogColorSpaceW(const void *lcs, unsigned char **profile)
{
	return profile_from_lcs(lcs, profile);
}

/* The CMM for the next transforms: 'Win ' (or 0) the default, 'ADBE' the alternate, which applies
 * black-point compensation as Adobe's CMM does. */
BOOL SelectCMM(DWORD id)
{
	if (id && id != CMM_WINDOWS && id != CMM_ADOBE)
		return FALSE;
	cmm = id ? id : CMM_WINDOWS;
	return TRUE;
}

/* Each profile with its own intent. A middle profile is a destination, then a source again: with
 * 3 profiles that is soft proofing (source -> proof device -> target), where USE_RELATIVE_COLORIMETRIC
 * renders the proof on the target without its paper white. ENABLE_GAMUT_CHECKING only readies a
 * transform for CheckBitmapBits on Windows, which the program does not call: translation is unchanged. */
void *CreateMultiProfileTransform(void **profiles, DWORD count, DWORD *intents, DWORD intentCount, DWORD flags, DWORD preferredCmm)
{
	cmsHPROFILE chain[20];
	cmsUInt32Number chainIntents[20], f = cmsFLAGS_COPY_ALPHA;
	cmsBool bpc[20];
	cmsFloat64Number adaptation[20];
	int k = 0, adobe = cmm == CMM_ADOBE;
	if (!profiles || !intents || count < 1 || count > 10 || (intentCount != 1 && intentCount != count))
		return NULL;
	for (DWORD i = 0; i < count; i++) {
		DWORD intent = intents[intentCount == 1 ? 0 : i];
		if (!profiles[i] || intent > 3)
			return NULL;
		for (int twice = i > 0 && i < count - 1; twice >= 0; twice--) {
			chain[k] = profiles[i];
			chainIntents[k] = intent;
			bpc[k] = adobe;
			adaptation[k++] = 1.0;
		}
		if (i > 0 && i < count - 1 && (flags & USE_RELATIVE_COLORIMETRIC))
			chainIntents[k - 1] = INTENT_RELATIVE_COLORIMETRIC;
	}
	if (count > 2 && (flags & USE_RELATIVE_COLORIMETRIC))
		chainIntents[k - 1] = INTENT_RELATIVE_COLORIMETRIC;
	if ((flags & 3) == PROOF_MODE || (flags & FAST_TRANSLATE))
		f |= cmsFLAGS_LOWRESPRECALC;
	else if ((flags & 3) == BEST_MODE)
		f |= cmsFLAGS_HIGHRESPRECALC;
	if (adobe)
		f |= cmsFLAGS_BLACKPOINTCOMPENSATION;
	return cmsCreateExtendedTransform(NULL, k, chain, bpc, chainIntents, adaptation, NULL, 0, TYPE_BGRA_8, TYPE_BGRA_8, f);
}

BOOL DeleteColorTransform(void *transform)
{
	if (!transform)
		return FALSE;
	cmsDeleteTransform(transform);
	return TRUE;
}

static int pixel_bytes(DWORD format)
{
	return format == BM_x555RGB ? 2 : format == BM_RGBTRIPLETS ? 3 : format == BM_xRGBQUADS ? 4 : 0;
}

/* Windows' memory orders: RGBTRIPLE B,G,R; RGBQUAD B,G,R,x; x555 a 16-bit word xRRRRRGGGGGBBBBB. */
BOOL TranslateBitmapBits(void *transform, void *source, DWORD inFormat, DWORD width, DWORD height, DWORD inStride,
	void *target, DWORD outFormat, DWORD outStride, void *callback, intptr_t callbackData)
{
	int in = pixel_bytes(inFormat), out = pixel_bytes(outFormat);
	unsigned char *row = NULL;
	if (!transform || !source || !target || !in || !out || (!(row = malloc(width * 4 + 4))))
		return FALSE;
	if (!inStride)
		inStride = (width * in + 3) & ~3u;
	if (!outStride)
		outStride = (width * out + 3) & ~3u;
	for (DWORD y = 0; y < height; y++) {
		unsigned char *s = (unsigned char *)source + (size_t)y * inStride, *d = (unsigned char *)target + (size_t)y * outStride;
		if (in == 4 && out == 4) {
			cmsDoTransform(transform, s, d, width);
			continue;
		}
		for (DWORD x = 0; x < width; x++, s += in) {
			unsigned char *p = row + x * 4;
			if (in == 2) {
				unsigned v = s[0] | s[1] << 8, r = v >> 10 & 31, g = v >> 5 & 31, b = v & 31;
				p[0] = b << 3 | b >> 2, p[1] = g << 3 | g >> 2, p[2] = r << 3 | r >> 2, p[3] = 255;
			} else
				p[0] = s[0], p[1] = s[1], p[2] = s[2], p[3] = in == 4 ? s[3] : 255;
		}
		cmsDoTransform(transform, row, row, width);
		for (DWORD x = 0; x < width; x++, d += out) {
			unsigned char *p = row + x * 4;
			if (out == 2) {
				unsigned v = (p[2] * 31 + 127) / 255 << 10 | (p[1] * 31 + 127) / 255 << 5 | (p[0] * 31 + 127) / 255;
				d[0] = v, d[1] = v >> 8;
			} else {
				d[0] = p[0], d[1] = p[1], d[2] = p[2];
				if (out == 4)
					d[3] = p[3];
			}
		}
	}
	free(row);
	return TRUE;
}

/* icmui: no dialog here; the setup stays as the program gave it. */
BOOL SetupColorMatchingW(void *setup)
{
	return setup != NULL;
}

/* gdi32: a display's profile (ANSI, so UTF-8 here); *size in characters. Printers have none here. */
BOOL GetICMProfileA(void *hdc, DWORD *size, char *name)
{
	const char *path = getenv("WIN32_DISPLAY_PROFILE");
	DWORD n;
	if (!size || win32_dc_kind(hdc) != DC_DISPLAY)
		return FALSE;
	if (!path || !*path)
		path = srgb_file();
	n = strlen(path) + 1;
	if (!name || *size < n) {
		*size = n;
		return FALSE;
	}
	memcpy(name, path, n);
	*size = n;
	return TRUE;
}

BOOL GetICMProfile(void *hdc, DWORD *size, char *name)
{
	return GetICMProfileA(hdc, size, name);
}

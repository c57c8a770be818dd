/* Stand-in for kernel32.dll on Linux: the calls the storage code makes (text conversion, last error).
   The last error lives here; libadvapi32 and libsecur32 link to this library and set it. */
#include <stdint.h>
#include <string.h>

static __thread uint32_t last_error;
uint32_t GetLastError(void) { return last_error; }
void SetLastError(uint32_t e) { last_error = e; }

/* Mono's Encoding.Default is UTF-8 and reports WindowsCodePage 1200, so 1200 and CP_UTF8 mean UTF-8;
   every other code page (CP_ACP included) is taken as Latin-1. */
static int utf8(uint32_t cp) { return cp == 65001 || cp == 1200; }

/* As on Windows, CP_UTF8 takes no flags but the one that rejects invalid characters. */
static int badflags(uint32_t cp, uint32_t flags, uint32_t allowed)
{
	if (cp != 65001 || !(flags & ~allowed)) return 0;
	SetLastError(1004); /* ERROR_INVALID_FLAGS */
	return 1;
}

static int put(void *dst, int cap, int n, const void *src, int len)
{
	if (cap && n + len > cap) { SetLastError(122); return -1; } /* ERROR_INSUFFICIENT_BUFFER */
	if (cap) memcpy((char *)dst + n, src, len);
	return n + len;
}

int WideCharToMultiByte(uint32_t cp, uint32_t flags, const uint16_t *w, int cw, char *mb, int cb,
	const char *defchar, int *useddef)
{
	int i, n = 0, len;
	if (badflags(cp, flags, 0x80)) return 0; /* WC_ERR_INVALID_CHARS */
	if (cw < 0) for (cw = 0; w[cw++];);
	for (i = 0; i < cw && n >= 0; i++) {
		uint32_t c = w[i];
		unsigned char t[4];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < cw && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (!utf8(cp)) {
			t[0] = c < 256 ? c : defchar ? *defchar : '?', len = 1;
			if (c >= 256 && useddef) *useddef = 1;
		} else if (c < 0x80) t[0] = c, len = 1;
		else if (c < 0x800) t[0] = 0xC0 | c >> 6, t[1] = 0x80 | (c & 63), len = 2;
		else if (c < 0x10000) t[0] = 0xE0 | c >> 12, t[1] = 0x80 | (c >> 6 & 63), t[2] = 0x80 | (c & 63), len = 3;
		else t[0] = 0xF0 | c >> 18, t[1] = 0x80 | (c >> 12 & 63), t[2] = 0x80 | (c >> 6 & 63), t[3] = 0x80 | (c & 63), len = 4;
		n = put(mb, cb, n, t, len);
	}
	return n < 0 ? 0 : n;
}

int MultiByteToWideChar(uint32_t cp, uint32_t flags, const unsigned char *mb, int cb, uint16_t *w, int cw)
{
	int i, n = 0, k;
	if (badflags(cp, flags, 8)) return 0; /* MB_ERR_INVALID_CHARS */
	if (cb < 0) cb = strlen((const char *)mb) + 1;
	for (i = 0; i < cb && n >= 0; i++) {
		uint32_t c = mb[i];
		uint16_t t[2];
		if (utf8(cp) && c >= 0x80) {
			k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
			c = k ? c & (0x3F >> k) : 0xFFFD;
			for (; k && i + 1 < cb && (mb[i + 1] & 0xC0) == 0x80; k--) c = c << 6 | (mb[++i] & 63);
			if (k || c > 0x10FFFF) c = 0xFFFD;
		}
		if (c >= 0x10000) t[0] = 0xD800 + ((c - 0x10000) >> 10), t[1] = 0xDC00 + (c & 0x3FF);
		else t[0] = c;
		n = put(w, cw * 2, n * 2, t, c >= 0x10000 ? 4 : 2);
		n = n < 0 ? n : n / 2;
	}
	return n < 0 ? 0 : n;
}

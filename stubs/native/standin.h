/*
 * What the native stand-ins share: UTF-16 <-> UTF-8 (CharSet.Unicode strings reach
 * them as UTF-16, uint16_t and not the 4-byte wchar_t; file names and ODBC text are
 * UTF-8), writes into a caller's buffer, and the one line of standard input that
 * answers a dialog.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <unistd.h>

/* UTF-16 -> newly allocated UTF-8 (NULL gives ""). */
static char *to_utf8(const uint16_t *s)
{
	size_t n = 0, o = 0;
	while (s && s[n])
		n++;
	char *r = malloc(n * 3 + 1);
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80)
			r[o++] = c;
		else if (c < 0x800) {
			r[o++] = 0xC0 | c >> 6;
			r[o++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			r[o++] = 0xE0 | c >> 12;
			r[o++] = 0x80 | (c >> 6 & 0x3F);
			r[o++] = 0x80 | (c & 0x3F);
		} else {
			r[o++] = 0xF0 | c >> 18;
			r[o++] = 0x80 | (c >> 12 & 0x3F);
			r[o++] = 0x80 | (c >> 6 & 0x3F);
			r[o++] = 0x80 | (c & 0x3F);
		}
	}
	r[o] = 0;
	return r;
}

/* UTF-8 -> newly allocated UTF-16; *len gets the length in units. */
static uint16_t *to_utf16(const char *s, size_t *len)
{
	const unsigned char *p = (const unsigned char *)s;
	size_t o = 0;
	uint16_t *r = malloc((strlen(s) + 1) * sizeof *r);
	while (*p) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		for (; more && (*p & 0xC0) == 0x80; more--)
			c = c << 6 | (*p++ & 0x3F);
		if (c >= 0x10000) {
			r[o++] = 0xD800 + ((c - 0x10000) >> 10);
			r[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
		} else
			r[o++] = c;
	}
	r[o] = 0;
	if (len)
		*len = o;
	return r;
}

/* Writes s into a caller's buffer of size characters: its length, or minus the
 * characters it needs when it does not fit. */
static int put16(uint16_t *buf, int size, const char *s)
{
	size_t n;
	uint16_t *w = to_utf16(s, &n);
	int r = (int)n;
	if (buf && size > r)
		memcpy(buf, w, (n + 1) * sizeof *w);
	else
		r = -r;
	free(w);
	return r;
}

/* Writes s into a buffer of size characters, cut to fit without splitting a
 * surrogate pair; nonzero when it was cut. */
static int put16_cut(uint16_t *buf, size_t size, const char *s)
{
	size_t n;
	uint16_t *w = to_utf16(s, &n);
	int cut = n >= size;
	if (cut) {
		n = size - 1;
		if (n > 0 && w[n - 1] >= 0xD800 && w[n - 1] < 0xDC00)
			n--;
	}
	memcpy(buf, w, n * sizeof *w);
	buf[n] = 0;
	free(w);
	return cut;
}

/* One line from standard input without its newline ("" at end of input), read
 * byte by byte from fd 0 so nothing past it is consumed. */
static char *read_line(void)
{
	size_t n = 0, cap = 256;
	char *s = malloc(cap), c;
	ssize_t r;
	while ((r = read(0, &c, 1)) == 1 ? c != '\n' : r < 0 && errno == EINTR) {
		if (r != 1)
			continue;
		if (n + 1 >= cap)
			s = realloc(s, cap *= 2);
		s[n++] = c;
	}
	s[n] = 0;
	return s;
}

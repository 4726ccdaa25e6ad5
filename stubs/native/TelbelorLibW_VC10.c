/*
 * Stand-in for TelbelorLibW_VC10.Dll (the maker's native library, not available)
 * and for kernel32's GetLongPathName (mapped here with a Mono dllmap).
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o TelbelorLibW_VC10.Dll TelbelorLibW_VC10.c
 *
 * - The browse dialogs ask their question on standard error and read one line
 *   from standard input; an empty line or end of input is Cancel.
 * - GUI_AuthorizeLicense_C always refuses.
 * - GuzzlerListDataSets returns the UTF-8 XML file named by the environment
 *   variable NORRANEX_DATASETS, or the "module not found" error text.
 * - TELBELOR_MakeCleanFullPath2 resolves "." and ".." lexically.
 *
 * CharSet.Unicode strings are UTF-16 (uint16_t, not wchar_t); GetLongPathName
 * gets UTF-8 (CharSet.Auto is Ansi under Mono).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>
#include "standin.h"

/* GUI_BrowseForTable_C gets no buffer size: the caller's StringBuilder is assumed
 * to hold at least its default capacity, 16 characters including the terminator;
 * longer answers are truncated. */
#define TABLE_BUFFER_CHARS 16
#define ERR_NOT_INSTALLED "<Error>The specified module could not be found.</Error>"

/* Absolute path of name taken in folder dir (empty: current directory), with
 * "." and ".." resolved lexically; '/' and '\\' are both separators. */
static char *full_path(const char *dir, const char *name)
{
	char cwd[4096] = "/";
	if (!getcwd(cwd, sizeof cwd))
		strcpy(cwd, "/");
	size_t cap = strlen(cwd) + strlen(dir) + strlen(name) + 4;
	char *in = malloc(cap), *out = malloc(cap);
	if (*name == '/' || *name == '\\')
		strcpy(in, name);
	else
		snprintf(in, cap, "%s/%s/%s", (*dir == '/' || *dir == '\\') ? "" : cwd, dir, name);
	size_t o = 0;
	for (char *p = in; *p;) {
		while (*p == '/' || *p == '\\')
			p++;
		size_t k = strcspn(p, "/\\");
		if (k == 2 && p[0] == '.' && p[1] == '.') {
			while (o > 0 && out[--o] != '/')
				;
		} else if (k > 0 && !(k == 1 && p[0] == '.')) {
			out[o++] = '/';
			memcpy(out + o, p, k);
			o += k;
		}
		p += k;
	}
	if (o == 0)
		out[o++] = '/';
	out[o] = 0;
	free(in);
	return out;
}

/* One line of standard input, NULL on end of input or an empty line. */
static char *read_answer(void)
{
	char *s = read_line();
	size_t n = strlen(s);
	if (n > 0 && s[n - 1] == '\r')
		s[--n] = 0;
	if (!isatty(0))
		fprintf(stderr, "%s\n", s);
	if (n == 0) {
		fprintf(stderr, "(cancelled)\n");
		free(s);
		return NULL;
	}
	return s;
}

int GUI_BrowseForTable_C(const uint16_t *fileName, uint16_t *table)
{
	char *file = to_utf8(fileName);
	fprintf(stderr, "Table in %s: ", file);
	free(file);
	char *ans = read_answer();
	if (!ans)
		return 0;
	if (put16_cut(table, TABLE_BUFFER_CHARS, ans))
		fprintf(stderr, "(table name cut to %d characters)\n", TABLE_BUFFER_CHARS - 1);
	free(ans);
	return 1;
}

static unsigned char browse(int bOpen, const uint16_t *fileFormat, const uint16_t *defaultDir,
	uint16_t *out, int outSize, const uint16_t *defaultFileName)
{
	char *fmt = to_utf8(fileFormat), *dir = to_utf8(defaultDir), *ans, *path;
	fprintf(stderr, "%s %s file (folder %s", bOpen ? "Open" : "Save", fmt, *dir ? dir : ".");
	if (defaultFileName) {
		char *def = to_utf8(defaultFileName);
		fprintf(stderr, ", default name %s", def);
		free(def);
	}
	fprintf(stderr, "): ");
	free(fmt);
	unsigned char ok = 0;
	if ((ans = read_answer())) {
		path = full_path(dir, ans);
		struct stat st;
		if (bOpen && (stat(path, &st) != 0 || S_ISDIR(st.st_mode)))
			fprintf(stderr, "%s is not an existing file (cancelled)\n", path);
		else if (put16(out, outSize, path) < 0)
			fprintf(stderr, "%s is too long (cancelled)\n", path);
		else
			ok = 1;
		free(path);
		free(ans);
	}
	free(dir);
	return ok;
}

unsigned char GUI_BrowseForSimpleFile_C(unsigned char bOpen, const uint16_t *fileFormat,
	const uint16_t *defaultDir, const uint16_t *historyPrefix, uint16_t *out, int outSize)
{
	(void)historyPrefix;
	return browse(bOpen, fileFormat, defaultDir, out, outSize, NULL);
}

unsigned char GUI_BrowseForSimpleFile_Default_C(unsigned char bOpen, const uint16_t *fileFormat,
	const uint16_t *defaultDir, const uint16_t *historyPrefix, uint16_t *out, int outSize,
	const uint16_t *defaultFileName)
{
	static const uint16_t none[1];
	(void)historyPrefix;
	return browse(bOpen, fileFormat, defaultDir, out, outSize, defaultFileName ? defaultFileName : none);
}

unsigned char GUI_AuthorizeLicense_C(const uint16_t *registryRoot, const uint16_t *companyName,
	const uint16_t *appName, const uint16_t *phoneNumber, const uint16_t *licenseFile,
	const uint16_t *serialNumber)
{
	char *app = to_utf8(appName);
	fprintf(stderr, "Licence authorization for %s is not available: refused.\n", app);
	free(app);
	return 0;
}

const uint16_t *GuzzlerListDataSets(void)
{
	static uint16_t *last;
	const char *name = getenv("NORRANEX_DATASETS");
	FILE *f = name && *name ? fopen(name, "rb") : NULL;
	char *text = NULL;
	size_t n = 0;
	if (f) {
		char chunk[4096];
		size_t k;
		while ((k = fread(chunk, 1, sizeof chunk, f)) > 0) {
			text = realloc(text, n + k + 1);
			memcpy(text + n, chunk, k);
			n += k;
		}
		fclose(f);
		if (!text)
			text = calloc(1, 1);
		text[n] = 0;
	}
	free(last);
	const char *s = text ? text : ERR_NOT_INSTALLED;
	if (!strncmp(s, "\xEF\xBB\xBF", 3))
		s += 3;
	last = to_utf16(s, NULL);
	free(text);
	return last;
}

int TELBELOR_MakeCleanFullPath2(const uint16_t *fileName, const uint16_t *pathContext,
	const uint16_t *tempDir, uint16_t *buf, int buflen)
{
	char *name = to_utf8(fileName), *ctx = to_utf8(pathContext);
	char *cut = NULL;
	(void)tempDir;
	for (char *p = ctx; *p; p++)
		if (*p == '/' || *p == '\\')
			cut = p;
	if (cut)
		*cut = 0;
	else
		*ctx = 0;
	char *path = full_path(cut == ctx ? "/" : ctx, name);
	int r = put16(buf, buflen, path);
	free(path);
	free(name);
	free(ctx);
	return r;
}

unsigned int GetLongPathName(const char *shortPath, char *longPath, unsigned int chars)
{
	struct stat st;
	if (longPath && chars > 0)
		*longPath = 0;
	if (!shortPath || stat(shortPath, &st) != 0)
		return 0;
	size_t n = strlen(shortPath);
	if (!longPath || n + 1 > chars)
		return (unsigned int)(n + 1);
	memcpy(longPath, shortPath, n + 1);
	return (unsigned int)n;
}

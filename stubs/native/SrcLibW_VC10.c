/*
 * Stand-in for SrcLibW_VC10.Dll, the maker's native data engine (not available).
 * It exports the DataWrapC.cs entry points over three kinds of source:
 * - a CSV file: a header line of field names, cells split on commas (a cell may
 *   be double-quoted); every field is a V_WString and an empty cell is null;
 * - a folder, whose files are its tables (a *.gdb folder is format 20);
 * - an ODBC connection string after its format prefix (odbc:, oci:, ...),
 *   handed to unixODBC for table and procedure lists.
 * Copy and export read a source as DWC_OpenDataWrapEx does and write a CSV file
 * (the maker's own .yxdb format is not read).
 * "aka:Name" sources are looked up in the plain aliases file named by the
 * environment variable NORRANEX_ALIASES (lines "Name=connection", '#' comments).
 * The Windows dialogs ask their question on standard error and read one line
 * from standard input; an empty line or end of input is Cancel.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o SrcLibW_VC10.Dll SrcLibW_VC10.c -lodbc
 *
 * CharSet.Unicode strings are UTF-16 (uint16_t, not wchar_t). Buffer sizes count
 * characters including the terminator; a result that does not fit returns minus
 * the characters it needs, and an error returns -1.
 */
#define _POSIX_C_SOURCE 200809L
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <errno.h>
#include <dirent.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sql.h>
#include <sqlext.h>
#include <sqlucode.h>
#include "standin.h"

typedef uint16_t U16;

#define FF_CSV 99	/* CSV file: a format number no other format uses */
#define FF_GDB 20
#define FILE_FLAG_READONLY 1
#define FILE_FLAG_NO_TABLES 4
#define FILE_FLAG_RELATION_DB 16
#define FILE_FLAG_DIRECTORY_DB 2048
#define FILE_FLAG_SELECTED_AS_GDB 0x00100000
#define ERR_CHARS 256

static U16 empty16[1];

/* Growing UTF-8 string. */
typedef struct { char *p; size_t n, cap; } Str;

static void sadd(Str *s, const char *t, size_t n)
{
	if (s->n + n + 1 > s->cap) {
		s->cap = (s->n + n + 1) * 2;
		s->p = realloc(s->p, s->cap);
	}
	memcpy(s->p + s->n, t, n);
	s->n += n;
	s->p[s->n] = 0;
}

static void sputs(Str *s, const char *t)
{
	sadd(s, t, strlen(t));
}

static void sxml(Str *s, const char *t)
{
	for (; *t; t++) {
		switch (*t) {
		case '&': sputs(s, "&amp;"); break;
		case '<': sputs(s, "&lt;"); break;
		case '>': sputs(s, "&gt;"); break;
		case '"': sputs(s, "&quot;"); break;
		case '\'': sputs(s, "&apos;"); break;
		default: sadd(s, t, 1);
		}
	}
}

static void set_err(U16 *err, const char *msg)
{
	if (err)
		put16_cut(err, ERR_CHARS, msg);
}

static int is_dir(const char *p)
{
	struct stat st;
	return !stat(p, &st) && S_ISDIR(st.st_mode);
}

static int is_file(const char *p)
{
	struct stat st;
	return !stat(p, &st) && S_ISREG(st.st_mode);
}

/* "aka:Name[|rest]" -> the connection saved under Name (plus "|rest"), or NULL. */
static char *alias_lookup(const char *src)
{
	const char *name = strncasecmp(src, "aka:", 4) ? src : src + 4;
	const char *path = getenv("NORRANEX_ALIASES");
	size_t nl = strcspn(name, "|"), cap = 0;
	char *line = NULL, *res = NULL;
	FILE *f = path && *path ? fopen(path, "r") : NULL;
	if (!f)
		return NULL;
	while (!res && getline(&line, &cap, f) > 0) {
		char *k = line + strspn(line, " \t"), *eq = strchr(k, '='), *e = eq, *v;
		if (*k == '#' || !eq)
			continue;
		while (e > k && isspace((unsigned char)e[-1]))
			e--;
		if ((size_t)(e - k) != nl || strncasecmp(k, name, nl))
			continue;
		v = eq + 1 + strspn(eq + 1, " \t");
		e = v + strlen(v);
		while (e > v && isspace((unsigned char)e[-1]))
			e--;
		*e = 0;
		Str s = {0};
		sputs(&s, v);
		sputs(&s, name + nl);
		res = s.p;
	}
	free(line);
	fclose(f);
	return res;
}

/* A source as UTF-8 with an alias translated. */
static char *resolve(const U16 *src16)
{
	char *src = to_utf8(src16), *a;
	if (strncasecmp(src, "aka:", 4) || !(a = alias_lookup(src)))
		return src;
	free(src);
	return a;
}

/* A format and the prefix or extension it is recognised by. */
typedef struct { const char *pre; int fmt; } Known;

static const Known prefixes[] = {
	{"ocib:", 43}, {"oci:", 17}, {"odbc:", 23}, {"sdbc:", 26},
	{"odb:", 18}, {"sdb:", 28}, {"tdbl:", 41}, {"vlmn:", 42},
};

/* The format of a connection prefix, with *rest after it; -1 if none. */
static int prefix_format(const char *s, const char **rest)
{
	if (!strncasecmp(s, "32bit:", 6))
		s += 6;
	for (size_t i = 0; i < sizeof prefixes / sizeof *prefixes; i++) {
		size_t n = strlen(prefixes[i].pre);
		if (!strncasecmp(s, prefixes[i].pre, n)) {
			if (rest)
				*rest = s + n;
			return prefixes[i].fmt;
		}
	}
	if (rest)
		*rest = s;
	return -1;
}

/* The path part of a source: up to the first '|', without trailing '/'. */
static char *path_part(const char *s)
{
	size_t n = strcspn(s, "|");
	char *p = strndup(s, n);
	while (n > 1 && p[n - 1] == '/')
		p[--n] = 0;
	return p;
}

static const Known exts[] = {
	{".mdb", 1}, {".accdb", 32}, {".xls", 8}, {".xlsx", 33}, {".gdb", FF_GDB}, {".csv", FF_CSV},
};

static int detect(const char *src)
{
	int f = prefix_format(src, NULL);
	char *p;
	size_t n;
	if (f >= 0)
		return f;
	p = path_part(src);
	n = strlen(p);
	for (size_t i = 0; i < sizeof exts / sizeof *exts; i++) {
		size_t e = strlen(exts[i].pre);
		if (n > e && !strcasecmp(p + n - e, exts[i].pre))
			f = exts[i].fmt;
	}
	if (f == FF_GDB && !is_dir(p))
		f = -1;
	free(p);
	return f;
}

int DWC_GetFileFormat2(const U16 *src, unsigned char bIAmDalladex)
{
	char *s = resolve(src);
	int f = detect(s);
	free(s);
	return f;
}

int DWC_GetFileFormatFlags(int fmt)
{
	switch (fmt) {
	case FF_CSV:
		return FILE_FLAG_NO_TABLES;
	case FF_GDB:
		return FILE_FLAG_DIRECTORY_DB | FILE_FLAG_READONLY;
	case 1: case 8: case 17: case 18: case 23: case 24: case 25:
	case 26: case 28: case 32: case 33: case 41: case 42: case 43:
		return FILE_FLAG_RELATION_DB;
	default:
		return 0;
	}
}

int DWC_GetFileFormat(const U16 *src)
{
	return DWC_GetFileFormat2(src, 0);
}

/* Adds the formats of list that pass the flag filters to out as FileFormat elements. */
static void add_formats(Str *out, const Known *list, size_t n, int on, int off, int rel)
{
	char num[64];
	for (size_t i = 0; i < n; i++) {
		int flags = DWC_GetFileFormatFlags(list[i].fmt);
		if ((flags & on) != on || flags & off || (!rel && flags & FILE_FLAG_RELATION_DB))
			continue;
		snprintf(num, sizeof num, "<FileFormat Format=\"%d\" Flags=\"%d\">", list[i].fmt, flags);
		sputs(out, num);
		sxml(out, list[i].pre);
		sputs(out, "</FileFormat>");
	}
}

int DWC_GetFFI3(U16 *buf, int size, int on, int off, int bAllowRelational, int bIAmDalladex)
{
	Str out = {0};
	int r;
	sputs(&out, "<FileFormats>");
	add_formats(&out, prefixes, sizeof prefixes / sizeof *prefixes, on, off, bAllowRelational);
	add_formats(&out, exts, sizeof exts / sizeof *exts, on, off, bAllowRelational);
	sputs(&out, "</FileFormats>");
	r = put16(buf, size, out.p);
	free(out.p);
	return r;
}

int DWC_GetFFI2(U16 *buf, int size, int on, int off, int bAllowRelational)
{
	return DWC_GetFFI3(buf, size, on, off, bAllowRelational, 0);
}

int DWC_GetFFI(U16 *buf, int size, int on, int off)
{
	return DWC_GetFFI3(buf, size, on, off, 1, 0);
}

/* The ODBC connection string of a source of format fmt, or NULL if it is a path:
 * the prefix is dropped, and the query from the first '|' outside braces on.
 * Without a prefix, a relational format's "key=value" string that is no path. */
static char *odbc_conn(const char *src, int fmt)
{
	const char *rest;
	int depth = 0;
	size_t n;
	if (prefix_format(src, &rest) < 0) {
		char *p = path_part(src);
		int exists = !access(p, F_OK);
		free(p);
		if (exists || !strchr(src, '=') || !(DWC_GetFileFormatFlags(fmt) & FILE_FLAG_RELATION_DB))
			return NULL;
	}
	for (n = 0; rest[n] && (rest[n] != '|' || depth); n++)
		depth += rest[n] == '{' ? 1 : rest[n] == '}' && depth ? -1 : 0;
	return strndup(rest, n);
}

typedef struct { SQLHENV env; SQLHDBC dbc; SQLHSTMT st; } Odbc;

static char *odbc_diag(SQLSMALLINT type, SQLHANDLE h)
{
	SQLWCHAR state[6], text[1024];
	SQLINTEGER native;
	SQLSMALLINT len;
	char *m;
	size_t n;
	if (!SQL_SUCCEEDED(SQLGetDiagRecW(type, h, 1, state, &native, text, 1024, &len)))
		return strdup("ODBC error");
	m = to_utf8(text);
	for (n = strlen(m); n && isspace((unsigned char)m[n - 1]); n--)
		m[n - 1] = 0;
	return m;
}

static void odbc_close(Odbc *o)
{
	if (o->st)
		SQLFreeHandle(SQL_HANDLE_STMT, o->st);
	if (o->dbc) {
		SQLDisconnect(o->dbc);
		SQLFreeHandle(SQL_HANDLE_DBC, o->dbc);
	}
	if (o->env)
		SQLFreeHandle(SQL_HANDLE_ENV, o->env);
}

/* Connects and allocates a statement; on failure returns the message. */
static char *odbc_open(Odbc *o, const char *conn)
{
	U16 *w = to_utf16(conn, NULL);
	char *msg = NULL;
	SQLRETURN rc;
	memset(o, 0, sizeof *o);
	SQLAllocHandle(SQL_HANDLE_ENV, SQL_NULL_HANDLE, &o->env);
	SQLSetEnvAttr(o->env, SQL_ATTR_ODBC_VERSION, (SQLPOINTER)SQL_OV_ODBC3, 0);
	SQLAllocHandle(SQL_HANDLE_DBC, o->env, &o->dbc);
	SQLSetConnectAttr(o->dbc, SQL_ATTR_LOGIN_TIMEOUT, (SQLPOINTER)15, 0);
	rc = SQLDriverConnectW(o->dbc, NULL, w, SQL_NTS, NULL, 0, NULL, SQL_DRIVER_NOPROMPT);
	free(w);
	if (!SQL_SUCCEEDED(rc)) {
		msg = odbc_diag(SQL_HANDLE_DBC, o->dbc);
		SQLFreeHandle(SQL_HANDLE_DBC, o->dbc);
		o->dbc = NULL;
		odbc_close(o);
	} else
		SQLAllocHandle(SQL_HANDLE_STMT, o->dbc, &o->st);
	return msg;
}

/* Column col of the current row as UTF-8 ("" for null). */
static char *odbc_text(SQLHSTMT st, int col)
{
	SQLWCHAR w[1024];
	SQLLEN ind;
	if (!SQL_SUCCEEDED(SQLGetData(st, col, SQL_C_WCHAR, w, sizeof w, &ind)) || ind == SQL_NULL_DATA)
		return strdup("");
	return to_utf8(w);
}

static int system_schema(const char *s)
{
	return !strcasecmp(s, "information_schema") || !strcasecmp(s, "pg_catalog") || !strcasecmp(s, "sys");
}

/* "schema.name", or name alone when there is no schema. */
static void add_qualified(Str *out, const char *schema, const char *name)
{
	if (*schema) {
		sxml(out, schema);
		sputs(out, ".");
	}
	sxml(out, name);
}

static char *odbc_tables(const char *conn, Str *out)
{
	Odbc o;
	char *msg = odbc_open(&o, conn);
	SQLWCHAR types[] = {'T', 'A', 'B', 'L', 'E', ',', 'V', 'I', 'E', 'W', 0};
	if (msg)
		return msg;
	if (!SQL_SUCCEEDED(SQLTablesW(o.st, NULL, 0, NULL, 0, NULL, 0, types, SQL_NTS)))
		msg = odbc_diag(SQL_HANDLE_STMT, o.st);
	else {
		sputs(out, "<Tables>");
		while (SQL_SUCCEEDED(SQLFetch(o.st))) {
			char *schema = odbc_text(o.st, 2), *name = odbc_text(o.st, 3);
			if (!system_schema(schema)) {
				sputs(out, "<Table>");
				add_qualified(out, schema, name);
				sputs(out, "</Table>");
			}
			free(schema);
			free(name);
		}
		sputs(out, "</Tables>");
	}
	odbc_close(&o);
	return msg;
}

static int cmp_str(const void *a, const void *b)
{
	return strcmp(*(char *const *)a, *(char *const *)b);
}

static char *file_tables(const char *src, int fmt, Str *out)
{
	char *p = path_part(src), *msg = NULL;
	Str m = {0};
	if (is_dir(p)) {
		DIR *d = opendir(p);
		struct dirent *e;
		char **names = NULL;
		size_t n = 0;
		Str full = {0};
		while (d && (e = readdir(d))) {
			if (e->d_name[0] == '.')
				continue;
			full.n = 0;
			sputs(&full, p);
			sputs(&full, "/");
			sputs(&full, e->d_name);
			if (is_file(full.p)) {
				names = realloc(names, (n + 1) * sizeof *names);
				names[n++] = strdup(e->d_name);
			}
		}
		if (d)
			closedir(d);
		free(full.p);
		qsort(names, n, sizeof *names, cmp_str);
		sputs(out, "<Tables>");
		for (size_t i = 0; i < n; i++) {
			sputs(out, "<Table>");
			sxml(out, names[i]);
			sputs(out, "</Table>");
			free(names[i]);
		}
		sputs(out, "</Tables>");
		free(names);
	} else if (is_file(p) && (fmt == FF_CSV || fmt < 0)) {
		const char *base = strrchr(p, '/');
		sputs(out, "<Tables><Table>");
		sxml(out, base ? base + 1 : p);
		sputs(out, "</Table></Tables>");
	} else {
		sputs(&m, "Unable to open ");
		sputs(&m, p);
		if (is_file(p))
			sputs(&m, ": this format is not supported");
		msg = m.p;
	}
	free(p);
	return msg;
}

static int table_list(const U16 *src16, U16 *buf, int size, int fmt, U16 *err)
{
	char *src = resolve(src16), *conn, *msg;
	Str out = {0};
	int r;
	if (fmt < 0)
		fmt = detect(src);
	conn = odbc_conn(src, fmt);
	msg = conn ? odbc_tables(conn, &out) : file_tables(src, fmt, &out);
	if (msg) {
		set_err(err, msg);
		if (buf && size > 0)
			buf[0] = 0;
		r = -1;
	} else {
		set_err(err, "");
		r = put16(buf, size, out.p);
	}
	free(msg);
	free(out.p);
	free(conn);
	free(src);
	return r;
}

int DWC_GetTableList(const U16 *src, U16 *buf, int size)
{
	return table_list(src, buf, size, -1, NULL);
}

int DWC_GetTableList2(const U16 *src, U16 *buf, int size, int fmt, U16 *err)
{
	return table_list(src, buf, size, fmt, err);
}

/* An ODBC search pattern matching s literally. */
static U16 *pattern(const char *s, const char *esc)
{
	Str p = {0};
	U16 *w;
	sadd(&p, "", 0);
	for (; *s; s++) {
		if (*esc && (*s == '_' || *s == '%' || *s == *esc))
			sputs(&p, esc);
		sadd(&p, s, 1);
	}
	w = to_utf16(p.p, NULL);
	free(p.p);
	return w;
}

int DWC_GetSprocList2(const U16 *src16, U16 *buf, int size, int fmt)
{
	char *src = resolve(src16), *conn, *msg = NULL, **procs = NULL, *esc;
	size_t n = 0;
	Str out = {0};
	Odbc o;
	int r;
	SQLWCHAR escw[8] = {0};
	SQLSMALLINT len;
	if (fmt < 0)
		fmt = detect(src);
	conn = odbc_conn(src, fmt);
	free(src);
	if (!conn)
		return put16(buf, size, "<Procedures/>");
	msg = odbc_open(&o, conn);
	free(conn);
	if (msg) {
		free(msg);
		return -1;
	}
	SQLGetInfoW(o.dbc, SQL_SEARCH_PATTERN_ESCAPE, escw, sizeof escw, &len);
	esc = to_utf8(escw);
	/* schema and name pairs first, since the statement is reused for the params */
	if (SQL_SUCCEEDED(SQLProceduresW(o.st, NULL, 0, NULL, 0, NULL, 0))) {
		while (SQL_SUCCEEDED(SQLFetch(o.st))) {
			char *schema = odbc_text(o.st, 2), *name = odbc_text(o.st, 3);
			char *semi = strrchr(name, ';');
			if (semi && semi[1] && strspn(semi + 1, "0123456789") == strlen(semi + 1))
				*semi = 0;	/* SQL Server's "name;1" */
			int skip = system_schema(schema);
			for (size_t i = 0; i < n && !skip; i += 2)	/* overloads are listed once */
				skip = !strcmp(procs[i], schema) && !strcmp(procs[i + 1], name);
			if (skip) {
				free(schema);
				free(name);
				continue;
			}
			procs = realloc(procs, (n + 2) * sizeof *procs);
			procs[n++] = schema;
			procs[n++] = name;
		}
	}
	SQLCloseCursor(o.st);
	sputs(&out, "<Procedures>");
	for (size_t i = 0; i < n; i += 2) {
		U16 *ws = pattern(procs[i], esc), *wn = pattern(procs[i + 1], esc);
		sputs(&out, "<Procedure Name=\"");
		add_qualified(&out, procs[i], procs[i + 1]);
		sputs(&out, "\">");
		if (SQL_SUCCEEDED(SQLProcedureColumnsW(o.st, NULL, 0, *procs[i] ? ws : NULL, *procs[i] ? SQL_NTS : 0,
				wn, SQL_NTS, NULL, 0))) {
			while (SQL_SUCCEEDED(SQLFetch(o.st))) {
				SQLSMALLINT type = 0;
				SQLLEN ind;
				SQLGetData(o.st, 5, SQL_C_SSHORT, &type, 0, &ind);
				if (type == SQL_PARAM_INPUT || type == SQL_PARAM_INPUT_OUTPUT) {
					char *pname = odbc_text(o.st, 4), *tname = odbc_text(o.st, 7);
					sputs(&out, "<Param Name=\"");
					sxml(&out, pname);
					sputs(&out, "\" type=\"");
					sxml(&out, tname);
					sputs(&out, "\"/>");
					free(pname);
					free(tname);
				}
			}
		}
		SQLCloseCursor(o.st);
		sputs(&out, "</Procedure>");
		free(ws);
		free(wn);
		free(procs[i]);
		free(procs[i + 1]);
	}
	sputs(&out, "</Procedures>");
	odbc_close(&o);
	r = put16(buf, size, out.p);
	free(out.p);
	free(procs);
	free(esc);
	return r;
}

int DWC_GetFormatSpecificOptions(U16 *buf, int size, const U16 *src16, int fmt)
{
	if (fmt < 0) {
		char *src = resolve(src16);
		fmt = detect(src);
		free(src);
	}
	if (fmt == FF_CSV)
		return put16(buf, size, "<FormatSpecificOptions><HeaderRow>True</HeaderRow>"
			"<Delimeter>,</Delimeter></FormatSpecificOptions>");
	return put16(buf, size, "<FormatSpecificOptions/>");
}

int SRC_TranslateAlias(const U16 *alias16, U16 *buf, int len)
{
	char *alias = to_utf8(alias16), *conn = alias_lookup(alias);
	int r = put16(buf, len, conn ? conn : "");
	free(alias);
	free(conn);
	return r;
}


/* ---- CSV reader ---- */

typedef struct {
	char *path, *data, delim, **lines, **names, **cells, *rec;
	size_t *lens;
	uint32_t nf;
	int *width, have, first;	/* first: index of the first data line */
	U16 **wnames, *tmp;
	uint64_t nrec, next;
} DataWrap;

/* Splits line s in place into at most max cells; returns how many it has. */
static uint32_t split(char *s, char delim, char **cells, uint32_t max)
{
	uint32_t n = 0;
	for (;;) {
		char *start = s, *o = s, end;
		int quoted = *s == '"';
		s += quoted;
		while (*s && (quoted || *s != delim)) {
			if (quoted && *s == '"') {
				if (s[1] == '"')
					*o++ = *s++;
				else
					quoted = 0;
				s++;
			} else
				*o++ = *s++;
		}
		end = *s;
		*o = 0;
		if (n < max)
			cells[n] = start;
		n++;
		if (!end)
			return n;
		s++;
	}
}

/* Makes data record i the current one. */
static void load_record(DataWrap *h, uint64_t i)
{
	size_t len = h->lens[h->first + i];
	uint32_t n;
	h->rec = realloc(h->rec, len + 1);
	memcpy(h->rec, h->lines[h->first + i], len + 1);
	n = split(h->rec, h->delim, h->cells, h->nf);
	for (; n < h->nf; n++)
		h->cells[n] = "";
	h->have = 1;
}

static char *xml_value(const char *xml, const char *tag)
{
	char open[64];
	const char *p, *e;
	snprintf(open, sizeof open, "<%s>", tag);
	if (!xml || !(p = strstr(xml, open)))
		return NULL;
	p += strlen(open);
	e = strstr(p, "</");
	return strndup(p, e ? (size_t)(e - p) : strlen(p));
}

/* Reads the file into lines (no BOM, CR or empty lines) and the header. */
static int load_csv(DataWrap *h, int header)
{
	FILE *f = is_file(h->path) ? fopen(h->path, "rb") : NULL;
	size_t cap = 0, nl = 0, size;
	char *s, *first, **cells;
	uint32_t max = 1;
	if (!f)
		return -1;
	fseek(f, 0, SEEK_END);
	size = ftell(f);
	rewind(f);
	h->data = malloc(size + 1);
	size = fread(h->data, 1, size, f);
	h->data[size] = 0;
	fclose(f);
	s = h->data + (strncmp(h->data, "\xEF\xBB\xBF", 3) ? 0 : 3);
	while (*s) {
		char *e = s + strcspn(s, "\n"), *next = *e ? e + 1 : e;
		*e = 0;
		if (e > s && e[-1] == '\r')
			*--e = 0;
		if (e > s) {
			if (nl == cap) {
				cap = cap ? cap * 2 : 64;
				h->lines = realloc(h->lines, cap * sizeof *h->lines);
				h->lens = realloc(h->lens, cap * sizeof *h->lens);
			}
			h->lines[nl] = s;
			h->lens[nl++] = e - s;
		}
		s = next;
	}
	if (!nl)
		return -2;
	first = strdup(h->lines[0]);
	for (s = first; *s; s++)
		max += *s == h->delim;
	cells = malloc(max * sizeof *cells);
	h->nf = split(first, h->delim, cells, max);
	h->names = malloc(h->nf * sizeof *h->names);
	h->wnames = malloc(h->nf * sizeof *h->wnames);
	h->width = calloc(h->nf, sizeof *h->width);
	h->cells = malloc(h->nf * sizeof *h->cells);
	for (uint32_t i = 0; i < h->nf; i++) {
		char name[32];
		snprintf(name, sizeof name, "Field_%u", i + 1);
		h->names[i] = strdup(header ? cells[i] : name);
		h->wnames[i] = to_utf16(h->names[i], NULL);
	}
	free(cells);
	free(first);
	h->first = header != 0;
	h->nrec = nl - h->first;
	for (uint64_t r = 0; r < h->nrec; r++) {
		load_record(h, r);
		for (uint32_t i = 0; i < h->nf; i++) {
			int w = 0;
			for (s = h->cells[i]; *s; s++)
				w += (*s & 0xC0) != 0x80;
			if (w > h->width[i])
				h->width[i] = w;
		}
	}
	for (uint32_t i = 0; i < h->nf; i++)
		if (!h->width[i])
			h->width[i] = 254;
	h->have = 0;
	return 0;
}

void DWC_CloseDataWrap(DataWrap *h)
{
	if (!h)
		return;
	for (uint32_t i = 0; i < h->nf; i++) {
		free(h->names[i]);
		free(h->wnames[i]);
	}
	free(h->names);
	free(h->wnames);
	free(h->width);
	free(h->cells);
	free(h->lines);
	free(h->lens);
	free(h->rec);
	free(h->tmp);
	free(h->data);
	free(h->path);
	free(h);
}

DataWrap *DWC_OpenDataWrapEx(const U16 *file16, const U16 *xml16, int fmt, U16 *err)
{
	char *src = resolve(file16), *xml = to_utf8(xml16), *v;
	const char *bar = strchr(src, '|');
	DataWrap *h = calloc(1, sizeof *h);
	Str m = {0};
	int header = 1, rc = -1;
	h->path = path_part(src);
	if (bar && bar[1] && is_dir(h->path)) {	/* "folder|file" */
		Str full = {0};
		sputs(&full, h->path);
		sputs(&full, "/");
		sputs(&full, bar + 1);
		free(h->path);
		h->path = full.p;
	}
	h->delim = ',';
	if ((v = xml_value(xml, "HeaderRow")))
		header = strcasecmp(v, "False") && strcmp(v, "0");
	free(v);
	if ((v = xml_value(xml, "Delimeter")) && *v)
		h->delim = !strcmp(v, "\\t") || !strcasecmp(v, "tab") ? '\t' : *v;
	free(v);
	if (fmt < 0)
		fmt = detect(h->path);
	if (fmt < 0 || fmt == FF_CSV)
		rc = load_csv(h, header);
	free(src);
	free(xml);
	if (!rc)
		return h;
	sputs(&m, "Unable to open file: ");
	sputs(&m, h->path);
	if (rc == -2)
		sputs(&m, " (no header line)");
	else if (fmt >= 0 && fmt != FF_CSV)
		sputs(&m, " (only CSV files are supported)");
	set_err(err, m.p);
	free(m.p);
	DWC_CloseDataWrap(h);
	return NULL;
}

uint32_t DWC_GetNumFields(DataWrap *h)
{
	return h ? h->nf : 0;
}

uint64_t DWC_GetNumRecords(DataWrap *h)
{
	return h ? h->nrec : 0;
}

void DWC_GoRecord(DataWrap *h, uint64_t n)
{
	if (h) {
		h->next = n;
		h->have = 0;
	}
}

int GetNextRecord(DataWrap *h)
{
	if (!h || h->next >= h->nrec) {
		if (h)
			h->have = 0;
		return 0;
	}
	load_record(h, h->next++);
	return 1;
}

/* UTF-16 copy of s, valid until the next call on the handle. */
static U16 *ret16(DataWrap *h, const char *s)
{
	free(h->tmp);
	h->tmp = to_utf16(s, NULL);
	return h->tmp;
}

/* The current record's cell, or NULL when there is none or it is empty. */
static const char *cell(DataWrap *h, uint32_t f)
{
	return h && h->have && f < h->nf && *h->cells[f] ? h->cells[f] : NULL;
}

U16 *DWC_GetFieldInfo2(DataWrap *h, uint32_t f, int *type, int *size, int *scale)
{
	if (!h || f >= h->nf)
		return NULL;
	if (type)
		*type = 12;	/* E_FT_V_WString */
	if (size)
		*size = h->width[f];
	if (scale)
		*scale = 0;
	return h->wnames[f];
}

U16 *DWC_GetFieldSource(DataWrap *h, uint32_t f)
{
	Str s = {0};
	if (!h || f >= h->nf)
		return NULL;
	sputs(&s, "File: ");
	sputs(&s, h->path);
	ret16(h, s.p);
	free(s.p);
	return h->tmp;
}

U16 *DWC_GetFieldDescription(DataWrap *h, uint32_t f)
{
	return h && f < h->nf ? empty16 : NULL;
}

U16 *DWC_GetRecordXmlMetaData(DataWrap *h)
{
	Str s = {0};
	char num[16];
	if (!h)
		return NULL;
	sputs(&s, "<RecordInfo>");
	for (uint32_t i = 0; i < h->nf; i++) {
		snprintf(num, sizeof num, "%d", h->width[i]);
		sputs(&s, "<Field name=\"");
		sxml(&s, h->names[i]);
		sputs(&s, "\" type=\"V_WString\" size=\"");
		sputs(&s, num);
		sputs(&s, "\" source=\"File: ");
		sxml(&s, h->path);
		sputs(&s, "\"/>");
	}
	sputs(&s, "</RecordInfo>");
	ret16(h, s.p);
	free(s.p);
	return h->tmp;
}

int DWC_IsFieldNull(DataWrap *h, uint32_t f)
{
	return !cell(h, f);
}

int32_t DWC_GetFieldAsLong(DataWrap *h, uint32_t f)
{
	const char *c = cell(h, f);
	return c ? (int32_t)strtol(c, NULL, 10) : 0;
}

double DWC_GetFieldAsDouble(DataWrap *h, uint32_t f)
{
	const char *c = cell(h, f);
	return c ? strtod(c, NULL) : 0;
}

U16 *DWC_GetFieldAsString(DataWrap *h, uint32_t f)
{
	const char *c = cell(h, f);
	return h ? ret16(h, c ? c : "") : NULL;
}

U16 *DWC_GetFieldAsStringFromUTF8(DataWrap *h, uint32_t f)
{
	return DWC_GetFieldAsString(h, f);
}

U16 *DWC_GetFieldAsGeoJson(DataWrap *h, uint32_t f)
{
	return empty16;	/* no spatial fields */
}

int DWC_GetRecordLength(DataWrap *h)
{
	return h && h->have ? (int)h->lens[h->first + h->next - 1] : 0;
}

U16 *DWC_GetFieldSpatialDesc(DataWrap *h, uint32_t f)
{
	return empty16;
}

const char *DWC_GetFieldBlobText(DataWrap *h, uint32_t f)
{
	const char *c = cell(h, f);
	return c ? c : "";
}

int32_t DWC_SetSpatialFilter(DataWrap *h, double minx, double miny, double maxx, double maxy)
{
	return -1;	/* no spatial fields */
}

int32_t DWC_GetCentroid(DataWrap *h, int64_t f, double *lon, double *lat)
{
	return -1;
}

/* ---- copy and export ---- */

typedef struct { int64_t first, len; } SelectionObj;
typedef int (*Progress)(int64_t userData, double percent);

/* One CSV cell: double-quoted, quotes doubled, when it holds a comma, a quote or a line break. */
static void put_cell(FILE *f, const char *c, int last)
{
	if (c[strcspn(c, ",\"\r\n")]) {
		fputc('"', f);
		for (; *c; c++) {
			if (*c == '"')
				fputc('"', f);
			fputc(*c, f);
		}
		fputc('"', f);
	} else
		fputs(c, f);
	fputc(last ? '\n' : ',', f);
}

/* Where run s stops: past its last record, or at the end of the source. */
static int64_t run_end(const SelectionObj *s, uint64_t nrec)
{
	int64_t end = s->first + s->len < (int64_t)nrec ? s->first + s->len : (int64_t)nrec;
	return s->first < 0 || end < s->first ? s->first : end;
}

/* Writes the records of the runs sel (all when NULL) and the fields of the indexes
 * fields (all when NULL) of source src to dest as CSV; the records written, or -1. */
static int export_csv(const U16 *dest16, const U16 *src16, const SelectionObj *sel, int nsel,
	const int *fields, int nfields, Progress cb, int64_t userData, U16 *err)
{
	SelectionObj all = {0, 0};
	DataWrap *h = DWC_OpenDataWrapEx(src16, NULL, -1, err);
	char *dest = to_utf8(dest16);
	FILE *f = NULL;
	Str m = {0};
	int64_t total = 0, done = 0;
	int nf, rc = -1;
	if (!h)
		goto out;
	all.len = h->nrec;
	if (!sel) {
		sel = &all;
		nsel = 1;
	}
	nf = fields ? nfields : (int)h->nf;
	for (int i = 0; i < nf; i++) {
		if (fields && (fields[i] < 0 || (uint32_t)fields[i] >= h->nf)) {
			char num[64];
			snprintf(num, sizeof num, "No field %d in ", fields[i]);
			sputs(&m, num);
			sputs(&m, h->path);
			goto out;
		}
	}
	if (!(f = fopen(dest, "wb"))) {
		sputs(&m, "Unable to write file: ");
		sputs(&m, dest);
		sputs(&m, ": ");
		sputs(&m, strerror(errno));
		goto out;
	}
	for (int i = 0; i < nf; i++)
		put_cell(f, h->names[fields ? fields[i] : i], i == nf - 1);
	for (int s = 0; s < nsel; s++)
		total += run_end(&sel[s], h->nrec) - sel[s].first;
	for (int s = 0; s < nsel; s++) {
		for (int64_t r = sel[s].first; r < run_end(&sel[s], h->nrec); r++) {
			load_record(h, r);
			for (int i = 0; i < nf; i++) {
				const char *c = cell(h, fields ? fields[i] : i);
				put_cell(f, c ? c : "", i == nf - 1);
			}
			if (++done < total && cb)
				cb(userData, 100.0 * done / total);
		}
	}
	if (cb)
		cb(userData, 100);
	rc = (int)done;
out:
	if (f && fclose(f) && !m.p) {
		sputs(&m, "Unable to write file: ");
		sputs(&m, dest);
	}
	if (m.p)
		rc = -1;
	if (h)
		set_err(err, m.p ? m.p : "");
	free(m.p);
	free(dest);
	DWC_CloseDataWrap(h);
	return rc;
}

int DWC_CopyDataWrapFile(const U16 *dest, const U16 *src, Progress cb, int64_t userData, U16 *err)
{
	return export_csv(dest, src, NULL, 0, NULL, 0, cb, userData, err);
}

int DWC_ExportYxdb(const U16 *dest, const U16 *src, const SelectionObj *sel, int nsel, const int *fields, int nfields,
	Progress cb, int64_t userData, U16 *err)
{
	return export_csv(dest, src, sel, nsel, fields, nfields, cb, userData, err);
}

/* ---- dialogs ---- */

/* Asks q on standard error and reads one line from standard input, trimmed;
 * "" for an empty line or end of input. */
static char *ask(const char *q)
{
	char *s;
	size_t n, b = 0;
	fputs(q, stderr);
	fflush(stderr);
	s = read_line();
	n = strlen(s);
	while (n && isspace((unsigned char)s[n - 1]))
		s[--n] = 0;
	while (isspace((unsigned char)s[b]))
		b++;
	memmove(s, s + b, n - b + 1);
	return s;
}

int GUI_NewOLEDBConnection(U16 *buf, int len)
{
	static char *pending;	/* an answer that did not fit, for the caller's retry */
	char *a = pending ? pending : ask("OLE DB connection string: ");
	int r = put16(buf, len, a);
	pending = r < 0 ? a : NULL;
	if (r >= 0)
		free(a);
	return r;
}

int GUI_BrowseForDataWrap_C2(int bOpen, int flagsOn, int flagsOff, U16 *buf, int len, int *pnFlags, int bAmDalladex)
{
	char *cur = buf && len > 0 ? to_utf8(buf) : strdup(""), *a, *src;
	int flags = 0, r = 0, fmt;
	Str q = {0};
	sputs(&q, bOpen ? "Data source to open" : "Data source to save");
	if (*cur) {
		sputs(&q, " [");
		sputs(&q, cur);
		sputs(&q, "]");
	}
	sputs(&q, ": ");
	a = ask(q.p);
	if (*a) {
		src = strncasecmp(a, "aka:", 4) ? NULL : alias_lookup(a);
		fmt = detect(src ? src : a);
		flags = DWC_GetFileFormatFlags(fmt) | (fmt == FF_GDB ? FILE_FLAG_SELECTED_AS_GDB : 0);
		r = put16(buf, len, a);
		r = r < 0 ? r : 1;
		free(src);
	} else if (buf && len > 0)
		buf[0] = 0;
	if (pnFlags)
		*pnFlags = flags;
	free(a);
	free(q.p);
	free(cur);
	return r;
}

/*
 * Stand-in for ESET's eraapi.dll (ERA 5 client API), built as liberaapi.so and loaded by
 * 002's G1_Native through the dllmap in EraApiWrapper.dll.config.
 *
 * It has the functions of eraapi.dll that G1_Server calls (GAPS.md 2.4). Query, parameter and
 * client-list objects are kept here; connect, queries, policies, tasks, licences, data export and
 * password encryption go to the EraServer stand-in given to era_Connect, one JSON line per call
 * ({"G1.<function>": {...}}), one JSON line back ({"error": <code>, "message": ..., ...}).
 *
 * Platform forms (Mono on Linux): strings arrive as UTF-16 (the imports say CharSet.Unicode);
 * cells and column names the wrapper reads with Marshal.PtrToStringAuto go back as UTF-8 char*
 * (SystemDefaultCharSize is 1 there); fields of structures marshalled with CharSet.Unicode
 * (ByValTStr, string members) are UTF-16. bool parameters are 4-byte BOOLs, enums are int.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <stdarg.h>
#include <unistd.h>
#include <pthread.h>
#include <netdb.h>
#include <sys/socket.h>
#include <sys/types.h>

#define ERAERROR_SUCCESS            0
#define ERAERROR_BASE               2000
#define ERAERROR_CONNECTION_FAILED  2001
#define ERAERROR_NOT_CONNECTED      2002
#define ERAERROR_LOGIN_FAILED       2003
#define ERAERROR_INVALID_PARAMETER  2004
#define ERAERROR_NOT_FOUND          2005
#define ERAERROR_FILE               2006
#define ERAERROR_INVALID_LICENSE    2007
#define ERAERROR_COMMUNICATION      2008

static const struct { uint32_t code; const char *text; } error_texts[] = {
    { ERAERROR_SUCCESS, "The operation completed successfully." },
    { ERAERROR_CONNECTION_FAILED, "Unable to connect to the ERA Server." },
    { ERAERROR_NOT_CONNECTED, "Not connected to the ERA Server." },
    { ERAERROR_LOGIN_FAILED, "Invalid user name or password." },
    { ERAERROR_INVALID_PARAMETER, "Invalid parameter." },
    { ERAERROR_NOT_FOUND, "The requested object does not exist." },
    { ERAERROR_FILE, "Unable to read or write the file." },
    { ERAERROR_INVALID_LICENSE, "The license file is not valid." },
    { ERAERROR_COMMUNICATION, "Communication with the ERA Server failed." },
};

/* ---- strings ---- */

typedef uint16_t wchr;

static char *u8_from_w(const wchr *w)
{
    size_t n = 0, i = 0, o = 0;
    char *s;
    if (!w) return NULL;
    while (w[n]) n++;
    s = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = (char)(0xC0 | (c >> 6)); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { s[o++] = (char)(0xE0 | (c >> 12)); s[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else { s[o++] = (char)(0xF0 | (c >> 18)); s[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); s[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[o] = 0;
    return s;
}

/* UTF-8 into a UTF-16 buffer of cap units (NUL included); returns units written without NUL */
static size_t w_from_u8(const char *s, wchr *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    size_t o = 0;
    while (*p && o + 1 < cap) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0xF) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (o + 2 >= cap) break;
            c -= 0x10000;
            out[o++] = (wchr)(0xD800 + (c >> 10));
            out[o++] = (wchr)(0xDC00 + (c & 0x3FF));
        } else out[o++] = (wchr)c;
    }
    out[o] = 0;
    return o;
}

static wchr *w_dup_u8(const char *s)
{
    size_t cap = strlen(s ? s : "") + 1;
    wchr *w = malloc(cap * sizeof(wchr));
    w_from_u8(s, w, cap);
    return w;
}

static char *sdup(const char *s) { return s ? strdup(s) : NULL; }

/* ---- JSON out ---- */

typedef struct { char *s; size_t n, cap; } Buf;

static void b_put(Buf *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->n, s, n);
    b->n += n;
    b->s[b->n] = 0;
}

static void b_fmt(Buf *b, const char *fmt, ...)
{
    char tmp[256];
    va_list ap;
    int n;
    va_start(ap, fmt);
    n = vsnprintf(tmp, sizeof tmp, fmt, ap);
    va_end(ap);
    b_put(b, tmp, (size_t)n);
}

static void b_str(Buf *b, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    if (!s) { b_put(b, "null", 4); return; }
    b_put(b, "\"", 1);
    for (; *p; p++) {
        if (*p == '"' || *p == '\\') { b_put(b, "\\", 1); b_put(b, (const char *)p, 1); }
        else if (*p == '\n') b_put(b, "\\n", 2);
        else if (*p == '\r') b_put(b, "\\r", 2);
        else if (*p == '\t') b_put(b, "\\t", 2);
        else if (*p < 0x20) b_fmt(b, "\\u%04x", *p);
        else b_put(b, (const char *)p, 1);
    }
    b_put(b, "\"", 1);
}

static void b_key(Buf *b, const char *k) { if (b->n && b->s[b->n - 1] != '{' && b->s[b->n - 1] != '[') b_put(b, ",", 1); b_str(b, k); b_put(b, ":", 1); }
static void b_kstr(Buf *b, const char *k, const char *v) { b_key(b, k); b_str(b, v); }
static void b_kint(Buf *b, const char *k, long long v) { b_key(b, k); b_fmt(b, "%lld", v); }
static void b_kbool(Buf *b, const char *k, int v) { b_key(b, k); b_put(b, v ? "true" : "false", v ? 4 : 5); }
static void b_kstrs(Buf *b, const char *k, char **v, size_t n)
{
    size_t i;
    b_key(b, k);
    b_put(b, "[", 1);
    for (i = 0; i < n; i++) { if (i) b_put(b, ",", 1); b_str(b, v[i]); }
    b_put(b, "]", 1);
}

/* ---- JSON in ---- */

enum { J_NULL, J_FALSE, J_TRUE, J_NUM, J_STR, J_ARR, J_OBJ };
typedef struct J { int t; char *s; double n; struct J **v; char **k; size_t len; } J;

static void j_free(J *j)
{
    size_t i;
    if (!j) return;
    for (i = 0; i < j->len; i++) { j_free(j->v[i]); if (j->k) free(j->k[i]); }
    free(j->v); free(j->k); free(j->s); free(j);
}

static void j_ws(const char **p) { while (**p == ' ' || **p == '\t' || **p == '\r' || **p == '\n') (*p)++; }

static char *j_pstr(const char **p)
{
    Buf b = { 0 };
    (*p)++;
    while (**p && **p != '"') {
        if (**p == '\\') {
            char e = *++(*p);
            (*p)++;
            if (e == 'u') {
                unsigned c = 0, lo = 0; wchr w[3] = { 0 }; char *u;
                sscanf(*p, "%4x", &c); *p += 4;
                w[0] = (wchr)c;
                if (c >= 0xD800 && c < 0xDC00 && (*p)[0] == '\\' && (*p)[1] == 'u') { sscanf(*p + 2, "%4x", &lo); *p += 6; w[1] = (wchr)lo; }
                u = u8_from_w(w); b_put(&b, u, strlen(u)); free(u);
            } else {
                char c = e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == 'b' ? '\b' : e == 'f' ? '\f' : e;
                b_put(&b, &c, 1);
            }
        } else { b_put(&b, *p, 1); (*p)++; }
    }
    if (**p) (*p)++;
    if (!b.s) b_put(&b, "", 0);
    return b.s;
}

static J *j_pval(const char **p)
{
    J *j = calloc(1, sizeof(J));
    j_ws(p);
    if (**p == '{' || **p == '[') {
        int obj = **p == '{';
        j->t = obj ? J_OBJ : J_ARR;
        (*p)++;
        for (;;) {
            j_ws(p);
            if (**p == '}' || **p == ']') { (*p)++; break; }
            if (!**p) break;
            j->v = realloc(j->v, (j->len + 1) * sizeof(J *));
            if (obj) {
                j->k = realloc(j->k, (j->len + 1) * sizeof(char *));
                j->k[j->len] = j_pstr(p);
                j_ws(p);
                if (**p == ':') (*p)++;
            }
            j->v[j->len++] = j_pval(p);
            j_ws(p);
            if (**p == ',') (*p)++;
        }
    } else if (**p == '"') { j->t = J_STR; j->s = j_pstr(p); }
    else if (!strncmp(*p, "true", 4)) { j->t = J_TRUE; *p += 4; }
    else if (!strncmp(*p, "false", 5)) { j->t = J_FALSE; *p += 5; }
    else if (!strncmp(*p, "null", 4)) { j->t = J_NULL; *p += 4; }
    else {
        char *end;
        j->t = J_NUM;
        j->n = strtod(*p, &end);
        j->s = strndup(*p, (size_t)(end - *p));
        *p = end > *p ? end : *p + (**p ? 1 : 0);
    }
    return j;
}

static J *j_get(J *j, const char *k)
{
    size_t i;
    if (!j || j->t != J_OBJ) return NULL;
    for (i = 0; i < j->len; i++) if (!strcmp(j->k[i], k)) return j->v[i];
    return NULL;
}

static const char *j_text(J *j) { return j && (j->t == J_STR || j->t == J_NUM) ? j->s : ""; }
static double j_num(J *j) { return !j ? 0 : j->t == J_NUM ? j->n : j->t == J_TRUE ? 1 : j->t == J_STR ? strtod(j->s, NULL) : 0; }

/* ---- connection ---- */

static pthread_mutex_t conn_lock = PTHREAD_MUTEX_INITIALIZER;
static int conn_fd = -1;
static __thread uint32_t last_code;
static __thread char last_message[512];

static uint32_t fail(uint32_t code, const char *message)
{
    last_code = code;
    last_message[0] = 0;
    if (message && *message) snprintf(last_message, sizeof last_message, "%s", message);
    return code;
}

static int send_all(int fd, const char *s, size_t n)
{
    while (n) {
        ssize_t w = send(fd, s, n, MSG_NOSIGNAL);
        if (w <= 0) return -1;
        s += w; n -= (size_t)w;
    }
    return 0;
}

static char *recv_line(int fd)
{
    Buf b = { 0 };
    char c;
    for (;;) {
        ssize_t r = recv(fd, &c, 1, 0);
        if (r <= 0) { free(b.s); return NULL; }
        if (c == '\n') break;
        b_put(&b, &c, 1);
    }
    if (!b.s) b_put(&b, "", 0);
    return b.s;
}

/* one request line {"G1.<name>": <props>}, one reply line; *err gets the reply's error code */
static J *call(const char *name, Buf *props, uint32_t *err)
{
    Buf line = { 0 };
    char *reply = NULL;
    J *j, *e;
    b_put(&line, "{", 1);
    b_str(&line, name);
    b_put(&line, ":", 1);
    if (props && props->s) b_put(&line, props->s, props->n); else b_put(&line, "{}", 2);
    b_put(&line, "}\n", 2);
    free(props ? props->s : NULL);
    pthread_mutex_lock(&conn_lock);
    if (conn_fd >= 0 && send_all(conn_fd, line.s, line.n) == 0) reply = recv_line(conn_fd);
    else if (conn_fd < 0) { pthread_mutex_unlock(&conn_lock); free(line.s); *err = fail(ERAERROR_NOT_CONNECTED, NULL); return NULL; }
    pthread_mutex_unlock(&conn_lock);
    free(line.s);
    if (!reply) { *err = fail(ERAERROR_COMMUNICATION, NULL); return NULL; }
    { const char *p = reply; j = j_pval(&p); }
    free(reply);
    if ((e = j_get(j, "Error")) != NULL) {
        *err = fail(ERAERROR_COMMUNICATION, j_text(j_get(e, "message")));
        j_free(j);
        return NULL;
    }
    *err = (uint32_t)j_num(j_get(j, "error"));
    if (*err != ERAERROR_SUCCESS) { fail(*err, j_text(j_get(j, "message"))); j_free(j); return NULL; }
    return j;
}

uint32_t era_Disconnect(void)
{
    pthread_mutex_lock(&conn_lock);
    if (conn_fd >= 0) close(conn_fd);
    conn_fd = -1;
    pthread_mutex_unlock(&conn_lock);
    return ERAERROR_SUCCESS;
}

uint32_t era_Connect(const wchr *host, uint16_t port, const wchr *user, const wchr *password, int32_t domainAuthentication, int32_t useSessionCredentials)
{
    struct addrinfo hints = { 0 }, *res = NULL, *ai;
    char portText[8], *h = u8_from_w(host), *u = u8_from_w(user), *pw = u8_from_w(password);
    int fd = -1;
    uint32_t err;
    Buf b = { 0 };
    J *r;

    era_Disconnect();
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    snprintf(portText, sizeof portText, "%u", port);
    if (h && getaddrinfo(h, portText, &hints, &res) == 0) {
        for (ai = res; ai && fd < 0; ai = ai->ai_next) {
            fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
            if (fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) { close(fd); fd = -1; }
        }
        freeaddrinfo(res);
    }
    if (fd < 0) { free(h); free(u); free(pw); return fail(ERAERROR_CONNECTION_FAILED, NULL); }
    pthread_mutex_lock(&conn_lock);
    conn_fd = fd;
    pthread_mutex_unlock(&conn_lock);

    b_put(&b, "{", 1);
    b_kstr(&b, "host", h);
    b_kint(&b, "port", port);
    b_kstr(&b, "user", u);
    b_kstr(&b, "password", pw);
    b_kbool(&b, "domain_authentication", domainAuthentication);
    b_kbool(&b, "session_credentials", useSessionCredentials);
    b_put(&b, "}", 1);
    free(h); free(u); free(pw);
    r = call("G1.era_Connect", &b, &err);
    j_free(r);
    if (err != ERAERROR_SUCCESS) era_Disconnect();
    return err;
}

void era_ThreadDataCleanup(void)
{
    last_code = 0;
    last_message[0] = 0;
}

uint32_t era_GetErrorMessage(uint32_t errorCode, wchr *errorMessage, uint32_t *bufferSize)
{
    const char *text = NULL;
    size_t i;
    if (errorCode != ERAERROR_SUCCESS && errorCode == last_code && last_message[0]) text = last_message;
    for (i = 0; !text && i < sizeof error_texts / sizeof error_texts[0]; i++)
        if (error_texts[i].code == errorCode) text = error_texts[i].text;
    if (!text) return ERAERROR_INVALID_PARAMETER;
    if (!errorMessage || !bufferSize || *bufferSize == 0) return ERAERROR_INVALID_PARAMETER;
    *bufferSize = (uint32_t)w_from_u8(text, errorMessage, *bufferSize) + 1;
    return ERAERROR_SUCCESS;
}

/* ---- tables (query, group, policy readers) ---- */

typedef struct { char *header; } ColumnHead;       /* read through PtrToStringAuto: UTF-8 */

typedef struct {
    void **columns;                /* ColumnHead* each */
    uint32_t columns_count;
    uint64_t limit;
    int32_t limit_set;
    uint64_t nextRowIndex;
} TableReader;

typedef struct {
    char **fields;
    uint32_t fields_count;
    char **prettyFields;
    uint32_t prettyFields_count;
} TableRow;

typedef struct {
    TableReader pub;               /* first: the wrapper reads it */
    ColumnHead *heads;
    char ***rows;                  /* rows[r][c] */
    uint64_t rows_count;
    int released;
} Reader;

static Reader *reader_from(J *reply, int64_t limit)
{
    Reader *r = calloc(1, sizeof(Reader));
    J *cols = j_get(reply, "columns"), *rows = j_get(reply, "rows");
    size_t c, i, n = cols ? cols->len : 0;
    r->heads = calloc(n ? n : 1, sizeof(ColumnHead));
    r->pub.columns = calloc(n ? n : 1, sizeof(void *));
    r->pub.columns_count = (uint32_t)n;
    for (c = 0; c < n; c++) { r->heads[c].header = sdup(j_text(cols->v[c])); r->pub.columns[c] = &r->heads[c]; }
    r->rows_count = rows ? rows->len : 0;
    r->rows = calloc(r->rows_count ? r->rows_count : 1, sizeof(char **));
    for (i = 0; i < r->rows_count; i++) {
        r->rows[i] = calloc(n ? n : 1, sizeof(char *));
        for (c = 0; c < n; c++) r->rows[i][c] = sdup(c < rows->v[i]->len ? j_text(rows->v[i]->v[c]) : "");
    }
    if (limit >= 0) { r->pub.limit = (uint64_t)limit; r->pub.limit_set = 1; }
    return r;
}

static void reader_release(Reader *r)
{
    uint64_t i;
    uint32_t c;
    if (!r || r->released) return;
    for (i = 0; i < r->rows_count; i++) { for (c = 0; c < r->pub.columns_count; c++) free(r->rows[i][c]); free(r->rows[i]); }
    for (c = 0; c < r->pub.columns_count; c++) free(r->heads[c].header);
    free(r->rows); free(r->heads); free(r->pub.columns);
    r->rows = NULL; r->heads = NULL; r->pub.columns = NULL;
    r->rows_count = 0; r->pub.columns_count = 0;
    r->released = 1;
}

/* next row, NULL (with success) after the last one */
static uint32_t reader_next(Reader *r, TableRow **row)
{
    TableRow *t;
    if (!r || !row) return ERAERROR_INVALID_PARAMETER;
    *row = NULL;
    if (r->pub.nextRowIndex >= r->rows_count) return ERAERROR_SUCCESS;
    t = calloc(1, sizeof(TableRow));
    t->fields = t->prettyFields = r->rows[r->pub.nextRowIndex++];
    t->fields_count = t->prettyFields_count = r->pub.columns_count;
    *row = t;
    return ERAERROR_SUCCESS;
}

void *era_TableRow_delete(TableRow *row) { free(row); return NULL; }

/* ---- queries ---- */

typedef struct { char *column; int sign; char *value; } Condition;
typedef struct {
    char *table;
    char **columns; size_t columns_count;
    int all_columns;
    Condition *conds; size_t conds_count;
    Condition *alts; size_t alts_count;
    char **order; int *order_desc; size_t order_count;
    int64_t skip, limit;
} Query;

static const char *sign_names[] = { "EQUALS", "NOT_EQUALS", "GREATER", "LESS", "GREATER_EQUAL", "LESS_EQUAL", "LIKE", "NOTLIKE" };

void *era_Query_new(void) { Query *q = calloc(1, sizeof(Query)); q->skip = -1; q->limit = -1; return q; }

void era_Query_delete(Query *q)
{
    size_t i;
    if (!q) return;
    free(q->table);
    for (i = 0; i < q->columns_count; i++) free(q->columns[i]);
    for (i = 0; i < q->conds_count; i++) { free(q->conds[i].column); free(q->conds[i].value); }
    for (i = 0; i < q->alts_count; i++) { free(q->alts[i].column); free(q->alts[i].value); }
    for (i = 0; i < q->order_count; i++) free(q->order[i]);
    free(q->columns); free(q->conds); free(q->alts); free(q->order); free(q->order_desc); free(q);
}

void era_Query_SetTable(Query *q, const wchr *name) { free(q->table); q->table = u8_from_w(name); }
void era_Query_SetAllColumns(Query *q) { q->all_columns = 1; }
void era_Query_SetSkip(Query *q, int64_t skip) { q->skip = skip; }
void era_Query_SetLimit(Query *q, int64_t limit) { q->limit = limit; }

void era_Query_AddColumn(Query *q, const wchr *name)
{
    q->columns = realloc(q->columns, (q->columns_count + 1) * sizeof(char *));
    q->columns[q->columns_count++] = u8_from_w(name);
}

void era_Query_AddOrderBy(Query *q, const wchr *name, int32_t descending)
{
    q->order = realloc(q->order, (q->order_count + 1) * sizeof(char *));
    q->order_desc = realloc(q->order_desc, (q->order_count + 1) * sizeof(int));
    q->order[q->order_count] = u8_from_w(name);
    q->order_desc[q->order_count++] = descending;
}

static void add_condition(Condition **list, size_t *n, const wchr *column, int sign, const wchr *value)
{
    *list = realloc(*list, (*n + 1) * sizeof(Condition));
    (*list)[*n].column = u8_from_w(column);
    (*list)[*n].sign = sign;
    (*list)[*n].value = u8_from_w(value);
    (*n)++;
}

void era_Query_AddCondition(Query *q, const wchr *column, int32_t sign, const wchr *value) { add_condition(&q->conds, &q->conds_count, column, sign, value); }
void era_Query_AddConditionAlternative(Query *q, const wchr *column, int32_t sign, const wchr *value) { add_condition(&q->alts, &q->alts_count, column, sign, value); }

static void b_conditions(Buf *b, const char *key, Condition *c, size_t n)
{
    size_t i;
    b_key(b, key);
    b_put(b, "[", 1);
    for (i = 0; i < n; i++) {
        b_put(b, i ? ",{" : "{", i ? 2 : 1);
        b_kstr(b, "column", c[i].column);
        b_kstr(b, "sign", c[i].sign >= 0 && c[i].sign < 8 ? sign_names[c[i].sign] : "");
        b_kstr(b, "value", c[i].value);
        b_put(b, "}", 1);
    }
    b_put(b, "]", 1);
}

static Buf query_props(Query *q)
{
    Buf b = { 0 };
    size_t i;
    b_put(&b, "{", 1);
    b_kstr(&b, "table", q->table);
    b_kbool(&b, "all_columns", q->all_columns || q->columns_count == 0);
    b_kstrs(&b, "columns", q->columns, q->columns_count);
    b_conditions(&b, "conditions", q->conds, q->conds_count);
    b_conditions(&b, "alternative_conditions", q->alts, q->alts_count);
    b_key(&b, "order_by");
    b_put(&b, "[", 1);
    for (i = 0; i < q->order_count; i++) {
        b_put(&b, i ? ",{" : "{", i ? 2 : 1);
        b_kstr(&b, "column", q->order[i]);
        b_kbool(&b, "descending", q->order_desc[i]);
        b_put(&b, "}", 1);
    }
    b_put(&b, "]", 1);
    b_kint(&b, "skip", q->skip);
    b_kint(&b, "limit", q->limit);
    b_put(&b, "}", 1);
    return b;
}

uint32_t era_GetCount(Query *q, uint32_t *count)
{
    uint32_t err;
    Buf b = query_props(q);
    J *r = call("G1.era_GetCount", &b, &err);
    if (count) *count = r ? (uint32_t)j_num(j_get(r, "count")) : 0;
    j_free(r);
    return err;
}

uint32_t era_OpenQuery(Query *q, Reader **reader)
{
    uint32_t err;
    Buf b = query_props(q);
    J *r = call("G1.era_OpenQuery", &b, &err);
    if (r) *reader = reader_from(r, q->limit);
    j_free(r);
    return err;
}

uint32_t era_ReadRow(Reader *reader, TableRow **row) { return reader_next(reader, row); }
void *era_TableReader_delete(Reader *reader) { reader_release(reader); return NULL; }
uint32_t era_CloseQuery(Reader *reader) { reader_release(reader); free(reader); return ERAERROR_SUCCESS; }

/* column descriptions: Era_ColumnInfo, marshalled with CharSet.Unicode (UTF-16 strings) */
typedef struct {
    wchr *header;
    wchr *header_pretty;
    int32_t type;
    wchr *typeName;
    char **typeValues;             /* read through PtrToStringAuto: UTF-8 */
    uint32_t typeValues_count;
    int32_t multipleValues;
} ColumnInfo;

static const char *type_names[] = { "TEXT", "NUMBER", "BOOL", "IP_ADDRESS", "VERSION", "DATETIME", "DATA_STATE", "LOGLEVEL", "SCANTYPE",
    "BLOB_STATE", "SCHEDULER_FREQUENCY", "TASK_STATE", "TASK_TYPE", "TASK_CLIENT_STATE", "RITYPE", "RISTATE", "RIDIAG", "MAC_ADDRESS",
    "GROUP_TYPE", "POLICY_OVERRIDE" };

uint32_t era_GetColumnsInfo(const wchr *tableName, TableReader **tableReader)
{
    uint32_t err;
    Buf b = { 0 };
    char *t = u8_from_w(tableName);
    J *r, *cols;
    size_t i, k;
    b_put(&b, "{", 1);
    b_kstr(&b, "table", t);
    b_put(&b, "}", 1);
    free(t);
    r = call("G1.era_GetColumnsInfo", &b, &err);
    if (r) {
        TableReader *tr = calloc(1, sizeof(TableReader));
        cols = j_get(r, "columns");
        tr->columns_count = cols ? (uint32_t)cols->len : 0;
        tr->columns = calloc(tr->columns_count ? tr->columns_count : 1, sizeof(void *));
        for (i = 0; i < tr->columns_count; i++) {
            ColumnInfo *ci = calloc(1, sizeof(ColumnInfo));
            J *c = cols->v[i], *values = j_get(c, "values");
            ci->header = w_dup_u8(j_text(j_get(c, "header")));
            ci->header_pretty = w_dup_u8(j_text(j_get(c, "header_pretty")));
            ci->typeName = w_dup_u8(j_text(j_get(c, "type")));
            for (k = 0; k < sizeof type_names / sizeof type_names[0]; k++)
                if (!strcmp(type_names[k], j_text(j_get(c, "type")))) ci->type = (int32_t)k;
            ci->typeValues_count = values ? (uint32_t)values->len : 0;
            ci->typeValues = calloc(ci->typeValues_count ? ci->typeValues_count : 1, sizeof(char *));
            for (k = 0; k < ci->typeValues_count; k++) ci->typeValues[k] = sdup(j_text(values->v[k]));
            ci->multipleValues = j_get(c, "multiple_values") && j_get(c, "multiple_values")->t == J_TRUE;
            tr->columns[i] = ci;
        }
        *tableReader = tr;
    }
    j_free(r);
    return err;
}

/* ---- groups ---- */

typedef struct { int32_t displayType; } GroupQuery;
typedef struct { TableReader *tableReader; int32_t displayType; Reader *reader; } GroupReader;

void *era_GroupQuery_new(void) { return calloc(1, sizeof(GroupQuery)); }
void era_GroupQuery_delete(GroupQuery *q) { free(q); }
void era_GroupQuery_SetDisplayType(GroupQuery *q, int32_t displayType) { q->displayType = displayType; }

uint32_t era_OpenGroupQuery(GroupQuery *q, GroupReader **reader)
{
    uint32_t err;
    Buf b = { 0 };
    J *r;
    b_put(&b, "{", 1);
    b_kstr(&b, "display_type", q->displayType == 1 ? "TREE" : "TABLE");
    b_put(&b, "}", 1);
    r = call("G1.era_OpenGroupQuery", &b, &err);
    if (r) {
        GroupReader *g = calloc(1, sizeof(GroupReader));
        g->reader = reader_from(r, -1);
        g->tableReader = &g->reader->pub;
        g->displayType = q->displayType;
        *reader = g;
    }
    j_free(r);
    return err;
}

uint32_t era_ReadGroupRow(GroupReader *g, TableRow **row) { return reader_next(g ? g->reader : NULL, row); }
void *era_GroupTableReader_delete(GroupReader *g) { if (g) reader_release(g->reader); return NULL; }
uint32_t era_CloseGroupQuery(GroupReader *g) { if (g) { reader_release(g->reader); free(g->reader); free(g); } return ERAERROR_SUCCESS; }

/* ---- policies ---- */

typedef struct { int32_t displayType; } PolicyQuery;
typedef struct { TableReader *tableReader; wchr *serverName; int32_t displayType; Reader *reader; } PolicyReader;

void *era_PolicyQuery_new(void) { return calloc(1, sizeof(PolicyQuery)); }
void era_PolicyQuery_delete(PolicyQuery *q) { free(q); }
void era_PolicyQuery_SetDisplayType(PolicyQuery *q, int32_t displayType) { q->displayType = displayType; }

uint32_t era_OpenPolicyQuery(PolicyQuery *q, PolicyReader **reader)
{
    uint32_t err;
    Buf b = { 0 };
    J *r;
    b_put(&b, "{", 1);
    b_kstr(&b, "display_type", q->displayType == 1 ? "TREE" : "TABLE");
    b_put(&b, "}", 1);
    r = call("G1.era_OpenPolicyQuery", &b, &err);
    if (r) {
        PolicyReader *p = calloc(1, sizeof(PolicyReader));
        p->reader = reader_from(r, -1);
        p->tableReader = &p->reader->pub;
        p->serverName = w_dup_u8(j_text(j_get(r, "server_name")));
        p->displayType = q->displayType;
        *reader = p;
    }
    j_free(r);
    return err;
}

uint32_t era_ReadPolicyRow(PolicyReader *p, TableRow **row) { return reader_next(p ? p->reader : NULL, row); }
void era_PolicyTableReader_delete(PolicyReader *p) { if (p) reader_release(p->reader); }
uint32_t era_ClosePolicyQuery(PolicyReader *p) { if (p) { reader_release(p->reader); free(p->reader); free(p->serverName); free(p); } return ERAERROR_SUCCESS; }

typedef struct { int32_t selection; uint32_t policyId; } PolicyReplacement;
static const char *replacement_names[] = { "NOT_SELECTED", "DEFAULT_CLIENTS_POLICY", "DEFAULT_UPPER_SERVER_POLICY", "NOT_AVAILABLE", "POLICY_ID" };

void *era_PolicyReplacement_new(void) { return calloc(1, sizeof(PolicyReplacement)); }
void era_PolicyReplacement_SelectDefaultClientsPolicy(PolicyReplacement *r) { r->selection = 1; }
void era_PolicyReplacement_SelectDefaultUpperServerPolicy(PolicyReplacement *r) { r->selection = 2; }
void era_PolicyReplacement_SelectNotAvailable(PolicyReplacement *r) { r->selection = 3; }
void era_PolicyReplacement_SelectPolicy(PolicyReplacement *r, uint32_t policyId) { r->selection = 4; r->policyId = policyId; }

static void b_replacement(Buf *b, const char *key, PolicyReplacement *r)
{
    b_key(b, key);
    if (!r) { b_put(b, "null", 4); return; }
    b_put(b, "{", 1);
    b_kstr(b, "selection", r->selection >= 0 && r->selection < 5 ? replacement_names[r->selection] : "");
    b_kint(b, "policy_id", r->policyId);
    b_put(b, "}", 1);
}

typedef struct {
    char *name, *description, *config_path;
    uint32_t parent_id;
    int parent_set;
    int default_for_clients;       /* -1 unset, else Era_PolicyFlagState */
} PolicyParams;
static const char *flag_names[] = { "SET", "UNSET", "NOCHANGE" };

void *era_PolicyParams_new(void) { PolicyParams *p = calloc(1, sizeof(PolicyParams)); p->default_for_clients = -1; return p; }
void era_PolicyParams_SetName(PolicyParams *p, const wchr *name) { free(p->name); p->name = u8_from_w(name); }
void era_PolicyParams_SetDescription(PolicyParams *p, const wchr *description) { free(p->description); p->description = u8_from_w(description); }
void era_PolicyParams_SetConfigXml(PolicyParams *p, const wchr *configXml) { free(p->config_path); p->config_path = u8_from_w(configXml); }
void era_PolicyParams_SetParentId(PolicyParams *p, uint32_t parentId) { p->parent_id = parentId; p->parent_set = 1; }
void era_PolicyParams_SetSetAsDefaultForClients(PolicyParams *p, int32_t state) { p->default_for_clients = state; }

/* file as UTF-8 text (UTF-16 files with a BOM are converted, a UTF-8 BOM is dropped) */
static char *read_text(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    Buf b = { 0 };
    char chunk[4096];
    size_t n;
    if (!f) return NULL;
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) b_put(&b, chunk, n);
    fclose(f);
    if (!b.s) b_put(&b, "", 0);
    if (b.n >= 2 && (unsigned char)b.s[0] == 0xFF && (unsigned char)b.s[1] == 0xFE) {
        size_t i, units = (b.n - 2) / 2;
        wchr *w = malloc((units + 1) * sizeof(wchr));
        char *s;
        for (i = 0; i < units; i++) w[i] = (wchr)((unsigned char)b.s[2 + 2 * i] | ((unsigned char)b.s[3 + 2 * i] << 8));
        w[units] = 0;
        s = u8_from_w(w);
        free(w); free(b.s);
        return s;
    }
    if (b.n >= 3 && !memcmp(b.s, "\xEF\xBB\xBF", 3)) memmove(b.s, b.s + 3, b.n - 2);
    return b.s;
}

/* params as JSON; 0 if the configuration file cannot be read */
static int b_policy_params(Buf *b, PolicyParams *p)
{
    char *xml = NULL;
    if (p->config_path && !(xml = read_text(p->config_path))) return 0;
    b_key(b, "params");
    b_put(b, "{", 1);
    if (p->name) b_kstr(b, "name", p->name);
    if (p->description) b_kstr(b, "description", p->description);
    if (xml) b_kstr(b, "config_xml", xml);
    if (p->parent_set) b_kint(b, "parent_id", p->parent_id);
    if (p->default_for_clients >= 0 && p->default_for_clients < 3) b_kstr(b, "default_for_clients", flag_names[p->default_for_clients]);
    b_put(b, "}", 1);
    free(xml);
    return 1;
}

uint32_t era_Policy_create(uint32_t *createdPolicyId, PolicyParams *params)
{
    uint32_t err;
    Buf b = { 0 };
    J *r;
    b_put(&b, "{", 1);
    if (!b_policy_params(&b, params)) { free(b.s); return fail(ERAERROR_FILE, NULL); }
    b_put(&b, "}", 1);
    r = call("G1.era_Policy_create", &b, &err);
    if (r && createdPolicyId) *createdPolicyId = (uint32_t)j_num(j_get(r, "policy_id"));
    j_free(r);
    return err;
}

uint32_t era_Policy_update(uint32_t policyId, PolicyParams *params, PolicyReplacement *forReplicatedClients, PolicyReplacement *defaultForLowerServers, PolicyReplacement *defaultForPrimaryClients)
{
    uint32_t err;
    Buf b = { 0 };
    b_put(&b, "{", 1);
    b_kint(&b, "policy_id", policyId);
    if (!b_policy_params(&b, params)) { free(b.s); return fail(ERAERROR_FILE, NULL); }
    b_replacement(&b, "replicated_clients", forReplicatedClients);
    b_replacement(&b, "default_for_lower_servers", defaultForLowerServers);
    b_replacement(&b, "default_for_primary_clients", defaultForPrimaryClients);
    b_put(&b, "}", 1);
    j_free(call("G1.era_Policy_update", &b, &err));
    return err;
}

uint32_t era_Policy_delete(uint32_t policyId, PolicyReplacement *parentForChildren, PolicyReplacement *primaryClients, PolicyReplacement *replicatedClients,
    PolicyReplacement *defaultForPrimaryClients, PolicyReplacement *defaultForLowerServers, int32_t deleteWholeBranch)
{
    uint32_t err;
    Buf b = { 0 };
    b_put(&b, "{", 1);
    b_kint(&b, "policy_id", policyId);
    b_replacement(&b, "parent_for_children", parentForChildren);
    b_replacement(&b, "primary_clients", primaryClients);
    b_replacement(&b, "replicated_clients", replicatedClients);
    b_replacement(&b, "default_for_primary_clients", defaultForPrimaryClients);
    b_replacement(&b, "default_for_lower_servers", defaultForLowerServers);
    b_kbool(&b, "delete_whole_branch", deleteWholeBranch);
    b_put(&b, "}", 1);
    j_free(call("G1.era_Policy_delete", &b, &err));
    return err;
}

/* ---- clients ---- */

typedef struct { int all; uint32_t *ids; size_t n; } ClientList;

void *era_ClientList_new(void) { return calloc(1, sizeof(ClientList)); }
void era_ClientList_delete(ClientList *l) { if (l) { free(l->ids); free(l); } }
void era_ClientList_SetAllClients(ClientList *l) { l->all = 1; }
void era_ClientList_AddClient(ClientList *l, uint32_t clientId)
{
    l->ids = realloc(l->ids, (l->n + 1) * sizeof(uint32_t));
    l->ids[l->n++] = clientId;
}

static void b_clients(Buf *b, ClientList *l)
{
    size_t i;
    b_key(b, "clients");
    b_put(b, "{", 1);
    b_kbool(b, "all", l && l->all);
    b_key(b, "ids");
    b_put(b, "[", 1);
    for (i = 0; l && i < l->n; i++) b_fmt(b, i ? ",%u" : "%u", l->ids[i]);
    b_put(b, "]}", 2);
}

uint32_t era_Policy_assign(uint32_t policyId, ClientList *clients)
{
    uint32_t err;
    Buf b = { 0 };
    b_put(&b, "{", 1);
    b_kint(&b, "policy_id", policyId);
    b_clients(&b, clients);
    b_put(&b, "}", 1);
    j_free(call("G1.era_Policy_assign", &b, &err));
    return err;
}

uint32_t era_Client_delete(ClientList *clients, int32_t noWait)
{
    uint32_t err;
    Buf b = { 0 };
    b_put(&b, "{", 1);
    b_clients(&b, clients);
    b_kbool(&b, "no_wait", noWait);
    b_put(&b, "}", 1);
    j_free(call("G1.era_Client_delete", &b, &err));
    return err;
}

/* ---- data export ---- */

uint32_t era_GetData(int32_t dataType, uint32_t dataID, const wchr *localFile)
{
    uint32_t err;
    Buf b = { 0 };
    J *r;
    char *path = u8_from_w(localFile);
    b_put(&b, "{", 1);
    b_kint(&b, "data_type", dataType);
    b_kint(&b, "data_id", dataID);
    b_put(&b, "}", 1);
    r = call("G1.era_GetData", &b, &err);
    if (r) {
        const char *data = j_text(j_get(r, "data"));
        FILE *f = path ? fopen(path, "wb") : NULL;
        if (!f || fwrite(data, 1, strlen(data), f) != strlen(data)) err = fail(ERAERROR_FILE, NULL);
        if (f) fclose(f);
    }
    j_free(r);
    free(path);
    return err;
}

/* ---- licences ---- */

typedef struct {
    wchr customerName[256];
    uint32_t userCount;
    int64_t expirationTime;
    wchr productName[129];
    uint32_t id;
    uint32_t productId;
    wchr distGuid[129];
} License;

typedef struct {
    wchr customerName[256];
    uint32_t totalCount;
    int64_t expirationTime;
    int16_t licenseExpired;
    int16_t evalVersion;
    License *licenses;
    uint32_t licenses_count;
} LicenseInfo;

typedef struct { wchr **fileNames; uint32_t fileNames_count; } LicenseFiles;

uint32_t era_GetLicenseInfo(LicenseInfo **licenseInfo)
{
    uint32_t err;
    J *r = call("G1.era_GetLicenseInfo", NULL, &err), *list;
    size_t i;
    if (r) {
        LicenseInfo *li = calloc(1, sizeof(LicenseInfo));
        list = j_get(r, "licenses");
        w_from_u8(j_text(j_get(r, "customer_name")), li->customerName, 256);
        li->totalCount = (uint32_t)j_num(j_get(r, "total_count"));
        li->expirationTime = (int64_t)j_num(j_get(r, "expiration_time"));
        li->licenseExpired = (int16_t)j_num(j_get(r, "license_expired"));
        li->evalVersion = (int16_t)j_num(j_get(r, "eval_version"));
        li->licenses_count = list ? (uint32_t)list->len : 0;
        li->licenses = calloc(li->licenses_count ? li->licenses_count : 1, sizeof(License));
        for (i = 0; i < li->licenses_count; i++) {
            J *l = list->v[i];
            w_from_u8(j_text(j_get(l, "customer_name")), li->licenses[i].customerName, 256);
            li->licenses[i].userCount = (uint32_t)j_num(j_get(l, "user_count"));
            li->licenses[i].expirationTime = (int64_t)j_num(j_get(l, "expiration_time"));
            w_from_u8(j_text(j_get(l, "product_name")), li->licenses[i].productName, 129);
            li->licenses[i].id = (uint32_t)j_num(j_get(l, "id"));
            li->licenses[i].productId = (uint32_t)j_num(j_get(l, "product_id"));
            w_from_u8(j_text(j_get(l, "dist_guid")), li->licenses[i].distGuid, 129);
        }
        *licenseInfo = li;
    }
    j_free(r);
    return err;
}

uint32_t era_AddLicense(LicenseFiles *files, int32_t replace)
{
    uint32_t err, i;
    Buf b = { 0 };
    b_put(&b, "{", 1);
    b_key(&b, "files");
    b_put(&b, "[", 1);
    for (i = 0; files && i < files->fileNames_count; i++) {
        char *path = u8_from_w(files->fileNames[i]), *text = read_text(path);
        free(path);
        if (!text) { free(b.s); return fail(ERAERROR_FILE, NULL); }
        if (i) b_put(&b, ",", 1);
        b_str(&b, text);
        free(text);
    }
    b_put(&b, "]", 1);
    b_kbool(&b, "replace", replace);
    b_put(&b, "}", 1);
    j_free(call("G1.era_AddLicense", &b, &err));
    return err;
}

/* ---- passwords ---- */

typedef struct { char *text; } EncryptedPassword;   /* the wrapper reads the first pointer with PtrToStringAuto */

uint32_t era_EncryptPassword(int32_t encryptionType, const wchr *password, EncryptedPassword **encryptedPassword)
{
    uint32_t err;
    Buf b = { 0 };
    J *r;
    char *pw = u8_from_w(password);
    EncryptedPassword *e = calloc(1, sizeof(EncryptedPassword));
    b_put(&b, "{", 1);
    b_kstr(&b, "encryption_type", encryptionType == 0 ? "SERVER" : "OTHER");
    b_kstr(&b, "password", pw);
    b_put(&b, "}", 1);
    free(pw);
    r = call("G1.era_EncryptPassword", &b, &err);
    e->text = sdup(r ? j_text(j_get(r, "encrypted_password")) : "");
    *encryptedPassword = e;
    j_free(r);
    return err;
}

/* ---- tasks ---- */

typedef struct { char **v; size_t n; } List;
static void list_add(List *l, char *s) { l->v = realloc(l->v, (l->n + 1) * sizeof(char *)); l->v[l->n++] = s; }
static void list_free(List *l) { size_t i; for (i = 0; i < l->n; i++) free(l->v[i]); free(l->v); }

static const char *profile_names[] = { "IN_DEPTH_SCAN", "MY_PROFILE", "SMART_SCAN", "CONTEXT_MENU_SCAN" };
static const char *windows_target_names[] = { "MEMORY", "REMOVABLE_DRIVES_BOOT", "REMOVABLE_DRIVES", "LOCAL_DRIVES_BOOT", "LOCAL_DRIVES",
    "REMOTE_DRIVES", "ALL_DRIVES_BOOT", "ALL_DRIVES" };

typedef struct {
    int profile;                   /* -1 unset */
    char *profile_name;
    List targets, paths;
    int no_cleaning, shutdown_after_scan, allow_shutdown_cancel;
} ScanParams;

static ScanParams *scan_new(void) { ScanParams *s = calloc(1, sizeof(ScanParams)); s->profile = -1; return s; }
static void scan_delete(ScanParams *s) { if (s) { free(s->profile_name); list_free(&s->targets); list_free(&s->paths); free(s); } }
static void scan_profile(ScanParams *s, int profile) { s->profile = profile; free(s->profile_name); s->profile_name = NULL; }
static void scan_profile_name(ScanParams *s, const wchr *name) { s->profile = -1; free(s->profile_name); s->profile_name = u8_from_w(name); }

void *era_ScanParams_Windows_new(void) { return scan_new(); }
void era_ScanParams_Windows_delete(ScanParams *s) { scan_delete(s); }
void era_ScanParams_Windows_SetProfile(ScanParams *s, int32_t profile) { scan_profile(s, profile); }
void era_ScanParams_Windows_SetProfile_userDefined(ScanParams *s, const wchr *name) { scan_profile_name(s, name); }
void era_ScanParams_Windows_AddTarget(ScanParams *s, int32_t target) { list_add(&s->targets, sdup(target >= 0 && target < 8 ? windows_target_names[target] : "")); }
void era_ScanParams_Windows_AddTarget_userDefinedPath(ScanParams *s, const wchr *path) { list_add(&s->paths, u8_from_w(path)); }
void era_ScanParams_Windows_SetNoCleaning(ScanParams *s) { s->no_cleaning = 1; }
void era_ScanParams_Windows_SetShutdownComputerAfterScan(ScanParams *s) { s->shutdown_after_scan = 1; }
void era_ScanParams_Windows_SetAllowShutdownCancel(ScanParams *s) { s->allow_shutdown_cancel = 1; }
void *era_ScanParams_Linux3_new(void) { return scan_new(); }
void era_ScanParams_Linux3_delete(ScanParams *s) { scan_delete(s); }
void era_ScanParams_Linux3_AddTarget_userDefinedPath(ScanParams *s, const wchr *path) { list_add(&s->paths, u8_from_w(path)); }
void era_ScanParams_Linux3_SetNoCleaning(ScanParams *s) { s->no_cleaning = 1; }
void *era_ScanParams_Linux_new(void) { return scan_new(); }
void era_ScanParams_Linux_delete(ScanParams *s) { scan_delete(s); }
void era_ScanParams_Linux_SetProfile(ScanParams *s, int32_t profile) { scan_profile(s, profile); }
void era_ScanParams_Linux_SetProfile_userDefined(ScanParams *s, const wchr *name) { scan_profile_name(s, name); }
void era_ScanParams_Linux_AddTarget_userDefinedPath(ScanParams *s, const wchr *path) { list_add(&s->paths, u8_from_w(path)); }
void era_ScanParams_Linux_SetNoCleaning(ScanParams *s) { s->no_cleaning = 1; }
void *era_ScanParams_Mobile_new(void) { return scan_new(); }
void era_ScanParams_Mobile_delete(ScanParams *s) { scan_delete(s); }
void era_ScanParams_Mobile_AddTarget(ScanParams *s, int32_t target) { list_add(&s->targets, sdup(target == 0 ? "ALL" : "")); }
void era_ScanParams_Mobile_AddTarget_userDefinedPath(ScanParams *s, const wchr *path) { list_add(&s->paths, u8_from_w(path)); }
void era_ScanParams_Mobile_SetNoCleaning(ScanParams *s) { s->no_cleaning = 1; }

static void b_scan(Buf *b, const char *key, ScanParams *s)
{
    b_key(b, key);
    if (!s) { b_put(b, "null", 4); return; }
    b_put(b, "{", 1);
    b_kstr(b, "profile", s->profile >= 0 && s->profile < 4 ? profile_names[s->profile] : NULL);
    b_kstr(b, "profile_name", s->profile_name);
    b_kstrs(b, "targets", s->targets.v, s->targets.n);
    b_kstrs(b, "paths", s->paths.v, s->paths.n);
    b_kbool(b, "no_cleaning", s->no_cleaning);
    b_kbool(b, "shutdown_after_scan", s->shutdown_after_scan);
    b_kbool(b, "allow_shutdown_cancel", s->allow_shutdown_cancel);
    b_put(b, "}", 1);
}

typedef struct { char *name, *description; } TaskParams;

void *era_TaskParams_new(void) { return calloc(1, sizeof(TaskParams)); }
void era_TaskParams_delete(TaskParams *t) { if (t) { free(t->name); free(t->description); free(t); } }
void era_TaskParams_SetName(TaskParams *t, const wchr *name) { free(t->name); t->name = u8_from_w(name); }
void era_TaskParams_SetDescription(TaskParams *t, const wchr *description) { free(t->description); t->description = u8_from_w(description); }

static void b_task(Buf *b, uint32_t randomDelay, ClientList *clients, TaskParams *t)
{
    b_kint(b, "random_delay_max_seconds", randomDelay);
    b_clients(b, clients);
    b_kstr(b, "name", t ? t->name : NULL);
    b_kstr(b, "description", t ? t->description : NULL);
}

uint32_t era_Task_scan(uint32_t *createdTaskId, ScanParams *windows, ScanParams *linux3, ScanParams *linux_, ScanParams *mobile,
    uint32_t randomDelay, ClientList *clients, TaskParams *parameters)
{
    uint32_t err;
    Buf b = { 0 };
    J *r;
    b_put(&b, "{", 1);
    b_scan(&b, "windows", windows);
    b_scan(&b, "linux3", linux3);
    b_scan(&b, "linux", linux_);
    b_scan(&b, "mobile", mobile);
    b_task(&b, randomDelay, clients, parameters);
    b_put(&b, "}", 1);
    r = call("G1.era_Task_scan", &b, &err);
    *createdTaskId = r ? (uint32_t)j_num(j_get(r, "task_id")) : 0;
    j_free(r);
    return err;
}

uint32_t era_Task_update(uint32_t *createdTaskId, int32_t windows, const wchr *windowsProfileName, int32_t linux3, int32_t linux_, int32_t mobile,
    uint32_t randomDelay, ClientList *clients, TaskParams *parameters)
{
    uint32_t err;
    Buf b = { 0 };
    J *r;
    char *profile = u8_from_w(windowsProfileName);
    b_put(&b, "{", 1);
    b_kbool(&b, "windows", windows);
    b_kstr(&b, "windows_profile_name", profile);
    b_kbool(&b, "linux3", linux3);
    b_kbool(&b, "linux", linux_);
    b_kbool(&b, "mobile", mobile);
    b_task(&b, randomDelay, clients, parameters);
    b_put(&b, "}", 1);
    free(profile);
    r = call("G1.era_Task_update", &b, &err);
    *createdTaskId = r ? (uint32_t)j_num(j_get(r, "task_id")) : 0;
    j_free(r);
    return err;
}

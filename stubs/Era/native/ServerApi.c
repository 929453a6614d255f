/*
 * Stand-in for ESET's ServerApi client library (ServerApi.dll / ServerApi.so of ERA 6/7, ESMC), as G2_Native uses it:
 * era_init_lib, era_process_request, era_free, era_deinit_lib. Requests and replies are UTF-8 JSON,
 * {"<request name>": {<properties>}}.
 * It answers the Era.ServerApi.* requests itself (Start, CreateConnection = open a TCP connection to host/port,
 * VerifyUserResponse, IsConnectionAlive, CloseConnection, Stop) and forwards every other request to the ERA server
 * stand-in (stubs/Era/EraServer) on that connection: one request line out, one reply line back.
 * One connection per process; calls are serialised (the wrapper's keep-alive timer runs beside page requests).
 */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/types.h>
#include <unistd.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int sock = -1;
static int started = 0;

static char *dup_str(const char *s)
{
    size_t n = strlen(s);
    char *r = malloc(n + 1);
    if (r) memcpy(r, s, n + 1);
    return r;
}

static char *reply_result(const char *name, int result)
{
    char buf[256];
    snprintf(buf, sizeof buf, "{\"%s\": {\"result\": %s}}", name, result ? "true" : "false");
    return dup_str(buf);
}

static char *reply_error(const char *type, const char *message)
{
    char buf[512];
    snprintf(buf, sizeof buf, "{\"Error\": {\"message\": \"%s\", \"type\": \"%s\"}}", message, type);
    return dup_str(buf);
}

static const char *skip_ws(const char *p)
{
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    return p;
}

/* copies the JSON string starting at p (at its opening quote) into out; returns the position after it, or NULL */
static const char *read_string(const char *p, char *out, size_t size)
{
    size_t n = 0;
    if (*p != '"') return NULL;
    for (p++; *p && *p != '"'; p++) {
        if (*p == '\\' && p[1]) p++;
        if (n + 1 < size) out[n++] = *p;
    }
    out[n] = 0;
    return *p == '"' ? p + 1 : NULL;
}

/* the first top-level name of the request object */
static int request_name(const char *req, char *out, size_t size)
{
    const char *p = skip_ws(req);
    if (*p != '{') return 0;
    p = skip_ws(p + 1);
    return read_string(p, out, size) != NULL;
}

/* the value of "key" anywhere in the request (first occurrence), as text without quotes */
static int property(const char *req, const char *key, char *out, size_t size)
{
    char pattern[128];
    const char *p;
    size_t n = 0;
    snprintf(pattern, sizeof pattern, "\"%s\"", key);
    p = strstr(req, pattern);
    if (!p) return 0;
    p = skip_ws(p + strlen(pattern));
    if (*p != ':') return 0;
    p = skip_ws(p + 1);
    if (*p == '"') return read_string(p, out, size) != NULL;
    while (*p && *p != ',' && *p != '}' && *p != ' ' && n + 1 < size) out[n++] = *p++;
    out[n] = 0;
    return n > 0;
}

static void close_connection(void)
{
    if (sock >= 0) close(sock);
    sock = -1;
}

static int open_connection(const char *host, const char *port)
{
    struct addrinfo hints, *res, *ai;
    int s = -1;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0) return -1;
    for (ai = res; ai; ai = ai->ai_next) {
        s = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (s < 0) continue;
        if (connect(s, ai->ai_addr, ai->ai_addrlen) == 0) break;
        close(s);
        s = -1;
    }
    freeaddrinfo(res);
    return s;
}

static int alive(void)
{
    char c;
    ssize_t n;
    struct pollfd p = { sock, POLLIN, 0 };
    if (sock < 0) return 0;
    if (poll(&p, 1, 20) == 0) return 1; /* a server that refused the login closes the connection right after its reply */
    n = recv(sock, &c, 1, MSG_PEEK | MSG_DONTWAIT);
    if (n == 0) return 0;
    if (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK) return 0;
    return 1;
}

static int send_all(const char *buf, size_t len)
{
    while (len > 0) {
        ssize_t n = send(sock, buf, len, MSG_NOSIGNAL);
        if (n <= 0) return 0;
        buf += n;
        len -= (size_t)n;
    }
    return 1;
}

/* sends the request as one line, returns the reply line (malloc'ed, without the newline) or NULL */
static char *forward(const char *req)
{
    size_t len = strlen(req), cap = 4096, n = 0, i;
    char *line = malloc(len + 2), *reply;
    if (!line) return NULL;
    for (i = 0; i < len; i++) line[i] = (req[i] == '\n' || req[i] == '\r') ? ' ' : req[i];
    line[len] = '\n';
    line[len + 1] = 0;
    if (!send_all(line, len + 1)) {
        free(line);
        return NULL;
    }
    free(line);
    /* one reply line per request: nothing follows the newline, so whole chunks can be read */
    reply = malloc(cap);
    while (reply) {
        ssize_t r;
        char *end;
        if (cap - n < 2048) {
            char *bigger = realloc(reply, cap * 2);
            if (!bigger) break;
            reply = bigger;
            cap *= 2;
        }
        r = recv(sock, reply + n, cap - n - 1, 0);
        if (r <= 0) break;
        n += (size_t)r;
        reply[n] = 0;
        end = strchr(reply + n - r, '\n');
        if (end) {
            *end = 0;
            return reply;
        }
    }
    free(reply);
    return NULL;
}

int era_init_lib(void)
{
    pthread_mutex_lock(&lock);
    started = 0;
    close_connection();
    pthread_mutex_unlock(&lock);
    return 0;
}

int era_deinit_lib(void)
{
    pthread_mutex_lock(&lock);
    close_connection();
    started = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

void era_free(char *response)
{
    free(response);
}

int era_process_request(const char *request, char **response)
{
    char name[256], host[256], port[16];
    char *out = NULL;
    if (!request || !response) return 1;
    pthread_mutex_lock(&lock);
    if (!request_name(request, name, sizeof name)) {
        out = reply_error("ServerApiInvalidRequest", "request is not a JSON object with a request name");
    } else if (strcmp(name, "Era.ServerApi.StartRequest") == 0) {
        started = 1;
        out = dup_str("{\"Era.ServerApi.StartResponse\": {}}");
    } else if (strcmp(name, "Era.ServerApi.CreateConnectionRequest") == 0) {
        close_connection();
        if (property(request, "host", host, sizeof host) && property(request, "port", port, sizeof port))
            sock = open_connection(host, port);
        out = reply_result("Era.ServerApi.CreateConnectionResponse", sock >= 0);
    } else if (strcmp(name, "Era.ServerApi.VerifyUserResponse") == 0) {
        /* the certificate of the server is accepted when the caller says so and a connection exists */
        char verify[16] = "";
        property(request, "VerifyResult", verify, sizeof verify);
        out = reply_result("Era.ServerApi.VerifyUserResponseResponse", sock >= 0 && strcmp(verify, "true") == 0);
    } else if (strcmp(name, "Era.ServerApi.IsConnectionAliveRequest") == 0) {
        out = reply_result("Era.ServerApi.IsConnectionAliveResponse", alive());
    } else if (strcmp(name, "Era.ServerApi.CloseConnectionRequest") == 0) {
        close_connection();
        out = dup_str("{\"Era.ServerApi.CloseConnectionResponse\": {}}");
    } else if (strcmp(name, "Era.ServerApi.StopRequest") == 0) {
        close_connection();
        started = 0;
        out = dup_str("{\"Era.ServerApi.StopResponse\": {}}");
    } else if (strncmp(name, "Era.ServerApi.", 14) == 0) {
        out = reply_error("ServerApiUnknownRequest", "unknown ServerApi request");
    } else if (sock < 0) {
        out = reply_error("ServerApiNotConnected", "no connection to the ERA server");
    } else {
        out = forward(request);
        if (!out) {
            close_connection();
            out = reply_error("ServerApiConnectionLost", "connection to the ERA server lost");
        }
    }
    pthread_mutex_unlock(&lock);
    *response = out;
    return out ? 0 : 1;
}

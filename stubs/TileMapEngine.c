/*
 * Stand-in for TileMapEngine_64.dll, the maker's native tile-map engine and server, which is not
 * part of this project and is not rebuilt here. It exports only what CServer's jobs call, with the
 * C# declarations' signatures, so that the server and its plug-ins run on Linux.
 *
 * The server's front is plain HTTP/1.1 on 127.0.0.1 at the server's port. Each request becomes
 * one command: it gets an id, the registered callback is called with (type, id) on the request's
 * thread, and the answer waits for EndCmd of that id: 200 with EndCmd's bytes when ok, 500 when
 * not. The project is empty (no layers, no groups). The licence and cloud calls always refuse.
 * Draw surfaces come from libgdiplus, loaded at run time.
 */
#include <arpa/inet.h>
#include <dlfcn.h>
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define TEXT_MAX 256
#define MAX_CLIENTS 64
#define CMD_TIMEOUT_SECONDS 60

typedef int BOOL; /* a C# bool crosses as a 4-byte int */
typedef uint64_t HANDLE;
typedef void (*CmdArrivedCallback)(int type, int id);

enum { DRAW = 0, DOCMD = 1, ACCOUNT = 2, LAYER_SETTING = 3, SNAP = 4, FEATURE_INFO = 5, ASYNC_DOCMD = 6, LAYER_BOUNDARY = 7 };

/* One request: its query values, body, and what EndCmd answers. */
typedef struct Cmd {
    int id, type;
    char query[4096];
    char ip[64];
    unsigned char *body;
    int bodyLength;
    BOOL done, ok;
    unsigned char *ret;
    int retLength;
    void *bitmap, *graphics, *hdc; /* Draw only */
    struct Cmd *next;
} Cmd;

typedef struct Server Server;
typedef struct { Server *server; } GeoDB;

struct Server {
    GeoDB db;
    int port, listenFd;
    BOOL useHttps, logMode, started;
    char cert[1024], key[1024], url[1024], lastError[1024], project[4096];
    pthread_t acceptThread;
    CmdArrivedCallback callback;
    pthread_mutex_t mutex;
    pthread_cond_t cond;
    Cmd *cmds;
    int nextId;
    char clientIPs[MAX_CLIENTS][64], clientTimes[MAX_CLIENTS][32];
    int clientCount;
};

/* ---- helpers ---- */

/* Copies text into an engine-allocated block that the caller releases with FreeMem. */
static BOOL give_text(const char *text, void **data, int *length)
{
    *length = (int)strlen(text);
    *data = malloc(*length + 1);
    memcpy(*data, text, *length + 1);
    return 1;
}

/* Copies text into a caller-owned 256-byte buffer. */
static void put_text(const char *text, char *buffer, int *length)
{
    int n = (int)strlen(text);
    if (n > TEXT_MAX) n = TEXT_MAX;
    memcpy(buffer, text, n);
    *length = n;
}

static int hex(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* The percent-decoded value of name in a query string ("" when absent). */
static void query_value(const char *query, const char *name, char *out, int size)
{
    size_t nameLength = strlen(name);
    const char *p = query;
    out[0] = 0;
    while (p && *p) {
        const char *end = strchr(p, '&');
        if (!end) end = p + strlen(p);
        if ((size_t)(end - p) > nameLength && strncmp(p, name, nameLength) == 0 && p[nameLength] == '=') {
            int n = 0;
            for (const char *s = p + nameLength + 1; s < end && n < size - 1; s++) {
                if (*s == '%' && s + 2 < end + 1 && hex(s[1]) >= 0 && hex(s[2]) >= 0) {
                    out[n++] = (char)(hex(s[1]) * 16 + hex(s[2]));
                    s += 2;
                } else
                    out[n++] = *s == '+' ? ' ' : *s;
            }
            out[n] = 0;
            return;
        }
        p = *end ? end + 1 : NULL;
    }
}

static double query_double(const char *query, const char *name)
{
    char value[TEXT_MAX];
    query_value(query, name, value, sizeof value);
    return atof(value);
}

static Server *server_of(HANDLE handle)
{
    /* GeoDB sits first in Server, so a database handle and its server share an address. */
    return (Server *)(uintptr_t)handle;
}

/* The command of that id, or NULL; the caller holds the mutex. */
static Cmd *find_cmd(Server *s, int id)
{
    for (Cmd *c = s->cmds; c; c = c->next)
        if (c->id == id) return c;
    return NULL;
}

/* Copies the query value of name into a caller-owned 256-byte buffer. */
static void put_query(const Cmd *c, const char *name, char *buffer, int *length)
{
    char value[TEXT_MAX + 1];
    query_value(c->query, name, value, sizeof value);
    put_text(value, buffer, length);
}

/* The command of that id and type, returned with the server's mutex held; NULL when there is none. */
static Cmd *lock_cmd(HANDLE handle, int id, int type1, int type2)
{
    Server *s = server_of(handle);
    if (!s) return NULL;
    pthread_mutex_lock(&s->mutex);
    Cmd *c = find_cmd(s, id);
    if (c && c->type != type1 && c->type != type2) c = NULL;
    if (!c) pthread_mutex_unlock(&s->mutex);
    return c;
}

/* ---- libgdiplus, for the Draw surface ---- */

typedef struct { uint32_t version; void *callback; BOOL suppressThread, suppressCodecs; } GdiplusStartupInput;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } CLSID;
static struct {
    int (*Startup)(uintptr_t *, const GdiplusStartupInput *, void *);
    int (*CreateBitmap)(int, int, int, int, void *, void **);
    int (*GetGraphics)(void *, void **);
    int (*GetDC)(void *, void **);
    int (*ReleaseDC)(void *, void *);
    int (*DeleteGraphics)(void *);
    int (*DisposeImage)(void *);
    int (*SaveToFile)(void *, const uint16_t *, const CLSID *, void *);
} gdip;

static int load_gdiplus(void)
{
    static int loaded = -1;
    static pthread_mutex_t once = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&once);
    if (loaded < 0) {
        void *lib = dlopen("libgdiplus.so", RTLD_NOW | RTLD_GLOBAL);
        if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
        loaded = 0;
        if (lib) {
            gdip.Startup = dlsym(lib, "GdiplusStartup");
            gdip.CreateBitmap = dlsym(lib, "GdipCreateBitmapFromScan0");
            gdip.GetGraphics = dlsym(lib, "GdipGetImageGraphicsContext");
            gdip.GetDC = dlsym(lib, "GdipGetDC");
            gdip.ReleaseDC = dlsym(lib, "GdipReleaseDC");
            gdip.DeleteGraphics = dlsym(lib, "GdipDeleteGraphics");
            gdip.DisposeImage = dlsym(lib, "GdipDisposeImage");
            gdip.SaveToFile = dlsym(lib, "GdipSaveImageToFile");
            uintptr_t token;
            GdiplusStartupInput input = { 1, NULL, 0, 0 };
            loaded = gdip.Startup && gdip.SaveToFile && gdip.Startup(&token, &input, NULL) == 0;
        }
    }
    pthread_mutex_unlock(&once);
    return loaded;
}

/* Creates the bitmap, its graphics and the device context of a Draw command. */
static BOOL make_surface(Cmd *c, int width, int height)
{
    const int PixelFormat32bppARGB = 0x26200A;
    if (width <= 0 || height <= 0 || !load_gdiplus()) return 0;
    if (gdip.CreateBitmap(width, height, 0, PixelFormat32bppARGB, NULL, &c->bitmap) != 0) return 0;
    if (gdip.GetGraphics(c->bitmap, &c->graphics) != 0 || gdip.GetDC(c->graphics, &c->hdc) != 0) return 0;
    return 1;
}

/* Saves the drawn bitmap as PNG into the command's answer and releases the surface. */
static void finish_surface(Cmd *c)
{
    static const CLSID png = { 0x557cf406, 0x1a04, 0x11d3, { 0x9a, 0x73, 0x00, 0x00, 0xf8, 0x1e, 0xf3, 0x2e } };
    if (c->hdc) gdip.ReleaseDC(c->graphics, c->hdc);
    if (c->graphics) gdip.DeleteGraphics(c->graphics);
    if (c->bitmap && c->ok) {
        char path[] = "/tmp/tilemap-draw-XXXXXX";
        int fd = mkstemp(path);
        if (fd >= 0) {
            close(fd);
            uint16_t wide[sizeof path];
            for (size_t i = 0; i < sizeof path; i++) wide[i] = (uint16_t)(unsigned char)path[i];
            FILE *f;
            if (gdip.SaveToFile(c->bitmap, wide, &png, NULL) == 0 && (f = fopen(path, "rb"))) {
                fseek(f, 0, SEEK_END);
                long size = ftell(f);
                fseek(f, 0, SEEK_SET);
                free(c->ret);
                c->ret = malloc(size > 0 ? size : 1);
                c->retLength = (int)fread(c->ret, 1, size, f);
                fclose(f);
            } else
                c->ok = 0;
            unlink(path);
        }
    }
    if (c->bitmap) gdip.DisposeImage(c->bitmap);
    c->hdc = c->graphics = c->bitmap = NULL;
}

/* ---- VarStruct blob, for GetUserInfo ---- */

typedef struct { unsigned char *data; int length, capacity; } Blob;

static void blob_put(Blob *b, const void *bytes, int n)
{
    if (b->length + n > b->capacity) {
        b->capacity = (b->length + n) * 2 + 64;
        b->data = realloc(b->data, b->capacity);
    }
    memcpy(b->data + b->length, bytes, n);
    b->length += n;
}

static void blob_int(Blob *b, int32_t value) { blob_put(b, &value, 4); }

/* Text as VarStruct writes it: byte length, then UTF-16LE. */
static void blob_text(Blob *b, const char *text)
{
    int n = (int)strlen(text);
    blob_int(b, n * 2);
    for (int i = 0; i < n; i++) {
        unsigned char unit[2] = { (unsigned char)text[i], 0 };
        blob_put(b, unit, 2);
    }
}

/* A struct member that holds an array of strings. */
static void blob_string_array(Blob *b, const char *key, const char *list, int stride, int count)
{
    const int STRING = 4, ARRAY = 9;
    blob_text(b, key);
    blob_int(b, ARRAY);
    blob_int(b, count);
    for (int i = 0; i < count; i++) {
        blob_int(b, STRING);
        blob_text(b, list + (size_t)i * stride);
    }
}

/* ---- the HTTP front ---- */

static const struct { const char *path; int type; } routes[] = {
    { "/Draw", DRAW }, { "/DoCmd", DOCMD }, { "/Account", ACCOUNT }, { "/GetLayerSetting", LAYER_SETTING },
    { "/Snap", SNAP }, { "/FeatureInfo", FEATURE_INFO }, { "/DoCmdAsync", ASYNC_DOCMD }, { "/GetLayerBoundary", LAYER_BOUNDARY },
};

static void send_all(int fd, const void *data, size_t n)
{
    const char *p = data;
    while (n > 0) {
        ssize_t sent = send(fd, p, n, MSG_NOSIGNAL);
        if (sent <= 0) return;
        p += sent;
        n -= (size_t)sent;
    }
}

static void answer(int fd, int status, const char *contentType, const char *extraHeader, const void *body, int length)
{
    char head[512];
    int n = snprintf(head, sizeof head,
                     "HTTP/1.1 %d %s\r\nContent-Type: %s\r\nContent-Length: %d\r\n%sConnection: close\r\n\r\n",
                     status, status == 200 ? "OK" : status == 404 ? "Not Found" : "Internal Server Error",
                     contentType, length, extraHeader);
    send_all(fd, head, n);
    if (length > 0) send_all(fd, body, length);
}

static void remember_client(Server *s, const char *ip)
{
    char now[32];
    time_t t = time(NULL);
    strftime(now, sizeof now, "%Y-%m-%d %H:%M:%S", localtime(&t));
    pthread_mutex_lock(&s->mutex);
    int i;
    for (i = 0; i < s->clientCount && strcmp(s->clientIPs[i], ip) != 0; i++) {}
    if (i < MAX_CLIENTS) {
        snprintf(s->clientIPs[i], 64, "%s", ip);
        snprintf(s->clientTimes[i], 32, "%s", now);
        if (i == s->clientCount) s->clientCount++;
    }
    pthread_mutex_unlock(&s->mutex);
}

typedef struct { Server *server; int fd; char ip[64]; } Connection;

/* Reads one request, runs it as a command and answers it. */
static void *serve(void *arg)
{
    Connection *conn = arg;
    Server *s = conn->server;
    int fd = conn->fd;
    size_t capacity = 8192, length = 0;
    char *buffer = malloc(capacity + 1);
    char *headerEnd = NULL;
    while (!headerEnd) {
        if (length == capacity) buffer = realloc(buffer, (capacity *= 2) + 1);
        ssize_t n = recv(fd, buffer + length, capacity - length, 0);
        if (n <= 0) goto done;
        length += (size_t)n;
        buffer[length] = 0;
        headerEnd = strstr(buffer, "\r\n\r\n");
    }
    long contentLength = 0;
    for (char *h = strstr(buffer, "\r\n"); h && h < headerEnd; h = strstr(h + 2, "\r\n"))
        if (strncasecmp(h + 2, "Content-Length:", 15) == 0) contentLength = atol(h + 17);
    size_t bodyStart = (size_t)(headerEnd + 4 - buffer);
    while (length < bodyStart + (size_t)contentLength) {
        if (length == capacity) buffer = realloc(buffer, (capacity *= 2) + 1);
        ssize_t n = recv(fd, buffer + length, capacity - length, 0);
        if (n <= 0) goto done;
        length += (size_t)n;
    }

    char method[16], target[4096];
    if (sscanf(buffer, "%15s %4095s", method, target) != 2) goto done;
    char *query = strchr(target, '?');
    if (query) *query++ = 0;
    int type = -1;
    for (size_t i = 0; i < sizeof routes / sizeof routes[0]; i++)
        if (strcmp(target, routes[i].path) == 0) type = routes[i].type;
    remember_client(s, conn->ip);
    if (type < 0 || !s->callback) {
        answer(fd, 404, "text/plain", "", "no such command path\n", 21);
        goto done;
    }

    Cmd *c = calloc(1, sizeof *c);
    c->type = type;
    snprintf(c->query, sizeof c->query, "%s", query ? query : "");
    snprintf(c->ip, sizeof c->ip, "%s", conn->ip);
    c->bodyLength = (int)contentLength;
    c->body = malloc(contentLength > 0 ? contentLength : 1);
    memcpy(c->body, buffer + bodyStart, contentLength);
    if (type == DRAW && !make_surface(c, (int)query_double(c->query, "width"), (int)query_double(c->query, "height"))) {
        answer(fd, 500, "text/plain", "", "no drawing surface\n", 19);
        finish_surface(c);
        free(c->body);
        free(c);
        goto done;
    }
    pthread_mutex_lock(&s->mutex);
    c->id = ++s->nextId;
    c->next = s->cmds;
    s->cmds = c;
    pthread_mutex_unlock(&s->mutex);

    s->callback(type, c->id);

    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += CMD_TIMEOUT_SECONDS;
    pthread_mutex_lock(&s->mutex);
    while (!c->done && pthread_cond_timedwait(&s->cond, &s->mutex, &deadline) != ETIMEDOUT) {}
    for (Cmd **p = &s->cmds; *p; p = &(*p)->next)
        if (*p == c) { *p = c->next; break; }
    pthread_mutex_unlock(&s->mutex);

    if (type == DRAW) finish_surface(c);
    char idHeader[64] = "";
    if (type == ASYNC_DOCMD) snprintf(idHeader, sizeof idHeader, "X-Command-Id: %d\r\n", c->id);
    answer(fd, c->done && c->ok ? 200 : 500, type == DRAW ? "image/png" : "application/octet-stream",
           idHeader, c->ret, c->done ? c->retLength : 0);
    free(c->body);
    free(c->ret);
    free(c);
done:
    free(buffer);
    close(fd);
    free(conn);
    return NULL;
}

static void *accept_loop(void *arg)
{
    Server *s = arg;
    for (;;) {
        struct sockaddr_in peer;
        socklen_t peerLength = sizeof peer;
        int fd = accept(s->listenFd, (struct sockaddr *)&peer, &peerLength);
        if (fd < 0) {
            if (errno == EINTR || errno == ECONNABORTED) continue;
            return NULL; /* the socket was shut down by StopServer */
        }
        Connection *conn = calloc(1, sizeof *conn);
        conn->server = s;
        conn->fd = fd;
        inet_ntop(AF_INET, &peer.sin_addr, conn->ip, sizeof conn->ip);
        pthread_t thread;
        if (pthread_create(&thread, NULL, serve, conn) == 0)
            pthread_detach(thread);
        else {
            close(fd);
            free(conn);
        }
    }
}

/* ---- server ---- */

EXPORT HANDLE NewServer(int port, const char *projectFileName)
{
    Server *s = calloc(1, sizeof *s);
    s->db.server = s;
    s->port = port;
    s->listenFd = -1;
    snprintf(s->project, sizeof s->project, "%s", projectFileName ? projectFileName : "");
    pthread_mutex_init(&s->mutex, NULL);
    pthread_cond_init(&s->cond, NULL);
    return (HANDLE)(uintptr_t)s;
}

EXPORT void StopServer(HANDLE hServer)
{
    Server *s = server_of(hServer);
    if (!s || !s->started) return;
    shutdown(s->listenFd, SHUT_RDWR);
    close(s->listenFd);
    pthread_join(s->acceptThread, NULL);
    s->listenFd = -1;
    s->started = 0;
}

/* Commands still waiting fail. The memory stays, as requests in flight may still read it. */
EXPORT BOOL FreeServer(HANDLE hServer)
{
    Server *s = server_of(hServer);
    if (!s) return 0;
    StopServer(hServer);
    pthread_mutex_lock(&s->mutex);
    s->callback = NULL;
    for (Cmd *c = s->cmds; c; c = c->next)
        c->done = 1;
    pthread_cond_broadcast(&s->cond);
    pthread_mutex_unlock(&s->mutex);
    return 1;
}

EXPORT BOOL StartServer(HANDLE hServer)
{
    Server *s = server_of(hServer);
    if (!s) return 0;
    if (s->started) return 1;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    int on = 1;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    struct sockaddr_in address = { 0 };
    address.sin_family = AF_INET;
    address.sin_port = htons((uint16_t)s->port);
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(fd, (struct sockaddr *)&address, sizeof address) != 0 || listen(fd, 64) != 0) {
        snprintf(s->lastError, sizeof s->lastError, "cannot listen on port %d: %s", s->port, strerror(errno));
        close(fd);
        return 0;
    }
    s->listenFd = fd;
    if (pthread_create(&s->acceptThread, NULL, accept_loop, s) != 0) {
        close(fd);
        s->listenFd = -1;
        return 0;
    }
    s->started = 1;
    return 1;
}

EXPORT BOOL IsServerStart(HANDLE hServer) { Server *s = server_of(hServer); return s && s->started; }
EXPORT HANDLE GetGeoDB(HANDLE hServer) { Server *s = server_of(hServer); return s ? (HANDLE)(uintptr_t)&s->db : 0; }
EXPORT int GetPort(HANDLE hServer) { Server *s = server_of(hServer); return s ? s->port : 0; }
EXPORT BOOL SetPort(HANDLE hServer, int port) { Server *s = server_of(hServer); if (!s) return 0; s->port = port; return 1; }
EXPORT BOOL GetUseHttps(HANDLE hServer) { Server *s = server_of(hServer); return s && s->useHttps; }
EXPORT BOOL SetUseHttps(HANDLE hServer, BOOL use) { Server *s = server_of(hServer); if (!s) return 0; s->useHttps = use; return 1; }
EXPORT BOOL GetLogMode(HANDLE hServer) { Server *s = server_of(hServer); return s && s->logMode; }
EXPORT void SetLogMode(HANDLE hServer, BOOL mode) { Server *s = server_of(hServer); if (s) s->logMode = mode; }
EXPORT void SetUsingCache(HANDLE hServer, BOOL enable) { (void)hServer; (void)enable; }

EXPORT BOOL SetCertificateFilePath(HANDLE hServer, const char *path)
{
    Server *s = server_of(hServer);
    if (!s) return 0;
    snprintf(s->cert, sizeof s->cert, "%s", path ? path : "");
    return 1;
}

EXPORT BOOL SetPrivateKeyFilePath(HANDLE hServer, const char *path)
{
    Server *s = server_of(hServer);
    if (!s) return 0;
    snprintf(s->key, sizeof s->key, "%s", path ? path : "");
    return 1;
}

EXPORT BOOL SetUrl(HANDLE hServer, const char *url)
{
    Server *s = server_of(hServer);
    if (!s) return 0;
    snprintf(s->url, sizeof s->url, "%s", url ? url : "");
    return 1;
}

EXPORT BOOL GetCertificateFilePath(HANDLE hServer, void **data, int *length)
{
    Server *s = server_of(hServer);
    return s ? give_text(s->cert, data, length) : 0;
}

EXPORT BOOL GetPrivateKeyFilePath(HANDLE hServer, void **data, int *length)
{
    Server *s = server_of(hServer);
    return s ? give_text(s->key, data, length) : 0;
}

EXPORT BOOL GetUrl(HANDLE hServer, void **data, int *length)
{
    Server *s = server_of(hServer);
    return s ? give_text(s->url, data, length) : 0;
}

EXPORT void GetServerLastError(HANDLE hServer, void **data, int *length)
{
    Server *s = server_of(hServer);
    give_text(s ? s->lastError : "", data, length);
}

/* {IPs, Times}: the clients the server has served, with the time of each one's last request. */
EXPORT BOOL GetUserInfo(HANDLE hServer, void **data, int *length)
{
    Server *s = server_of(hServer);
    if (!s) return 0;
    Blob b = { 0 };
    pthread_mutex_lock(&s->mutex);
    blob_int(&b, 2);
    blob_string_array(&b, "IPs", s->clientIPs[0], 64, s->clientCount);
    blob_string_array(&b, "Times", s->clientTimes[0], 32, s->clientCount);
    pthread_mutex_unlock(&s->mutex);
    *data = b.data;
    *length = b.length;
    return 1;
}

EXPORT int GetMajorVersion(void) { return 1; }
EXPORT int GetMinorVersion(void) { return 0; }
EXPORT int GetBuildVersion(void) { return 0; }
EXPORT int GetRevisionVersion(void) { return 0; }
EXPORT BOOL GetFullVersion(void **data, int *length) { return give_text("1.0.0.0 (stand-in)", data, length); }
EXPORT void WelvaLin_Cleanup(void) {}
EXPORT void FreeMem(void *p) { free(p); }
EXPORT void LogInfo(const char *message) { printf("[info] %s\n", message ? message : ""); fflush(stdout); }
EXPORT void LogWarn(const char *message) { printf("[warn] %s\n", message ? message : ""); fflush(stdout); }

/* ---- licence and cloud: a licence server that always refuses ---- */

EXPORT BOOL IsTrial(HANDLE h) { (void)h; return 0; }
EXPORT BOOL IsActive(HANDLE h) { (void)h; return 0; }
EXPORT BOOL IsSupport3D(HANDLE h) { (void)h; return 0; }
EXPORT BOOL IsAllowMAC(HANDLE h) { (void)h; return 0; }
EXPORT int GetKeyVersionLimit(HANDLE h) { (void)h; return 0; }
EXPORT BOOL GetTier(HANDLE h, int *tier) { (void)h; *tier = 0; return 0; }
EXPORT BOOL GetDeadline(HANDLE h, void **data, int *length) { (void)h; *data = NULL; *length = 0; return 0; }
EXPORT BOOL GetLicenseUser(HANDLE h, void **data, int *length) { (void)h; *data = NULL; *length = 0; return 0; }
EXPORT BOOL GetKeyMAC(HANDLE h, void **data, int *length) { (void)h; *data = NULL; *length = 0; return 0; }
EXPORT BOOL GetLocalMAC(HANDLE h, void **data, int *length) { (void)h; *data = NULL; *length = 0; return 0; }
EXPORT BOOL GetKeyStatus(HANDLE h, void **data, int *length) { (void)h; return give_text("no licence", data, length); }
EXPORT BOOL GetCloudUrl(void **data, int *length) { *data = NULL; *length = 0; return 0; }
EXPORT int CloudLogin(const char *account, const char *password) { (void)account; (void)password; return -1; }
EXPORT int CloudAuthorize(void) { return -1; }
EXPORT BOOL ClearKey(void) { return 0; }

/* ---- project database: an empty project ---- */

static void no_handles(void **data, int *length)
{
    *data = malloc(8);
    *length = 0;
}

EXPORT void GeoDatabase_GetLayers(HANDLE hDB, void **data, int *length) { (void)hDB; no_handles(data, length); }
EXPORT void GeoDatabase_RecursiveGetLayers(HANDLE hDB, void **data, int *length) { (void)hDB; no_handles(data, length); }
EXPORT void GeoDatabase_GetOviewLayers(HANDLE hDB, void **data, int *length) { (void)hDB; no_handles(data, length); }
EXPORT void GeoDatabase_GetGroups(HANDLE hDB, void **data, int *length) { (void)hDB; no_handles(data, length); }

EXPORT void GeoDatabase_SetCmdArrivedCallback(HANDLE hDB, CmdArrivedCallback callback)
{
    Server *s = server_of(hDB);
    if (s) s->callback = callback;
}

/* ---- commands ---- */

EXPORT BOOL EndCmd(HANDLE hDB, int id, BOOL ok, const unsigned char *data, int length)
{
    Server *s = server_of(hDB);
    if (!s) return 0;
    pthread_mutex_lock(&s->mutex);
    Cmd *c = find_cmd(s, id);
    if (c && !c->done) {
        c->ok = ok;
        c->retLength = data && length > 0 ? length : 0;
        c->ret = malloc(c->retLength > 0 ? c->retLength : 1);
        if (c->retLength > 0) memcpy(c->ret, data, c->retLength);
        c->done = 1;
        pthread_cond_broadcast(&s->cond);
    }
    pthread_mutex_unlock(&s->mutex);
    return c != NULL;
}

EXPORT BOOL FetchCmd_Do(HANDLE hDB, int id, char *cmd, int *cmdLength, char *sessionID, int *sessionIDLength,
                        void **inputData, int *inputDataLength)
{
    Cmd *c = lock_cmd(hDB, id, DOCMD, ASYNC_DOCMD);
    if (!c) return 0;
    put_query(c, "cmd", cmd, cmdLength);
    put_query(c, "sessionID", sessionID, sessionIDLength);
    *inputDataLength = c->bodyLength;
    *inputData = malloc(c->bodyLength > 0 ? c->bodyLength : 1);
    memcpy(*inputData, c->body, c->bodyLength);
    pthread_mutex_unlock(&server_of(hDB)->mutex);
    return 1;
}

EXPORT BOOL FetchCmd_Account(HANDLE hDB, int id, char *layerName, int *layerNameLength, char *username, int *usernameLength,
                             char *password, int *passwordLength, char *ip, int *ipLength, char *sessionID, int *sessionIDLength,
                             int *serviceType)
{
    Cmd *c = lock_cmd(hDB, id, ACCOUNT, ACCOUNT);
    if (!c) return 0;
    put_query(c, "layer", layerName, layerNameLength);
    put_query(c, "username", username, usernameLength);
    put_query(c, "password", password, passwordLength);
    put_text(c->ip, ip, ipLength);
    put_query(c, "sessionID", sessionID, sessionIDLength);
    *serviceType = (int)query_double(c->query, "serviceType");
    pthread_mutex_unlock(&server_of(hDB)->mutex);
    return 1;
}

EXPORT BOOL FetchCmd_Snap(HANDLE hDB, int id, char *layerName, int *layerNameLength, double *x, double *y, double *z,
                          double *distance, int *epsg)
{
    Cmd *c = lock_cmd(hDB, id, SNAP, SNAP);
    if (!c) return 0;
    put_query(c, "layer", layerName, layerNameLength);
    *x = query_double(c->query, "x");
    *y = query_double(c->query, "y");
    *z = query_double(c->query, "z");
    *distance = query_double(c->query, "distance");
    *epsg = (int)query_double(c->query, "epsg");
    pthread_mutex_unlock(&server_of(hDB)->mutex);
    return 1;
}

EXPORT BOOL FetchCmd_FeatureInfo(HANDLE handle, int id, char *sessionID, int *sessionIDLength, char *layerName,
                                 int *layerNameLength, int *epsg, double *x, double *y, double *z, double *distance)
{
    Cmd *c = lock_cmd(handle, id, FEATURE_INFO, FEATURE_INFO);
    if (!c) return 0;
    put_query(c, "sessionID", sessionID, sessionIDLength);
    put_query(c, "layer", layerName, layerNameLength);
    *epsg = (int)query_double(c->query, "epsg");
    *x = query_double(c->query, "x");
    *y = query_double(c->query, "y");
    *z = query_double(c->query, "z");
    *distance = query_double(c->query, "distance");
    pthread_mutex_unlock(&server_of(handle)->mutex);
    return 1;
}

static BOOL fetch_layer_command(HANDLE hDB, int id, int type, char *drawCmd, int *drawCmdLength, char *layerName,
                                int *layerNameLength)
{
    Cmd *c = lock_cmd(hDB, id, type, type);
    if (!c) return 0;
    put_query(c, "drawCmd", drawCmd, drawCmdLength);
    put_query(c, "layer", layerName, layerNameLength);
    pthread_mutex_unlock(&server_of(hDB)->mutex);
    return 1;
}

EXPORT BOOL FetchCmd_Draw_GetLayerSetting(HANDLE hDB, int id, char *drawCmd, int *drawCmdLength, char *layerName,
                                          int *layerNameLength)
{
    return fetch_layer_command(hDB, id, LAYER_SETTING, drawCmd, drawCmdLength, layerName, layerNameLength);
}

EXPORT BOOL FetchCmd_Draw_GetLayerBoundary(HANDLE hDB, int id, char *drawCmd, int *drawCmdLength, char *layerName,
                                           int *layerNameLength)
{
    return fetch_layer_command(hDB, id, LAYER_BOUNDARY, drawCmd, drawCmdLength, layerName, layerNameLength);
}

/* viewport and window are {left, top, right, bottom}: pixels, and west, north, east, south. */
EXPORT BOOL FetchCmd_Draw(HANDLE hDB, int id, char *drawCmd, int *drawCmdLength, char *sessionID, int *sessionIDLength,
                          char *layerName, int *layerNameLength, HANDLE *hdc, double *viewport, double *window, int *epsg,
                          void **inputData, int *inputDataLength)
{
    Cmd *c = lock_cmd(hDB, id, DRAW, DRAW);
    if (!c) return 0;
    put_query(c, "drawCmd", drawCmd, drawCmdLength);
    put_query(c, "sessionID", sessionID, sessionIDLength);
    put_query(c, "layer", layerName, layerNameLength);
    *hdc = (HANDLE)(uintptr_t)c->hdc;
    viewport[0] = 0;
    viewport[1] = 0;
    viewport[2] = query_double(c->query, "width");
    viewport[3] = query_double(c->query, "height");
    window[0] = query_double(c->query, "west");
    window[1] = query_double(c->query, "north");
    window[2] = query_double(c->query, "east");
    window[3] = query_double(c->query, "south");
    *epsg = (int)query_double(c->query, "epsg");
    *inputDataLength = c->bodyLength;
    *inputData = malloc(c->bodyLength > 0 ? c->bodyLength : 1);
    memcpy(*inputData, c->body, c->bodyLength);
    pthread_mutex_unlock(&server_of(hDB)->mutex);
    return 1;
}

/*
 * STAND-IN for libdatachannel (native "datachannel"), which is not packaged for this machine: the 17 rtc*
 * functions GarroliaLink's Rtc.cs declares, carrying a data channel between two peer connections over
 * loopback TCP instead of ICE/DTLS/SCTP. Each peer connection listens on 127.0.0.1 and describes itself
 * in an SDP offer or answer with a candidate line for that port and an a=fingerprint:sha-256 line of its
 * own. Setting the remote answer makes the offerer connect to the answerer's candidate; each end then
 * shows its fingerprint, which must be the one in the description the other end was given. Messages
 * keep their boundaries and order; callbacks fire from the library's own threads. Built by
 * GarroliaLink.csproj with gcc and placed beside GarroliaLink as libdatachannel.so.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/random.h>
#include <unistd.h>

enum { ERR_INVALID = -1, ERR_FAILURE = -2, ERR_NOT_AVAIL = -3, ERR_TOO_SMALL = -4 };
enum { ST_CONNECTING = 1, ST_CONNECTED = 2, ST_DISCONNECTED = 3, ST_FAILED = 4, ST_CLOSED = 5 };
enum { GATHER_IN_PROGRESS = 1, GATHER_COMPLETE = 2 };
enum { MAX = 256 };

typedef void (*LogFn)(int level, const char *message);
typedef void (*PcFn)(int pc, int state, void *ptr);
typedef void (*ChannelFn)(int pc, int dc, void *ptr);
typedef void (*OpenFn)(int id, void *ptr);
typedef void (*MessageFn)(int id, const char *message, int size, void *ptr);

typedef struct {
    int used, listener, sock, port, remotePort, offerer, closing, connected, dc;
    char fingerprint[96], remoteFingerprint[96], *local, *remote;
    PcFn gathering, state; ChannelFn channel;
    pthread_t thread; int threadStarted;
    pthread_mutex_t write;
} Peer;

typedef struct { int used, pc, open; char label[64]; OpenFn open_cb; MessageFn message; } Channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Peer peers[MAX];
static Channel channels[MAX];
static LogFn logger;

static void log_warning(const char *text) { if (logger) logger(3, text); }

/* ---- ids: peer connections and channels share one range, as in the real library ---- */
static Peer *peer(int id) { return id > 0 && id < MAX && peers[id].used ? &peers[id] : NULL; }
static Channel *channel(int id) { return id > 0 && id < MAX && channels[id].used ? &channels[id] : NULL; }
static int new_id(void)
{
    for (int i = 1; i < MAX; i++) if (!peers[i].used && !channels[i].used) return i;
    return ERR_FAILURE;
}

/* ---- framing: one type byte, a 4-byte big-endian length, the payload ---- */
static int write_all(int s, const void *p, size_t n)
{
    for (const char *c = p; n > 0;) { ssize_t w = send(s, c, n, MSG_NOSIGNAL); if (w <= 0) return -1; c += w; n -= (size_t)w; }
    return 0;
}
static int read_all(int s, void *p, size_t n)
{
    for (char *c = p; n > 0;) { ssize_t r = recv(s, c, n, 0); if (r <= 0) return -1; c += r; n -= (size_t)r; }
    return 0;
}
static int send_frame(Peer *p, char type, const void *data, uint32_t n)
{
    unsigned char h[5] = { (unsigned char)type, n >> 24, n >> 16, n >> 8, n };
    pthread_mutex_lock(&p->write);
    int r = p->sock < 0 || write_all(p->sock, h, 5) || write_all(p->sock, data, n) ? ERR_FAILURE : 0;
    pthread_mutex_unlock(&p->write);
    return r;
}
static char *read_frame(int s, char *type, uint32_t *n)
{
    unsigned char h[5];
    if (read_all(s, h, 5)) return NULL;
    *type = (char)h[0];
    *n = (uint32_t)h[1] << 24 | (uint32_t)h[2] << 16 | (uint32_t)h[3] << 8 | h[4];
    char *b = malloc(*n + 1);
    if (!b || read_all(s, b, *n)) { free(b); return NULL; }
    b[*n] = 0;
    return b;
}

/* ---- descriptions ---- */
static void describe(Peer *p, int id)
{
    char buf[2048];
    unsigned char r[8];
    getrandom(r, sizeof r, 0);
    snprintf(buf, sizeof buf,
        "v=0\r\no=- %u%u 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0\r\n"
        "a=msid-semantic:WMS *\r\na=setup:%s\r\na=ice-ufrag:%02x%02x\r\na=ice-pwd:%02x%02x%02x%02x%02x%02x\r\n"
        "a=fingerprint:sha-256 %s\r\nm=application %d TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 127.0.0.1\r\n"
        "a=mid:0\r\na=sendrecv\r\na=sctp-port:5000\r\na=max-message-size:262144\r\n"
        "a=candidate:1 1 TCP 2122317823 127.0.0.1 %d typ host tcptype %s\r\na=end-of-candidates\r\n",
        r[0] | r[1] << 8, (unsigned)id, p->offerer ? "actpass" : "active", r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7],
        p->fingerprint, p->port, p->port, p->offerer ? "active" : "passive");
    p->local = strdup(buf);
}

static void *gather(void *arg)
{
    int id = (int)(intptr_t)arg;
    pthread_mutex_lock(&lock);
    Peer *p = peer(id);
    PcFn cb = p ? p->gathering : NULL;
    pthread_mutex_unlock(&lock);
    if (cb) { cb(id, GATHER_IN_PROGRESS, NULL); cb(id, GATHER_COMPLETE, NULL); }
    return NULL;
}

/* Called with the lock held: make the local description, then report gathering from a thread. */
static void start_local(Peer *p, int id)
{
    if (p->local) return;
    describe(p, id);
    pthread_t t;
    pthread_create(&t, NULL, gather, (void *)(intptr_t)id);
    pthread_detach(t);
}

/* ---- the connection's own thread: connect or accept, check fingerprints, then read messages ---- */
static void set_state(int id, PcFn cb, int state) { if (cb) cb(id, state, NULL); }

static void *run(void *arg)
{
    int id = (int)(intptr_t)arg;
    pthread_mutex_lock(&lock);
    Peer *p = peer(id);
    int offerer = p->offerer, listener = p->listener, remotePort = p->remotePort;
    PcFn state = p->state;
    pthread_mutex_unlock(&lock);
    set_state(id, state, ST_CONNECTING);

    int s;
    if (offerer) {
        s = socket(AF_INET, SOCK_STREAM, 0);
        struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(remotePort) };
        a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        if (connect(s, (struct sockaddr *)&a, sizeof a)) { close(s); s = -1; }
    } else s = accept(listener, NULL, NULL);
    if (s < 0) { if (!p->closing) { log_warning("connection failed"); set_state(id, state, ST_FAILED); } return NULL; }
    int one = 1;
    setsockopt(s, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    pthread_mutex_lock(&lock);
    p->sock = s;
    pthread_mutex_unlock(&lock);

    /* Each end shows its own fingerprint and checks the other's against the description it holds. */
    char type; uint32_t n; char *m;
    send_frame(p, 'H', p->fingerprint, (uint32_t)strlen(p->fingerprint));
    m = read_frame(s, &type, &n);
    if (!m || type != 'H' || strcmp(m, p->remoteFingerprint) != 0) {
        free(m);
        if (!p->closing) { log_warning("the other end's fingerprint doesn't match its description"); set_state(id, state, ST_FAILED); }
        return NULL;
    }
    free(m);
    p->connected = 1;
    set_state(id, state, ST_CONNECTED);

    /* The offerer's channel opens now; the answerer learns of it from the first frame. */
    pthread_mutex_lock(&lock);
    Channel *c = channel(p->dc);
    OpenFn open = NULL; int dc = p->dc;
    if (offerer && c) { c->open = 1; open = c->open_cb; send_frame(p, 'O', c->label, (uint32_t)strlen(c->label)); }
    pthread_mutex_unlock(&lock);
    if (open) open(dc, NULL);

    while ((m = read_frame(s, &type, &n))) {
        if (type == 'O') {
            pthread_mutex_lock(&lock);
            int nid = new_id();
            ChannelFn cb = p->channel;
            if (nid > 0) {
                channels[nid] = (Channel){ .used = 1, .pc = id, .open = 1 };
                snprintf(channels[nid].label, sizeof channels[nid].label, "%s", m);
                p->dc = nid;
            }
            pthread_mutex_unlock(&lock);
            if (nid > 0 && cb) cb(id, nid, NULL);
        } else {
            pthread_mutex_lock(&lock);
            dc = p->dc;
            Channel *ch = channel(dc);
            MessageFn cb = ch ? ch->message : NULL;
            pthread_mutex_unlock(&lock);
            if (cb) cb(dc, m, type == 'T' ? -(int)n - 1 : (int)n, NULL);
        }
        free(m);
    }
    if (!p->closing) set_state(id, state, ST_DISCONNECTED);
    return NULL;
}

/* ---- the API ---- */
void rtcInitLogger(int level, LogFn cb) { logger = cb; }

int rtcCreatePeerConnection(const void *config)
{
    pthread_mutex_lock(&lock);
    int id = new_id();
    if (id < 0) { pthread_mutex_unlock(&lock); return id; }
    Peer *p = &peers[id];
    memset(p, 0, sizeof *p);
    p->used = 1; p->sock = -1;
    pthread_mutex_init(&p->write, NULL);
    p->listener = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in a = { .sin_family = AF_INET };
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    socklen_t len = sizeof a;
    if (bind(p->listener, (struct sockaddr *)&a, sizeof a) || listen(p->listener, 1) || getsockname(p->listener, (struct sockaddr *)&a, &len)) {
        close(p->listener); p->used = 0; pthread_mutex_unlock(&lock); return ERR_FAILURE;
    }
    p->port = ntohs(a.sin_port);
    unsigned char f[32];
    getrandom(f, sizeof f, 0);
    for (int i = 0; i < 32; i++) sprintf(p->fingerprint + 3 * i, i < 31 ? "%02X:" : "%02X", f[i]);
    pthread_mutex_unlock(&lock);
    return id;
}

int rtcDeletePeerConnection(int pc)
{
    pthread_mutex_lock(&lock);
    Peer *p = peer(pc);
    if (!p) { pthread_mutex_unlock(&lock); return ERR_INVALID; }
    p->closing = 1;
    p->gathering = NULL; p->state = NULL; p->channel = NULL;
    if (p->sock >= 0) shutdown(p->sock, SHUT_RDWR);
    shutdown(p->listener, SHUT_RDWR);
    int started = p->threadStarted;
    pthread_mutex_unlock(&lock);
    if (started && !pthread_equal(p->thread, pthread_self())) pthread_join(p->thread, NULL);
    pthread_mutex_lock(&lock);
    if (p->sock >= 0) close(p->sock);
    close(p->listener);
    for (int i = 1; i < MAX; i++) if (channels[i].used && channels[i].pc == pc) channels[i].used = 0;
    free(p->local); free(p->remote);
    pthread_mutex_destroy(&p->write);
    memset(p, 0, sizeof *p);
    pthread_mutex_unlock(&lock);
    return 0;
}

static int set_pc_cb(int pc, void *cb, int which)
{
    pthread_mutex_lock(&lock);
    Peer *p = peer(pc);
    if (p) { if (which == 0) p->gathering = (PcFn)cb; else if (which == 1) p->state = (PcFn)cb; else p->channel = (ChannelFn)cb; }
    pthread_mutex_unlock(&lock);
    return p ? 0 : ERR_INVALID;
}
int rtcSetGatheringStateChangeCallback(int pc, PcFn cb) { return set_pc_cb(pc, cb, 0); }
int rtcSetStateChangeCallback(int pc, PcFn cb) { return set_pc_cb(pc, cb, 1); }
int rtcSetDataChannelCallback(int pc, ChannelFn cb) { return set_pc_cb(pc, cb, 2); }

int rtcCreateDataChannel(int pc, const char *label)
{
    pthread_mutex_lock(&lock);
    Peer *p = peer(pc);
    int id = p ? new_id() : ERR_INVALID;
    if (id > 0) {
        channels[id] = (Channel){ .used = 1, .pc = pc };
        snprintf(channels[id].label, sizeof channels[id].label, "%s", label ? label : "");
        p->dc = id;
        if (!p->remote) { p->offerer = 1; start_local(p, pc); }
    }
    pthread_mutex_unlock(&lock);
    return id;
}

int rtcDeleteDataChannel(int dc)
{
    pthread_mutex_lock(&lock);
    Channel *c = channel(dc);
    if (c) c->used = 0;
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERR_INVALID;
}

static int copy_out(const char *s, char *buffer, int size)
{
    if (!s) return ERR_NOT_AVAIL;
    int n = (int)strlen(s) + 1;
    if (!buffer) return n;
    if (size < n) return ERR_TOO_SMALL;
    memcpy(buffer, s, n);
    return n;
}
int rtcGetLocalDescription(int pc, char *buffer, int size)
{
    pthread_mutex_lock(&lock);
    Peer *p = peer(pc);
    int r = p ? copy_out(p->local, buffer, size) : ERR_INVALID;
    pthread_mutex_unlock(&lock);
    return r;
}
int rtcGetRemoteDescription(int pc, char *buffer, int size)
{
    pthread_mutex_lock(&lock);
    Peer *p = peer(pc);
    int r = p ? copy_out(p->remote, buffer, size) : ERR_INVALID;
    pthread_mutex_unlock(&lock);
    return r;
}

/* The candidate's port and the fingerprint, read from the other end's description. */
static int parse(const char *sdp, int *port, char *fingerprint, size_t n)
{
    const char *f = strstr(sdp, "a=fingerprint:sha-256 "), *c = strstr(sdp, "a=candidate:");
    if (!f || !c) return -1;
    f += strlen("a=fingerprint:sha-256 ");
    size_t len = strcspn(f, "\r\n");
    if (len >= n) return -1;
    memcpy(fingerprint, f, len); fingerprint[len] = 0;
    char ip[64];
    if (sscanf(c, "a=candidate:%*s %*s %*s %*s %63s %d", ip, port) != 2 || strcmp(ip, "127.0.0.1") != 0) return -1;
    return 0;
}

int rtcSetRemoteDescription(int pc, const char *sdp, const char *type)
{
    pthread_mutex_lock(&lock);
    Peer *p = peer(pc);
    int r = ERR_INVALID;
    int offer = type && strcmp(type, "offer") == 0, answer = type && strcmp(type, "answer") == 0;
    if (p && sdp && !p->remote && ((offer && !p->offerer) || (answer && p->offerer && p->local))
        && parse(sdp, &p->remotePort, p->remoteFingerprint, sizeof p->remoteFingerprint) == 0) {
        p->remote = strdup(sdp);
        if (offer) start_local(p, pc);
        p->threadStarted = pthread_create(&p->thread, NULL, run, (void *)(intptr_t)pc) == 0;
        r = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int rtcSetOpenCallback(int id, OpenFn cb)
{
    pthread_mutex_lock(&lock);
    Channel *c = channel(id);
    if (c) c->open_cb = cb;
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERR_INVALID;
}
int rtcSetMessageCallback(int id, MessageFn cb)
{
    pthread_mutex_lock(&lock);
    Channel *c = channel(id);
    if (c) c->message = cb;
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERR_INVALID;
}

/* Sent in order before it returns, so nothing is ever left buffered. A negative size is a text. */
int rtcSendMessage(int id, const char *data, int size)
{
    pthread_mutex_lock(&lock);
    Channel *c = channel(id);
    Peer *p = c ? peer(c->pc) : NULL;
    int ok = c && c->open && p && p->connected;
    pthread_mutex_unlock(&lock);
    if (!ok) return ERR_INVALID;
    return size < 0 ? send_frame(p, 'T', data, (uint32_t)strlen(data)) : send_frame(p, 'B', data, (uint32_t)size);
}

int rtcGetBufferedAmount(int id) { return channel(id) ? 0 : ERR_INVALID; }

int rtcGetSelectedCandidatePair(int pc, char *local, int localSize, char *remote, int remoteSize)
{
    pthread_mutex_lock(&lock);
    Peer *p = peer(pc);
    int r = ERR_NOT_AVAIL;
    struct sockaddr_in a, b;
    socklen_t la = sizeof a, lb = sizeof b;
    if (p && p->connected && !getsockname(p->sock, (struct sockaddr *)&a, &la) && !getpeername(p->sock, (struct sockaddr *)&b, &lb)) {
        snprintf(local, localSize, "127.0.0.1:%d (tcp, host)", ntohs(a.sin_port));
        snprintf(remote, remoteSize, "127.0.0.1:%d (tcp, host)", ntohs(b.sin_port));
        r = (int)strlen(local) + 1;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

void rtcCleanup(void)
{
    for (int i = 1; i < MAX; i++) if (peers[i].used) rtcDeletePeerConnection(i);
}

/*
 * Stand-in for the outside native transport library ralnotix_transport.dll, which RalnoTix's
 * RalnoTixTransportBridge calls and which cannot be had here. It exports the bridge's openuu_*
 * functions (cdecl; every string it returns is malloc'd and released by openuu_free_string) and
 * does plain local work:
 * - a device identity (random id, nine-digit device code, fingerprint) is made on the first run
 *   and kept in identity.json in the config folder, then read back on later runs;
 * - the host binds a real TCP listening socket on the requested port (any free port when that one
 *   is taken), on the loopback address when neither the RalnoTix network nor Tailscale is allowed
 *   and on every IPv4 address otherwise, makes a six-digit PIN when none is given and reports its
 *   state through the status callback;
 * - access codes are random: six digits, or eight letters and digits when strong;
 * - a target diagnosis is a timed TCP connect from this machine to host[:port], on a thread;
 * - network endpoint overrides are checked for form and kept in network_override.json.
 * It does not speak the remote protocol: no phone ever connects, so sends answer "not connected"
 * (a video frame is accepted and dropped), the live-session diagnosis finds no session, device
 * codes cannot be looked up, the diagnosis PIN is not used, and there are no managed servers or
 * Tailscale addresses. The licence server it stands for always refuses: every code is invalid,
 * unbinding is refused and a refresh answers the free tier. No app update is offered.
 * Build: gcc -shared -fPIC -pthread -o ralnotix_transport.dll ralnotix_transport.c
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define DIGITS "0123456789"
#define HEX "0123456789abcdef"
#define ALNUM "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"
#define IDENTITY_FILE "identity.json"
#define OVERRIDE_FILE "network_override.json"
#define CONNECT_TIMEOUT_MS 3000
#define SAMPLES 5
#define BUDGET_KBPS 8000

/* Return codes: the bridge reads 0 as success for sends, saves and diagnosis starts, and uses -4
 * itself when the library cannot be reached. */
enum { OK = 0, ERR_ARGS = -1, ERR_NOT_CONNECTED = -2, ERR_IO = -3, ERR_ENDPOINT = -5 };

typedef void (*control_cb)(void *ctx, const char *json);
typedef void (*video_cb)(void *ctx, uint8_t codec, uint8_t flags, uint32_t window, uint64_t ts_us,
                         uint16_t width, uint16_t height, const uint8_t *data, size_t len);
typedef void (*status_cb)(void *ctx, const char *text);

typedef struct {
    pthread_mutex_t lock;
    char config_dir[1024];
    char device_id[33], device_code[10], fingerprint[65];
    int listen_fd;
    uint16_t port;
    status_cb on_status;
    void *ctx;
    uint32_t streams;
    pthread_t diag;
    bool diag_started;
    atomic_bool diag_cancel;
    char diag_target[256];
    uint16_t diag_port;
    status_cb diag_progress, diag_result;
    void *diag_ctx;
} runtime;

static char g_config_dir[1024];

static void random_bytes(uint8_t *buf, size_t n)
{
    FILE *f = fopen("/dev/urandom", "rb");
    size_t got = f ? fread(buf, 1, n, f) : 0;
    if (f) fclose(f);
    for (; got < n; got++) buf[got] = (uint8_t)rand();
}

/* len characters drawn evenly from alphabet, then a terminator. */
static void random_text(char *out, size_t len, const char *alphabet)
{
    size_t size = strlen(alphabet), limit = 256 - 256 % size, i = 0;
    uint8_t pool[64];
    while (i < len) {
        random_bytes(pool, sizeof pool);
        for (size_t k = 0; k < sizeof pool && i < len; k++)
            if (pool[k] < limit) out[i++] = alphabet[pool[k] % size];
    }
    out[len] = '\0';
}

/* Copies the string value of "key" in a flat JSON object; false (and "") when absent or too long. */
static bool json_string(const char *json, const char *key, char *out, size_t size)
{
    char quoted[64];
    snprintf(quoted, sizeof quoted, "\"%s\"", key);
    const char *p = json ? strstr(json, quoted) : NULL;
    size_t n = 0;
    out[0] = '\0';
    if (!p) return false;
    for (p += strlen(quoted); isspace((unsigned char)*p); p++) {}
    if (*p++ != ':') return false;
    while (isspace((unsigned char)*p)) p++;
    if (*p++ != '"') return false;
    for (; *p && *p != '"' && n + 1 < size; p++) {
        if (*p == '\\' && p[1]) p++;
        out[n++] = *p;
    }
    out[n] = '\0';
    if (*p == '"') return true;
    out[0] = '\0';
    return false;
}

static char *read_file(const char *dir, const char *name)
{
    char path[1200];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *text = size >= 0 ? malloc((size_t)size + 1) : NULL;
    if (text) text[fread(text, 1, (size_t)size, f)] = '\0';
    fclose(f);
    return text;
}

static int write_file(const char *dir, const char *name, const char *text)
{
    char path[1200];
    mkdir(dir, 0700);
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "wb");
    if (!f) return ERR_IO;
    bool ok = fputs(text, f) >= 0;
    return fclose(f) == 0 && ok ? OK : ERR_IO;
}

static void identity_json(const runtime *rt, char *out, size_t size)
{
    snprintf(out, size, "{\"device_id\":\"%s\",\"device_code\":\"%s\",\"fingerprint\":\"%s\"}",
             rt->device_id, rt->device_code, rt->fingerprint);
}

/* Reads the saved identity, or makes and saves one when there is none yet. */
static void load_identity(runtime *rt)
{
    char *json = read_file(rt->config_dir, IDENTITY_FILE), text[256];
    bool ok = json_string(json, "device_id", rt->device_id, sizeof rt->device_id)
        && json_string(json, "device_code", rt->device_code, sizeof rt->device_code)
        && json_string(json, "fingerprint", rt->fingerprint, sizeof rt->fingerprint)
        && rt->device_id[0] && rt->device_code[0] && rt->fingerprint[0];
    free(json);
    if (ok) return;
    random_text(rt->device_id, 32, HEX);
    random_text(rt->device_code, 9, DIGITS);
    random_text(rt->fingerprint, 64, HEX);
    identity_json(rt, text, sizeof text);
    write_file(rt->config_dir, IDENTITY_FILE, text);
}

/* Only the config folder is kept: nothing here caches. */
API int openuu_set_app_dirs(const char *config_dir, const char *cache_dir)
{
    if (!config_dir || !cache_dir) return ERR_ARGS;
    snprintf(g_config_dir, sizeof g_config_dir, "%s", config_dir);
    return OK;
}

/* The device name is not used: it is only ever shown to a peer, and none connects. */
API runtime *openuu_runtime_create_with_dir(const char *device_name, const char *config_dir)
{
    const char *dir = config_dir && *config_dir ? config_dir : g_config_dir;
    runtime *rt = *dir ? calloc(1, sizeof *rt) : NULL;
    if (!rt) return NULL;
    snprintf(rt->config_dir, sizeof rt->config_dir, "%s", dir);
    pthread_mutex_init(&rt->lock, NULL);
    rt->listen_fd = -1;
    load_identity(rt);
    return rt;
}

static int listen_on(bool any, uint16_t port)
{
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port) };
    addr.sin_addr.s_addr = htonl(any ? INADDR_ANY : INADDR_LOOPBACK);
    if (fd < 0) return -1;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(fd, (struct sockaddr *)&addr, sizeof addr) == 0 && listen(fd, 8) == 0) return fd;
    close(fd);
    return -1;
}

API void openuu_stop_host(runtime *rt)
{
    if (!rt) return;
    pthread_mutex_lock(&rt->lock);
    int fd = rt->listen_fd;
    status_cb on_status = rt->on_status;
    void *ctx = rt->ctx;
    rt->listen_fd = -1;
    rt->port = 0;
    pthread_mutex_unlock(&rt->lock);
    if (fd < 0) return;
    close(fd);
    if (on_status) on_status(ctx, "远程主机未启动");
}

/* No peer ever connects, so the control and video callbacks are never called. */
API uint16_t openuu_start_host_with_modes(runtime *rt, uint16_t bind_port, bool allow_ralnotix,
                                          bool allow_tailscale, char *pin_buf, size_t pin_len,
                                          control_cb on_control, video_cb on_video,
                                          status_cb on_status, void *ctx)
{
    bool any = allow_ralnotix || allow_tailscale;
    struct sockaddr_in addr;
    socklen_t size = sizeof addr;
    char text[96];
    if (!rt || !pin_buf || pin_len < 7 || !memchr(pin_buf, '\0', pin_len)) return 0;
    openuu_stop_host(rt);
    int fd = listen_on(any, bind_port);
    if (fd < 0 && bind_port != 0) fd = listen_on(any, 0);
    if (fd < 0 || getsockname(fd, (struct sockaddr *)&addr, &size) != 0) {
        if (fd >= 0) close(fd);
        if (on_status) on_status(ctx, "远程主机无法监听端口");
        return 0;
    }
    if (!pin_buf[0]) random_text(pin_buf, 6, DIGITS);
    pthread_mutex_lock(&rt->lock);
    rt->listen_fd = fd;
    rt->port = ntohs(addr.sin_port);
    rt->on_status = on_status;
    rt->ctx = ctx;
    pthread_mutex_unlock(&rt->lock);
    snprintf(text, sizeof text, "远程主机已启动 · 端口 %u%s", rt->port, any ? "" : " · 仅本机");
    if (on_status) on_status(ctx, text);
    return ntohs(addr.sin_port);
}

static void end_diagnosis(runtime *rt)
{
    if (!rt->diag_started) return;
    atomic_store(&rt->diag_cancel, true);
    pthread_join(rt->diag, NULL);
    rt->diag_started = false;
}

API void openuu_runtime_destroy(runtime *rt)
{
    if (!rt) return;
    end_diagnosis(rt);
    openuu_stop_host(rt);
    pthread_mutex_destroy(&rt->lock);
    free(rt);
}

/* With no peer there is nothing to drop, and a network change needs no new socket. */
API void openuu_disconnect(runtime *rt) {}

API void openuu_notify_network_change(runtime *rt) {}

API void openuu_free_string(char *text) { free(text); }

API char *openuu_get_identity_json(runtime *rt)
{
    char text[256];
    if (!rt) return NULL;
    identity_json(rt, text, sizeof text);
    return strdup(text);
}

/* There are no managed servers to fill in, and no Tailscale addresses are looked for. */
API char *openuu_get_managed_wan_config_json(void)
{
    return strdup("{\"CoordUrl\":\"\",\"RelayUrl\":\"\"}");
}

API char *openuu_get_tailscale_addresses_json(void) { return strdup("[]"); }

/* No release is offered: the answer is always the JSON null. */
API char *openuu_check_app_update_json(const char *request) { return strdup("null"); }

/* The licence server that always refuses: no code is valid and nothing is bound. */
API char *openuu_license_request_json(const char *config_dir, const char *action, const char *code)
{
    if (action && !strcmp(action, "refresh"))
        return strdup("{\"kind\":\"FREE\",\"bound\":false,\"founder\":null,\"until_ms\":0,\"seats\":0}");
    if (action && (!strcmp(action, "activate") || !strcmp(action, "redeem")))
        return strdup("{\"error\":\"invalid_code\"}");
    if (action && !strcmp(action, "deactivate")) return strdup("{\"error\":\"not_bound\"}");
    return strdup("{\"error\":\"bad_request\"}");
}

/* An endpoint is empty or scheme://host... with a letter-led scheme. */
static bool endpoint_ok(const char *url)
{
    const char *sep = strstr(url, "://"), *p = url;
    if (!*url) return true;
    if (!sep || !isalpha((unsigned char)*url)) return false;
    for (; p < sep; p++)
        if (!isalnum((unsigned char)*p) && !strchr("+-.", *p)) return false;
    return sep[3] && !strchr("/:?#", sep[3]) && !strpbrk(sep, " \t\r\n");
}

API int openuu_check_network_endpoints(const char *json)
{
    char coord[1024], relay[1024];
    if (!json || !strchr(json, '{')) return ERR_ARGS;
    json_string(json, "CoordUrl", coord, sizeof coord);
    json_string(json, "RelayUrl", relay, sizeof relay);
    return endpoint_ok(coord) && endpoint_ok(relay) ? OK : ERR_ENDPOINT;
}

API char *openuu_get_network_override_json(const char *config_dir)
{
    return config_dir ? read_file(config_dir, OVERRIDE_FILE) : NULL;
}

API int openuu_set_network_override_json(const char *config_dir, const char *json)
{
    int rc = config_dir ? openuu_check_network_endpoints(json) : ERR_ARGS;
    return rc ? rc : write_file(config_dir, OVERRIDE_FILE, json);
}

API char *openuu_generate_access_code(bool strong_alphanumeric)
{
    char code[9];
    random_text(code, strong_alphanumeric ? 8 : 6, strong_alphanumeric ? ALNUM : DIGITS);
    return strdup(code);
}

API int openuu_update_host_diag_state(runtime *rt, uint32_t active_streams, uint32_t target_fps,
                                      bool dynamic_res, bool screen_ok, bool input_ok)
{
    if (!rt) return ERR_ARGS;
    rt->streams = active_streams;
    return OK;
}

/* The encoder's budget: a fixed bit rate shared by the active streams. Returns 1 when given. */
API int openuu_video_encode_budget(runtime *rt, uint32_t window_id, uint32_t *max_kbps)
{
    if (!rt || !max_kbps) return 0;
    *max_kbps = BUDGET_KBPS / (rt->streams ? rt->streams : 1);
    return 1;
}

/* A frame is taken and dropped: with no peer there is nobody to send it to. */
API int openuu_send_video_frame(runtime *rt, uint8_t codec, uint8_t flags, uint32_t window_id,
                                uint64_t ts_us, uint16_t width, uint16_t height,
                                const uint8_t *data, size_t len)
{
    return rt && data && len ? OK : ERR_ARGS;
}

/* Everything else goes to the peer, so it is refused as not connected. */
static int no_peer(runtime *rt) { return rt ? ERR_NOT_CONNECTED : ERR_ARGS; }

API int openuu_send_audio_frame(runtime *rt, uint8_t codec, uint8_t flags, uint8_t channels,
                                uint32_t sample_rate, uint64_t ts_us, const uint8_t *data, size_t len)
{ return no_peer(rt); }

API int openuu_send_cursor_update(runtime *rt, const char *kind, const uint8_t *png, size_t len,
                                  float hotspot_x, float hotspot_y)
{ return no_peer(rt); }

API int openuu_send_window_topology_json(runtime *rt, const char *json) { return no_peer(rt); }

API int openuu_send_clipboard_text(runtime *rt, const char *hash, const char *text)
{ return no_peer(rt); }

API int openuu_send_notification(runtime *rt, const char *app, const char *title, const char *subtitle,
                                 const char *body, uint64_t ts_ms)
{ return no_peer(rt); }

API int openuu_send_ralnotix_ext(runtime *rt, const char *kind, const char *json)
{ return no_peer(rt); }

API int openuu_send_app_list_json(runtime *rt, const char *json) { return no_peer(rt); }

API int openuu_send_scroll_event_phased(runtime *rt, uint32_t window_id, float x, float y, float dx,
                                        float dy, bool continuous, uint32_t modifiers,
                                        uint32_t phase, uint32_t momentum)
{ return no_peer(rt); }

API int openuu_send_mobile_viewport(runtime *rt, bool enabled, float width_pt, float height_pt,
                                    float pixel_ratio, uint32_t base_width, const char *device_kind,
                                    uint32_t window_id, int32_t font_zoom, bool has_zoom, int32_t zoom,
                                    uint32_t overflow, bool defer_restore, bool has_grace,
                                    uint32_t grace_secs, bool restore_all)
{ return no_peer(rt); }

API int openuu_diagnose_active_session(runtime *rt, status_cb on_progress, status_cb on_result,
                                       void *ctx)
{
    if (!rt || !on_result) return ERR_ARGS;
    on_result(ctx, "{\"ok\":false,\"is_live_session\":true,\"error\":\"no active session\"}");
    return OK;
}

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

/* Connects within the timeout, polling for a cancel; the milliseconds taken, or -errno. */
static long timed_connect(runtime *rt, const struct addrinfo *ai)
{
    int fd = socket(ai->ai_family, SOCK_STREAM, 0), err = 0;
    long start = now_ms(), rc = -ETIMEDOUT;
    socklen_t len = sizeof err;
    struct pollfd p = { .fd = fd, .events = POLLOUT };
    if (fd < 0) return -errno;
    fcntl(fd, F_SETFL, O_NONBLOCK);
    if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0) rc = 0;
    else if (errno != EINPROGRESS) rc = -errno;
    else
        while (now_ms() - start < CONNECT_TIMEOUT_MS) {
            if (atomic_load(&rt->diag_cancel)) { rc = -ECANCELED; break; }
            if (poll(&p, 1, 100) > 0) {
                getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len);
                rc = -err;
                break;
            }
        }
    close(fd);
    return rc == 0 ? now_ms() - start : rc;
}

static bool is_local(const struct sockaddr *sa)
{
    if (sa->sa_family == AF_INET) {
        uint32_t a = ntohl(((const struct sockaddr_in *)sa)->sin_addr.s_addr);
        return a >> 24 == 127 || a >> 24 == 10 || a >> 20 == 0xAC1 || a >> 16 == 0xC0A8
            || a >> 16 == 0xA9FE;
    }
    const uint8_t *b = ((const struct sockaddr_in6 *)sa)->sin6_addr.s6_addr;
    return IN6_IS_ADDR_LOOPBACK((const struct in6_addr *)b) || (b[0] & 0xFE) == 0xFC
        || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80);
}

/* Splits "host", "host:port", "[v6]:port" or a bare IPv6 address into host and port text. */
static bool split_target(char *target, uint16_t default_port, char **host, char *port)
{
    char *colon = strchr(target, ':'), *digits = NULL, *end = NULL;
    long value = default_port;
    *host = target;
    if (*target == '[') {
        char *close_at = strchr(target, ']');
        if (!close_at || (close_at[1] && close_at[1] != ':')) return false;
        *close_at = '\0';
        *host = target + 1;
        if (close_at[1]) digits = close_at + 2;
    } else if (colon && colon == strrchr(target, ':')) {
        *colon = '\0';
        digits = colon + 1;
    }
    if (digits) value = strtol(digits, &end, 10);
    if ((digits && (!*digits || *end)) || value < 1 || value > 65535 || !**host) return false;
    sprintf(port, "%ld", value);
    return true;
}

static void diag_progress(runtime *rt, const char *step)
{
    if (rt->diag_progress && !atomic_load(&rt->diag_cancel)) rt->diag_progress(rt->diag_ctx, step);
}

static void *diagnose(void *arg)
{
    runtime *rt = arg;
    char *host, port[8], addr[INET6_ADDRSTRLEN + 8] = "", name[INET6_ADDRSTRLEN], json[768];
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *list = NULL, *ai = NULL, *first;
    long t = -EHOSTUNREACH, rtt[SAMPLES], min, max, sum, jitter = 0;
    int paths = 0, n = 0, gai;
    const char *error = NULL;
    diag_progress(rt, "path");
    if (strspn(rt->diag_target, DIGITS) == strlen(rt->diag_target))
        error = "device codes cannot be looked up without the RalnoTix network";
    else if (!split_target(rt->diag_target, rt->diag_port, &host, port))
        error = "bad target address";
    else if ((gai = getaddrinfo(host, port, &hints, &list)) != 0)
        error = gai_strerror(gai);
    else {
        diag_progress(rt, "handshake");
        for (ai = list; ai; ai = ai->ai_next, paths++) {}
        for (ai = list; ai && (t = timed_connect(rt, ai)) < 0 && t != -ECANCELED; ai = ai->ai_next) {}
        first = ai ? ai : list;
        if (!getnameinfo(first->ai_addr, first->ai_addrlen, name, sizeof name, NULL, 0, NI_NUMERICHOST))
            snprintf(addr, sizeof addr, first->ai_family == AF_INET6 ? "[%s]:%s" : "%s:%s", name, port);
        if (t < 0) error = strerror((int)-t);
    }
    if (!error) {
        diag_progress(rt, "latency");
        rtt[n++] = t;
        for (int i = 1; i < SAMPLES; i++)
            if ((t = timed_connect(rt, ai)) >= 0) rtt[n++] = t;
        min = max = sum = rtt[0];
        for (int i = 1; i < n; i++) {
            min = rtt[i] < min ? rtt[i] : min;
            max = rtt[i] > max ? rtt[i] : max;
            sum += rtt[i];
            jitter += labs(rtt[i] - rtt[i - 1]);
        }
        diag_progress(rt, "summary");
        snprintf(json, sizeof json,
                 "{\"ok\":true,\"is_live_session\":false,\"is_ipv6\":%s,\"candidate_paths_count\":%d,"
                 "\"link_mode\":\"%s\",\"transport_protocol\":\"tcp\",\"remote_addr\":\"%s\","
                 "\"handshake_ms\":%ld,\"rtt_min_ms\":%ld,\"rtt_avg_ms\":%ld,\"rtt_max_ms\":%ld,"
                 "\"jitter_ms\":%ld,\"loss_percent\":%.1f,\"probe_supported\":false}",
                 ai->ai_family == AF_INET6 ? "true" : "false", paths,
                 is_local(ai->ai_addr) ? "lan" : "direct", addr, rtt[0], min, sum / n, max,
                 n > 1 ? jitter / (n - 1) : 0, 100.0 * (SAMPLES - n) / SAMPLES);
    } else
        snprintf(json, sizeof json,
                 "{\"ok\":false,\"is_live_session\":false,\"remote_addr\":\"%s\",\"error\":\"%s\"}", addr, error);
    if (list) freeaddrinfo(list);
    if (!atomic_load(&rt->diag_cancel)) rt->diag_result(rt->diag_ctx, json);
    return NULL;
}

/* The PIN would sign in to the target's host; with no peer protocol it is not used. */
API int openuu_diagnose_target(runtime *rt, const char *target, uint16_t default_port, const char *pin,
                               status_cb on_progress, status_cb on_result, void *ctx)
{
    size_t n = 0;
    if (!rt || !target || !on_result) return ERR_ARGS;
    end_diagnosis(rt);
    for (; *target && n + 1 < sizeof rt->diag_target; target++)
        if (!isspace((unsigned char)*target)) rt->diag_target[n++] = *target;
    rt->diag_target[n] = '\0';
    if (!n) return ERR_ARGS;
    rt->diag_port = default_port;
    rt->diag_progress = on_progress;
    rt->diag_result = on_result;
    rt->diag_ctx = ctx;
    atomic_store(&rt->diag_cancel, false);
    if (pthread_create(&rt->diag, NULL, diagnose, rt) != 0) return ERR_IO;
    rt->diag_started = true;
    return OK;
}

API void openuu_cancel_diagnosis(runtime *rt)
{
    if (rt) atomic_store(&rt->diag_cancel, true);
}

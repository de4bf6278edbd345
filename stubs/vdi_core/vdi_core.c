/*
 * Stand-in for vdi_core, the maker's native RDP core, which can't be had here.
 * It exports every function that src/Core/Native.cs imports, with the same
 * signatures. There is no RDP: a session "connects" on a thread of its own, reports
 * connected and logged in, and draws one solid-colour frame of the configured size.
 * The volumes are the folders named in the config's Drives spec; input calls do nothing.
 * vdi_verify_ed25519 is real: it hands on to libsodium.
 *
 * Linux:   gcc -shared -fPIC -o libvdi_core.so vdi_core.c -lsodium -lpthread
 * Windows: see README.md (vdi_core.dll, with libsodium).
 */
#include <pthread.h>
#include <sodium.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef struct {
    void *ctx;
    void (*on_frame)(void *ctx, uint32_t *pixels, uint16_t width, uint16_t height);
    void (*on_pointer)(void *ctx, int kind, uint8_t *rgba, uint16_t width, uint16_t height, uint16_t hx, uint16_t hy);
    void (*on_event)(void *ctx, int kind, const char *text);
    void (*on_release)(void *ctx);
    void (*on_update)(void *ctx, uint32_t *pixels, uint16_t x, uint16_t y, uint16_t w, uint16_t h, uint16_t dw, uint16_t dh);
} callbacks;

typedef struct {
    char *name, *path;
    bool shared;
} volume;

typedef struct {
    callbacks cb;
    int width, height;
    volume *volumes;
    int volume_count;
    pthread_t thread;
    bool joined, released;
} session;

#define COLOUR 0xFF2E7D5Eu /* BGRA: the program's green */

static void frame(session *s)
{
    size_t n = (size_t)s->width * s->height;
    uint32_t *pixels = malloc(n * sizeof *pixels);
    if (!pixels) return;
    for (size_t i = 0; i < n; i++) pixels[i] = COLOUR;
    s->cb.on_frame(s->cb.ctx, pixels, (uint16_t)s->width, (uint16_t)s->height);
    free(pixels);
}

static void *run(void *arg)
{
    session *s = arg;
    s->cb.on_event(s->cb.ctx, 1, "");
    s->cb.on_event(s->cb.ctx, 2, "");
    frame(s);
    return NULL;
}

static void join(session *s)
{
    if (!s->joined) pthread_join(s->thread, NULL);
    s->joined = true;
}

/* Appends code point c to out as UTF-8. */
static char *put_utf8(char *out, unsigned c)
{
    if (c < 0x80) *out++ = (char)c;
    else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    else { *out++ = (char)(0xF0 | c >> 18); *out++ = (char)(0x80 | (c >> 12 & 0x3F)); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    return out;
}

/* Where the value of "name" starts in a flat JSON object, or NULL. */
static const char *value_of(const char *json, const char *name)
{
    char key[64];
    snprintf(key, sizeof key, "\"%s\":", name);
    const char *at = strstr(json, key);
    return at ? at + strlen(key) : NULL;
}

static int number_of(const char *json, const char *name)
{
    const char *v = value_of(json, name);
    return v ? atoi(v) : 0;
}

/* The decoded string value of "name"; NULL when missing or null. */
static char *string_of(const char *json, const char *name)
{
    const char *v = value_of(json, name);
    if (!v || *v != '"') return NULL;
    char *text = malloc(strlen(v) * 2 + 1), *out = text;
    for (v++; *v && *v != '"'; v++) {
        if (*v != '\\') { *out++ = *v; continue; }
        switch (*++v) {
        case 'n': *out++ = '\n'; break;
        case 't': *out++ = '\t'; break;
        case 'r': *out++ = '\r'; break;
        case 'b': *out++ = '\b'; break;
        case 'f': *out++ = '\f'; break;
        case 'u': {
            unsigned c = 0;
            sscanf(v + 1, "%4x", &c);
            v += 4;
            if (c >= 0xD800 && c < 0xDC00 && v[1] == '\\' && v[2] == 'u') {
                unsigned low = 0;
                sscanf(v + 3, "%4x", &low);
                c = 0x10000 + ((c - 0xD800) << 10) + (low - 0xDC00);
                v += 6;
            }
            out = put_utf8(out, c);
            break;
        }
        case '\0': v--; break;
        default: *out++ = *v;
        }
    }
    *out = '\0';
    return text;
}

/* The name=path items after the @volumes… word of a Drives spec. */
static void parse_drives(session *s, const char *drives)
{
    char *copy = strdup(drives), *item = copy, *next;
    for (; item; item = next) {
        next = strchr(item, ',');
        if (next) *next++ = '\0';
        char *eq = strchr(item, '=');
        if (item[0] == '@' || !eq) continue;
        *eq = '\0';
        s->volumes = realloc(s->volumes, (s->volume_count + 1) * sizeof *s->volumes);
        s->volumes[s->volume_count++] = (volume){strdup(item), strdup(eq + 1), true};
    }
    free(copy);
}

/* text as a JSON string, quotes included, appended to out. */
static char *put_json(char *out, const char *text)
{
    *out++ = '"';
    for (; *text; text++) {
        unsigned char c = (unsigned char)*text;
        if (c == '"' || c == '\\') { *out++ = '\\'; *out++ = (char)c; }
        else if (c < 0x20) out += sprintf(out, "\\u%04x", c);
        else *out++ = (char)c;
    }
    *out++ = '"';
    return out;
}

EXPORT session *vdi_session_start(const char *config, const char *password, callbacks cb, char **error)
{
    (void)password;
    *error = NULL;
    if (!config || config[0] != '{') {
        *error = strdup("конфигурация сеанса — не JSON");
        return NULL;
    }
    session *s = calloc(1, sizeof *s);
    s->cb = cb;
    s->width = number_of(config, "Width");
    s->height = number_of(config, "Height");
    if (s->width <= 0 || s->height <= 0) { s->width = 1024; s->height = 768; }
    char *drives = string_of(config, "Drives");
    if (drives) { parse_drives(s, drives); free(drives); }
    if (pthread_create(&s->thread, NULL, run, s) != 0) {
        free(s);
        *error = strdup("поток сеанса не запущен");
        return NULL;
    }
    return s;
}

EXPORT void vdi_session_resize(session *s, uint16_t width, uint16_t height, uint32_t scale)
{
    (void)scale;
    join(s);
    if (s->released) return; /* no callback after on_release */
    s->width = width;
    s->height = height;
    frame(s);
}

EXPORT char *vdi_session_volumes(session *s)
{
    size_t size = 3;
    for (int i = 0; i < s->volume_count; i++)
        size += 48 + 6 * (strlen(s->volumes[i].name) + strlen(s->volumes[i].path));
    char *json = malloc(size), *out = json;
    *out++ = '[';
    for (int i = 0; i < s->volume_count; i++) {
        if (i) *out++ = ',';
        out += sprintf(out, "{\"name\":");
        out = put_json(out, s->volumes[i].name);
        out += sprintf(out, ",\"path\":");
        out = put_json(out, s->volumes[i].path);
        out += sprintf(out, ",\"shared\":%s}", s->volumes[i].shared ? "true" : "false");
    }
    *out++ = ']';
    *out = '\0';
    return json;
}

EXPORT bool vdi_session_share_volume(session *s, const char *path, bool share)
{
    for (int i = 0; i < s->volume_count; i++)
        if (strcmp(s->volumes[i].path, path) == 0) {
            s->volumes[i].shared = share;
            return true;
        }
    return false;
}

EXPORT void vdi_session_disconnect(session *s)
{
    join(s);
    if (s->released) return;
    s->cb.on_event(s->cb.ctx, 3, "user initiated disconnect");
    s->released = true;
    s->cb.on_release(s->cb.ctx);
}

EXPORT void vdi_session_free(session *s)
{
    join(s);
    if (!s->released) s->cb.on_release(s->cb.ctx);
    for (int i = 0; i < s->volume_count; i++) { free(s->volumes[i].name); free(s->volumes[i].path); }
    free(s->volumes);
    free(s);
}

EXPORT void vdi_string_free(char *text) { free(text); }

EXPORT bool vdi_verify_ed25519(const uint8_t *key, const uint8_t *message, size_t length, const uint8_t *signature)
{
    return sodium_init() >= 0 && crypto_sign_verify_detached(signature, message, length, key) == 0;
}

/* Input: nothing to send it to. */
EXPORT void vdi_session_pause(session *s) { (void)s; }
EXPORT void vdi_session_unicode(session *s, uint32_t codepoint) { (void)s; (void)codepoint; }
EXPORT void vdi_session_mouse_move(session *s, uint16_t x, uint16_t y) { (void)s; (void)x; (void)y; }
EXPORT void vdi_session_ctrl_alt_del(session *s) { (void)s; }
EXPORT void vdi_session_release_all(session *s) { (void)s; }
EXPORT void vdi_session_scancode(session *s, uint8_t code, bool extended, bool pressed) { (void)s; (void)code; (void)extended; (void)pressed; }
EXPORT void vdi_session_sync_locks(session *s, bool scroll, bool num, bool caps, bool kana) { (void)s; (void)scroll; (void)num; (void)caps; (void)kana; }
EXPORT void vdi_session_mouse_button(session *s, int button, bool pressed) { (void)s; (void)button; (void)pressed; }
EXPORT void vdi_session_wheel(session *s, bool vertical, int16_t units) { (void)s; (void)vertical; (void)units; }
EXPORT void vdi_session_share_on_insert(session *s, bool on) { (void)s; (void)on; }

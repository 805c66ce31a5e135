/*
 * Stand-in for the Windows desktop (user32, gdi32, dwmapi, shell32, kernel32), for running the helper
 * under Mono on Linux. It is not Windows: it holds only the calls that the helper makes, and answers
 * them from a text file named by STUB_DESKTOP, read again on every call (see the README for its lines).
 * ShowWindow and SetForegroundWindow write their change back to that file. Built into one library that
 * is loaded under each DLL's name (libuser32.so, libgdi32.so, ...).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t BOOL;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t l, t, r, b; } RECT;

#define MAX_ITEMS 64
#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_HANDLE ((int32_t)0x80070006)

struct window {
    long hwnd;
    uint32_t pid;
    RECT rect;
    int visible, minimized, cloaked, excluded;
    char title[256];
};

struct desktop {
    RECT monitors[MAX_ITEMS];
    int monitor_count;
    POINT cursor;
    int cursor_shown;
    unsigned char keys[256];
    int notify;
    long foreground;
    struct window windows[MAX_ITEMS];
    int window_count;
    struct { uint32_t pid; char file[512]; } audio[MAX_ITEMS];
    int audio_count;
};

/* Reads the file again, so that a running program sees each change; no file is an empty desktop. */
static void load(struct desktop *d)
{
    memset(d, 0, sizeof *d);
    d->cursor_shown = 1;
    d->notify = 5; /* QUNS_ACCEPTS_NOTIFICATIONS */
    const char *path = getenv("STUB_DESKTOP");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file) return;
    char line[1024], word[32];
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%31s", word) != 1 || word[0] == '#') continue;
        if (!strcmp(word, "monitor") && d->monitor_count < MAX_ITEMS) {
            RECT *r = &d->monitors[d->monitor_count];
            if (sscanf(line, "%*s %d %d %d %d", &r->l, &r->t, &r->r, &r->b) == 4) d->monitor_count++;
        } else if (!strcmp(word, "cursor")) {
            char state[16] = "";
            sscanf(line, "%*s %d %d %15s", &d->cursor.x, &d->cursor.y, state);
            d->cursor_shown = strcmp(state, "hidden") != 0;
        } else if (!strcmp(word, "key")) {
            int vk;
            if (sscanf(line, "%*s %d", &vk) == 1 && vk > 0 && vk < 256) d->keys[vk] = 1;
        } else if (!strcmp(word, "notify")) {
            sscanf(line, "%*s %d", &d->notify);
        } else if (!strcmp(word, "foreground")) {
            sscanf(line, "%*s %ld", &d->foreground);
        } else if (!strcmp(word, "window") && d->window_count < MAX_ITEMS) {
            struct window *w = &d->windows[d->window_count];
            char flags[128];
            int title = 0;
            if (sscanf(line, "%*s %ld %u %d %d %d %d %127s %n", &w->hwnd, &w->pid, &w->rect.l, &w->rect.t,
                       &w->rect.r, &w->rect.b, flags, &title) < 7) continue;
            if (title) snprintf(w->title, sizeof w->title, "%s", line + title);
            w->visible = strstr(flags, "visible") != NULL;
            w->minimized = strstr(flags, "minimized") != NULL;
            w->cloaked = strstr(flags, "cloaked") != NULL;
            w->excluded = strstr(flags, "excluded") != NULL;
            d->window_count++;
        } else if (!strcmp(word, "audio") && d->audio_count < MAX_ITEMS) {
            if (sscanf(line, "%*s %u %511s", &d->audio[d->audio_count].pid, d->audio[d->audio_count].file) == 2)
                d->audio_count++;
        }
    }
    fclose(file);
}

static struct window *find(struct desktop *d, void *hwnd)
{
    for (int i = 0; i < d->window_count; i++)
        if (d->windows[i].hwnd == (long)hwnd) return &d->windows[i];
    return NULL;
}

/* The sound sources of the desktop, for the audio stand-in. */
int stub_audio_sources(uint32_t pid, int exclude, char files[][512], int max)
{
    struct desktop d;
    load(&d);
    int count = 0;
    for (int i = 0; i < d.audio_count && count < max; i++)
        if ((d.audio[i].pid == pid) != exclude) strcpy(files[count++], d.audio[i].file);
    return count;
}

/* Rewrites the file through a copy, so that a reader never sees half of it. */
static void rewrite(long hwnd, int restore, int foreground)
{
    struct desktop d;
    load(&d);
    const char *path = getenv("STUB_DESKTOP");
    FILE *in = path ? fopen(path, "r") : NULL;
    if (!in) return;
    char temp[1100], line[1024], word[32];
    snprintf(temp, sizeof temp, "%s.new", path);
    FILE *out = fopen(temp, "w");
    if (!out) { fclose(in); return; }
    while (fgets(line, sizeof line, in)) {
        long handle = 0;
        int fields = sscanf(line, "%31s %ld", word, &handle);
        if (fields >= 1 && foreground && !strcmp(word, "foreground")) continue;
        struct window *w = find(&d, (void *)hwnd);
        if (restore && fields == 2 && !strcmp(word, "window") && handle == hwnd && w) {
            /* The line is written again with every flag but minimized. */
            char flags[64] = "";
            if (w->visible) strcat(flags, ",visible");
            if (w->cloaked) strcat(flags, ",cloaked");
            if (w->excluded) strcat(flags, ",excluded");
            fprintf(out, "window %ld %u %d %d %d %d %s %s\n", w->hwnd, w->pid, w->rect.l, w->rect.t, w->rect.r,
                    w->rect.b, flags[0] ? flags + 1 : "-", w->title);
            continue;
        }
        fputs(line, out);
    }
    if (foreground) fprintf(out, "foreground %ld\n", hwnd);
    fclose(in);
    fclose(out);
    rename(temp, path);
}

/* user32 */

short GetAsyncKeyState(int vk)
{
    struct desktop d;
    load(&d);
    return vk > 0 && vk < 256 && d.keys[vk] ? (short)0x8000 : 0;
}

BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetProcessDpiAwarenessContext(void *context) { return 1; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessageA(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam) { return 0; }

typedef struct { int32_t size, flags; void *cursor; POINT pt; } CURSORINFO;
#define ARROW ((void *)32512)

BOOL GetCursorInfo(CURSORINFO *info)
{
    struct desktop d;
    load(&d);
    info->flags = d.cursor_shown;
    info->cursor = ARROW;
    info->pt = d.cursor;
    return 1;
}

/* A monitor's handle is its line's number, counted from 1. */
void *MonitorFromPoint(POINT pt, uint32_t flags)
{
    struct desktop d;
    load(&d);
    long nearest = 0;
    long long best = -1;
    for (int i = 0; i < d.monitor_count; i++) {
        RECT r = d.monitors[i];
        long long dx = pt.x < r.l ? r.l - pt.x : pt.x >= r.r ? pt.x - r.r + 1 : 0;
        long long dy = pt.y < r.t ? r.t - pt.y : pt.y >= r.b ? pt.y - r.b + 1 : 0;
        if (dx == 0 && dy == 0) return (void *)(long)(i + 1);
        if (best < 0 || dx * dx + dy * dy < best) { best = dx * dx + dy * dy; nearest = i + 1; }
    }
    if (flags == 2) return (void *)nearest; /* MONITOR_DEFAULTTONEAREST */
    return NULL;
}

typedef struct { int32_t size; RECT monitor, work; uint32_t flags; } MONITORINFO;

BOOL GetMonitorInfoW(void *monitor, MONITORINFO *info)
{
    struct desktop d;
    load(&d);
    long index = (long)monitor - 1;
    if (index < 0 || index >= d.monitor_count) return 0;
    info->monitor = info->work = d.monitors[index];
    info->flags = index == 0; /* MONITORINFOF_PRIMARY */
    return 1;
}

BOOL IsWindow(void *hwnd)
{
    struct desktop d;
    load(&d);
    return find(&d, hwnd) != NULL;
}

BOOL GetWindowRect(void *hwnd, RECT *rect)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    if (w) *rect = w->rect;
    return w != NULL;
}

void *GetForegroundWindow(void)
{
    struct desktop d;
    load(&d);
    return (void *)d.foreground;
}

BOOL SetForegroundWindow(void *hwnd)
{
    if (!IsWindow(hwnd)) return 0;
    rewrite((long)hwnd, 0, 1);
    return 1;
}

typedef BOOL (*WNDENUMPROC)(void *hwnd, intptr_t lparam);

BOOL EnumWindows(WNDENUMPROC callback, intptr_t lparam)
{
    struct desktop d;
    load(&d);
    for (int i = 0; i < d.window_count; i++)
        if (!callback((void *)d.windows[i].hwnd, lparam)) break;
    return 1;
}

BOOL IsWindowVisible(void *hwnd)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    return w && w->visible;
}

BOOL IsIconic(void *hwnd)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    return w && w->minimized;
}

/* Returns whether the window was visible before, as Windows does. */
BOOL ShowWindow(void *hwnd, int command)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    if (!w) return 0;
    if (command == 9 && w->minimized) rewrite((long)hwnd, 1, 0); /* SW_RESTORE */
    return w->visible;
}

BOOL GetWindowDisplayAffinity(void *hwnd, uint32_t *affinity)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    if (!w) return 0;
    *affinity = w->excluded ? 0x11 : 0; /* WDA_EXCLUDEFROMCAPTURE */
    return 1;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    if (pid) *pid = w ? w->pid : 0;
    return w ? w->pid + 1 : 0; /* a thread id of its own */
}

/* Decodes the UTF-8 title into UTF-16 and returns its length in code units, up to max. */
static int utf16(const char *text, uint16_t *out, int max)
{
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n + 2 <= max) { out[n] = 0xD800 | (c - 0x10000) >> 10; out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 <= max) out[n] = c;
            n++;
        }
    }
    return n < max || !out ? n : max;
}

int GetWindowTextLengthW(void *hwnd)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    return w ? utf16(w->title, NULL, 0) : 0;
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    if (max <= 0) return 0;
    int n = w ? utf16(w->title, text, max - 1) : 0;
    text[n] = 0;
    return n;
}

int GetSystemMetrics(int index) { return index == 13 || index == 14 ? 32 : 0; } /* SM_CXCURSOR, SM_CYCURSOR */

void *LoadCursorW(void *instance, void *name) { return !instance && name == ARROW ? ARROW : NULL; }

void *GetDC(void *hwnd) { return (void *)1; }
int ReleaseDC(void *hwnd, void *dc) { return 1; }

/* The arrow cursor, drawn here: 'B' black, 'W' white, the rest transparent; its tip is the hotspot. */
static const char *arrow_rows[] = {
    "B", "BB", "BWB", "BWWB", "BWWWB", "BWWWWB", "BWWWWWB", "BWWWWWWB", "BWWWWWWWB", "BWWWWWWWWB",
    "BWWWWWWWWWB", "BWWWWWWBBBBB", "BWWWBWWB", "BWWB BWWB", "BWB  BWWB", "BB    BWWB", "B     BWWB",
    "       BWWB", "       BWWB", "        BB",
};
#define ARROW_SIZE 32
#define ARROW_TIP 1

/* A monochrome bitmap, one byte a pixel; the handle is its address. */
struct bitmap { uint32_t magic; int width, height; unsigned char bits[]; };
#define BITMAP_MAGIC 0x424D4150

typedef struct { BOOL icon; int32_t x, y; void *mask, *color; } ICONINFO;

/* The mask is the AND plane above the XOR plane: transparent is AND 1, black 0 and 0, white XOR 1. */
BOOL GetIconInfo(void *icon, ICONINFO *info)
{
    if (icon != ARROW) return 0;
    struct bitmap *mask = calloc(1, sizeof *mask + ARROW_SIZE * ARROW_SIZE * 2);
    mask->magic = BITMAP_MAGIC;
    mask->width = ARROW_SIZE;
    mask->height = ARROW_SIZE * 2;
    memset(mask->bits, 1, ARROW_SIZE * ARROW_SIZE);
    for (int row = 0; row < (int)(sizeof arrow_rows / sizeof *arrow_rows); row++)
        for (int column = 0; arrow_rows[row][column]; column++) {
            char pixel = arrow_rows[row][column];
            int index = (row + ARROW_TIP) * ARROW_SIZE + column + ARROW_TIP;
            if (pixel == ' ') continue;
            mask->bits[index] = 0;
            mask->bits[ARROW_SIZE * ARROW_SIZE + index] = pixel == 'W';
        }
    info->icon = 0;
    info->x = info->y = ARROW_TIP;
    info->mask = mask;
    info->color = NULL;
    return 1;
}

/* gdi32 */

static struct bitmap *bitmap_of(void *handle)
{
    struct bitmap *b = handle;
    return b && b->magic == BITMAP_MAGIC ? b : NULL;
}

typedef struct { int32_t type, width, height, width_bytes; uint16_t planes, bits_pixel; void *bits; } BITMAP;

int GetObjectW(void *handle, int size, BITMAP *out)
{
    struct bitmap *b = bitmap_of(handle);
    if (!b || size < (int)sizeof *out) return 0;
    memset(out, 0, sizeof *out);
    out->width = b->width;
    out->height = b->height;
    out->width_bytes = (b->width + 15) / 16 * 2;
    out->planes = out->bits_pixel = 1;
    return sizeof *out;
}

typedef struct {
    int32_t size, width, height;
    uint16_t planes, bit_count;
    uint32_t compression, size_image;
    int32_t x_per_meter, y_per_meter;
    uint32_t used, important;
} BITMAPINFOHEADER;

/* Only what the helper asks for: 32-bit pixels, top-down or bottom-up, black and white. */
int GetDIBits(void *dc, void *handle, uint32_t start, uint32_t lines, uint32_t *pixels, BITMAPINFOHEADER *info,
              uint32_t usage)
{
    struct bitmap *b = bitmap_of(handle);
    if (!b || !pixels || info->bit_count != 32 || info->width != b->width) return 0;
    int top_down = info->height < 0;
    int copied = 0;
    for (uint32_t line = start; line < start + lines && line < (uint32_t)b->height; line++, copied++) {
        int row = top_down ? (int)line : b->height - 1 - (int)line;
        for (int column = 0; column < b->width; column++)
            pixels[(line - start) * b->width + column] = b->bits[row * b->width + column] ? 0xFFFFFF : 0;
    }
    return copied;
}

BOOL DeleteObject(void *handle)
{
    struct bitmap *b = bitmap_of(handle);
    if (!b) return 0;
    b->magic = 0;
    free(b);
    return 1;
}

/* dwmapi */

int32_t DwmGetWindowAttribute(void *hwnd, uint32_t attribute, void *value, uint32_t size)
{
    struct desktop d;
    load(&d);
    struct window *w = find(&d, hwnd);
    if (!w) return E_HANDLE;
    if (attribute == 9 && size == sizeof(RECT)) { *(RECT *)value = w->rect; return S_OK; } /* extended frame bounds */
    if (attribute == 14 && size == sizeof(int32_t)) { *(int32_t *)value = w->cloaked; return S_OK; } /* cloaked */
    return E_INVALIDARG;
}

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size) { return S_OK; }

/* shell32 */

int32_t SHQueryUserNotificationState(int32_t *state)
{
    struct desktop d;
    load(&d);
    *state = d.notify;
    return S_OK;
}

/* kernel32: events on pthreads; a handle is the event's address. */

struct event { pthread_mutex_t lock; pthread_cond_t changed; int manual, set; };

void *CreateEventW(void *attributes, BOOL manual, BOOL initial, const uint16_t *name)
{
    struct event *e = calloc(1, sizeof *e);
    pthread_mutex_init(&e->lock, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&e->changed, &attr);
    e->manual = manual;
    e->set = initial;
    return e;
}

BOOL SetEvent(void *handle)
{
    struct event *e = handle;
    pthread_mutex_lock(&e->lock);
    e->set = 1;
    pthread_cond_broadcast(&e->changed);
    pthread_mutex_unlock(&e->lock);
    return 1;
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct event *e = handle;
    struct timespec deadline;
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&e->lock);
    int timed_out = 0;
    while (!e->set && !timed_out) timed_out = pthread_cond_timedwait(&e->changed, &e->lock, &deadline) != 0;
    int signaled = e->set;
    if (signaled && !e->manual) e->set = 0;
    pthread_mutex_unlock(&e->lock);
    return signaled ? 0 : 0x102; /* WAIT_OBJECT_0, WAIT_TIMEOUT */
}

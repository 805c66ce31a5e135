/*
 * Stand-in for the Windows audio engine's process loopback (Mmdevapi.dll), for running the helper under
 * Mono on Linux. It is not Windows: the COM objects are C structs with vtables in the slot order of the
 * helper's interop interfaces, and the sound is read from raw 48 kHz 16-bit stereo PCM files that the
 * desktop file (STUB_DESKTOP) names in its `audio PID FILE` lines. Built into the desktop stand-in's
 * library and loaded as libMmdevapi.so.
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef int32_t HRESULT;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define AUDCLNT_E_NOT_INITIALIZED ((HRESULT)0x88890001)
#define AUDCLNT_E_ALREADY_INITIALIZED ((HRESULT)0x88890002)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)
#define AUDCLNT_BUFFERFLAGS_SILENT 0x2

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAudioClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IAudioCaptureClient = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};
static const GUID IID_IActivateAudioInterfaceAsyncOperation =
    {0x72A22D78, 0xCDE4, 0x431D, {0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D}};

/* From the desktop stand-in. */
int stub_audio_sources(uint32_t pid, int exclude, char files[][512], int max);
int32_t SetEvent(void *handle);

#define FRAMES 480 /* 10 ms at 48 kHz */
#define QUEUE 64
#define MAX_SOURCES 16

/* Every object starts with its vtable and its reference count, as COM lays them out. */
struct object { void **vtable; int refs; };

struct packet { int16_t samples[FRAMES * 2]; uint32_t flags; uint64_t position; };

struct client {
    struct object com;
    struct object capture; /* the IAudioCaptureClient, which counts its references on the client */
    uint32_t pid;
    int exclude, initialized, running;
    void *event;
    FILE *sources[MAX_SOURCES];
    int source_count;
    pthread_t thread;
    pthread_mutex_t lock;
    struct packet queue[QUEUE];
    int head, count, capacity;
    uint64_t position;
};

struct operation { struct object com; struct client *client; };

static int same(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof *a); }

static uint32_t add_ref(struct object *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

/* Hands out the object for IUnknown and its own interface, counted through its own AddRef. */
static HRESULT query(struct object *o, const GUID *iid, const GUID *own, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(iid, &IID_IUnknown) && !same(iid, own)) return E_NOINTERFACE;
    ((uint32_t (*)(struct object *))o->vtable[1])(o);
    *out = o;
    return S_OK;
}

#define CLIENT_OF_CAPTURE(o) ((struct client *)((char *)(o) - offsetof(struct client, capture)))

static void stop(struct client *c)
{
    pthread_mutex_lock(&c->lock);
    int running = c->running;
    c->running = 0;
    pthread_mutex_unlock(&c->lock);
    if (running) pthread_join(c->thread, NULL);
}

static uint32_t client_release(struct object *o)
{
    struct client *c = (struct client *)o;
    uint32_t refs = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (refs) return refs;
    stop(c);
    for (int i = 0; i < c->source_count; i++) fclose(c->sources[i]);
    pthread_mutex_destroy(&c->lock);
    free(c);
    return 0;
}

/* IAudioClient */

static HRESULT client_query(struct object *o, const GUID *iid, void **out)
{
    return query(o, iid, &IID_IAudioClient, out);
}

typedef struct {
    uint16_t tag, channels;
    uint32_t rate, bytes_per_second;
    uint16_t block_align, bits, extra;
} __attribute__((packed)) WAVEFORMATEX;

/* Shared mode, the loopback, event, conversion and resampling flags, 48 kHz 16-bit stereo PCM. */
static HRESULT client_initialize(struct object *o, int32_t mode, uint32_t flags, int64_t duration, int64_t period,
                                 const WAVEFORMATEX *format, const GUID *session)
{
    struct client *c = (struct client *)o;
    if (c->initialized) return AUDCLNT_E_ALREADY_INITIALIZED;
    if (mode != 0 || (flags & ~0x88060000u) || !format) return E_INVALIDARG;
    if (format->tag != 1 || format->channels != 2 || format->rate != 48000 || format->bits != 16
        || format->block_align != 4)
        return AUDCLNT_E_UNSUPPORTED_FORMAT;
    /* The buffer keeps as many packets as the duration, in 100 ns units, holds. */
    c->capacity = duration / 100000;
    if (c->capacity < 1) c->capacity = 1;
    if (c->capacity > QUEUE) c->capacity = QUEUE;
    c->initialized = 1;
    return S_OK;
}

static HRESULT not_implemented(struct object *o) { return E_NOTIMPL; }

static HRESULT client_set_event(struct object *o, void *event)
{
    struct client *c = (struct client *)o;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    c->event = event;
    return S_OK;
}

static HRESULT client_get_service(struct object *o, const GUID *iid, void **out)
{
    struct client *c = (struct client *)o;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!same(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    add_ref(&c->com);
    *out = &c->capture;
    return S_OK;
}

/* Mixes one packet of every source, summed with clipping; a packet that no source reaches is silent. */
static void mix(struct client *c, struct packet *p)
{
    int32_t sum[FRAMES * 2] = {0};
    int16_t samples[FRAMES * 2];
    int sounding = 0;
    for (int i = 0; i < c->source_count; i++) {
        size_t got = fread(samples, sizeof *samples, FRAMES * 2, c->sources[i]);
        if (got) sounding = 1;
        for (size_t s = 0; s < got; s++) sum[s] += samples[s];
    }
    for (int s = 0; s < FRAMES * 2; s++) p->samples[s] = sum[s] > 32767 ? 32767 : sum[s] < -32768 ? -32768 : sum[s];
    p->flags = sounding ? 0 : AUDCLNT_BUFFERFLAGS_SILENT;
    p->position = c->position;
    c->position += FRAMES;
}

/* Delivers a packet every 10 ms of real time and signals the event for each; a full buffer drops it. */
static void *deliver(void *argument)
{
    struct client *c = argument;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;) {
        next.tv_nsec += 10000000L;
        if (next.tv_nsec >= 1000000000L) { next.tv_sec++; next.tv_nsec -= 1000000000L; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        struct packet p;
        mix(c, &p);
        pthread_mutex_lock(&c->lock);
        if (!c->running) { pthread_mutex_unlock(&c->lock); break; }
        if (c->count < c->capacity) c->queue[(c->head + c->count++) % QUEUE] = p;
        pthread_mutex_unlock(&c->lock);
        if (c->event) SetEvent(c->event);
    }
    return NULL;
}

static HRESULT client_start(struct object *o)
{
    struct client *c = (struct client *)o;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    pthread_mutex_lock(&c->lock);
    int running = c->running;
    c->running = 1;
    pthread_mutex_unlock(&c->lock);
    if (running) return S_OK;
    /* The sources are opened at the first start, so the sound comes from its beginning. */
    if (!c->source_count) {
        char files[MAX_SOURCES][512];
        int count = stub_audio_sources(c->pid, c->exclude, files, MAX_SOURCES);
        for (int i = 0; i < count; i++)
            if ((c->sources[c->source_count] = fopen(files[i], "rb"))) c->source_count++;
    }
    pthread_create(&c->thread, NULL, deliver, c);
    return S_OK;
}

static HRESULT client_stop(struct object *o)
{
    struct client *c = (struct client *)o;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    stop(c);
    return S_OK;
}

/* IAudioCaptureClient */

static uint32_t capture_add_ref(struct object *o) { return add_ref(&CLIENT_OF_CAPTURE(o)->com); }
static uint32_t capture_release(struct object *o) { return client_release(&CLIENT_OF_CAPTURE(o)->com); }

static HRESULT capture_query(struct object *o, const GUID *iid, void **out)
{
    return query(o, iid, &IID_IAudioCaptureClient, out);
}

static HRESULT capture_get_buffer(struct object *o, int16_t **data, uint32_t *frames, uint32_t *flags,
                                  uint64_t *position, uint64_t *counter)
{
    struct client *c = CLIENT_OF_CAPTURE(o);
    pthread_mutex_lock(&c->lock);
    HRESULT result = AUDCLNT_S_BUFFER_EMPTY;
    *data = NULL;
    *frames = 0;
    *flags = 0;
    if (c->count) {
        /* The packet stays in the queue, and so in place, until ReleaseBuffer. */
        struct packet *p = &c->queue[c->head];
        *data = p->samples;
        *frames = FRAMES;
        *flags = p->flags;
        if (position) *position = p->position;
        result = S_OK;
    }
    if (counter) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        *counter = (uint64_t)now.tv_sec * 10000000 + now.tv_nsec / 100;
    }
    pthread_mutex_unlock(&c->lock);
    return result;
}

static HRESULT capture_release_buffer(struct object *o, uint32_t frames)
{
    struct client *c = CLIENT_OF_CAPTURE(o);
    HRESULT result = E_INVALIDARG;
    pthread_mutex_lock(&c->lock);
    if (frames == 0) result = S_OK;
    else if (c->count && frames == FRAMES) {
        c->head = (c->head + 1) % QUEUE;
        c->count--;
        result = S_OK;
    }
    pthread_mutex_unlock(&c->lock);
    return result;
}

static HRESULT capture_next_packet_size(struct object *o, uint32_t *frames)
{
    struct client *c = CLIENT_OF_CAPTURE(o);
    pthread_mutex_lock(&c->lock);
    *frames = c->count ? FRAMES : 0;
    pthread_mutex_unlock(&c->lock);
    return S_OK;
}

/* IActivateAudioInterfaceAsyncOperation */

static HRESULT operation_query(struct object *o, const GUID *iid, void **out)
{
    return query(o, iid, &IID_IActivateAudioInterfaceAsyncOperation, out);
}

static uint32_t operation_release(struct object *o)
{
    struct operation *op = (struct operation *)o;
    uint32_t refs = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (refs) return refs;
    client_release(&op->client->com);
    free(op);
    return 0;
}

static HRESULT operation_result(struct object *o, HRESULT *result, void **activated)
{
    struct operation *op = (struct operation *)o;
    *result = S_OK;
    add_ref(&op->client->com);
    *activated = op->client;
    return S_OK;
}

static void *client_vtable[] = {
    client_query, add_ref, client_release, client_initialize,
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
    client_start, client_stop, not_implemented, client_set_event, client_get_service,
};
static void *capture_vtable[] = {
    capture_query, capture_add_ref, capture_release, capture_get_buffer, capture_release_buffer,
    capture_next_packet_size,
};
static void *operation_vtable[] = {operation_query, add_ref, operation_release, operation_result};

typedef struct { uint16_t vt, reserved1, reserved2, reserved3; uint32_t size; void *data; } PROPVARIANT;
typedef struct { int32_t type; uint32_t pid; int32_t mode; } AUDIOCLIENT_ACTIVATION_PARAMS;

static int is_loopback_path(const uint16_t *path)
{
    const char *expected = "VAD\\Process_Loopback";
    for (int i = 0;; i++) {
        if (path[i] != (unsigned char)expected[i]) return 0;
        if (!expected[i]) return 1;
    }
}

/* Activation completes at once, on the calling thread, by calling the handler's ActivateCompleted. */
HRESULT ActivateAudioInterfaceAsync(const uint16_t *path, const GUID *iid, const PROPVARIANT *params,
                                    struct object *handler, struct object **operation)
{
    if (!path || !is_loopback_path(path) || !same(iid, &IID_IAudioClient) || !params || !handler || !operation)
        return E_INVALIDARG;
    const AUDIOCLIENT_ACTIVATION_PARAMS *activation = params->data;
    if (params->vt != 65 || params->size < sizeof *activation || !activation || activation->type != 1
        || (activation->mode != 0 && activation->mode != 1)) /* VT_BLOB, process loopback, include or exclude */
        return E_INVALIDARG;
    struct client *c = calloc(1, sizeof *c);
    c->com.vtable = client_vtable;
    c->com.refs = 1;
    c->capture.vtable = capture_vtable;
    c->pid = activation->pid;
    c->exclude = activation->mode == 1;
    pthread_mutex_init(&c->lock, NULL);
    struct operation *op = calloc(1, sizeof *op);
    op->com.vtable = operation_vtable;
    op->com.refs = 2; /* the caller's and the one handed to the handler */
    op->client = c;
    *operation = &op->com;
    ((void (*)(struct object *, struct object *))handler->vtable[3])(handler, &op->com);
    operation_release(&op->com);
    return S_OK;
}

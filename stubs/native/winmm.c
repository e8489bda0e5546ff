/* Stand-in for winmm's waveIn microphone API, as WakeListener uses it (CALLBACK_EVENT). The device
 * is the program's standard input: each line typed is one utterance, delivered as its UTF-8 bytes
 * with the newline (the libvosk stand-in takes text in place of speech). A thread fills the queued
 * WAVEHDR buffers in order, sets "recorded" and WHDR_DONE, and sets the event whose handle the code
 * passed. That handle is Mono's own, so the event is set through Mono's embedding API. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16

typedef struct wavehdr {
    char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct wavehdr *next; uintptr_t reserved;
} WAVEHDR;

typedef struct {
    void *event;
    WAVEHDR *queue[64];
    int head, count, stopped;
    pthread_t reader;
    int reading;
    pthread_mutex_t lock;
    pthread_cond_t queued;
} Device;

/* Mono's embedding API, looked up in the running program. */
static void *(*root)(void), *(*attach)(void *), *(*invoke)(void *, void *, void **, void **);
static void *(*enter_safe)(void **), (*exit_safe)(void *, void **);
static void *set_method;

/* Attaches this thread to Mono and finds System.Threading.NativeEventCalls.SetEvent_internal. The
 * thread then stays in a GC-safe region, left only to set an event: blocked on standard input in
 * managed state, it would hold up every garbage collection. It runs in the background, as the
 * listener's own thread does. */
static int join_mono(void **cookie, void **stackdata) {
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*klass)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*find)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    root = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    attach = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    enter_safe = dlsym(RTLD_DEFAULT, "mono_threads_enter_gc_safe_region");
    exit_safe = dlsym(RTLD_DEFAULT, "mono_threads_exit_gc_safe_region");
    if (!root || !attach || !invoke || !enter_safe || !exit_safe || !corlib || !klass || !find) { fprintf(stderr, "winmm: not running in Mono\n"); return 0; }
    attach(root());
    set_method = find(klass(corlib(), "System.Threading", "NativeEventCalls"), "SetEvent_internal", 1);
    void *thread = klass(corlib(), "System.Threading", "Thread");
    unsigned char background = 1;
    void *args[1] = { &background };
    invoke(find(thread, "set_IsBackground", 1), invoke(find(thread, "get_CurrentThread", 0), NULL, NULL, NULL), args, NULL);
    *cookie = enter_safe(stackdata);
    return 1;
}

static void set_event(void *handle, void **cookie, void **stackdata) {
    void *args[1] = { &handle };
    exit_safe(*cookie, stackdata);
    invoke(set_method, NULL, args, NULL);
    *cookie = enter_safe(stackdata);
}

static void *read_lines(void *argument) {
    Device *device = argument;
    void *stackdata, *cookie;
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    if (!join_mono(&cookie, &stackdata)) return NULL;
    while ((length = getline(&line, &capacity, stdin)) > 0) {
        for (ssize_t sent = 0; sent < length;) {
            pthread_mutex_lock(&device->lock);
            while (device->count == 0 && !device->stopped) pthread_cond_wait(&device->queued, &device->lock);
            if (device->stopped) { pthread_mutex_unlock(&device->lock); free(line); return NULL; }
            WAVEHDR *header = device->queue[device->head];
            device->head = (device->head + 1) % 64;
            device->count--;
            uint32_t amount = (uint32_t)(length - sent) < header->length ? (uint32_t)(length - sent) : header->length;
            memcpy(header->data, line + sent, amount);
            header->recorded = amount;
            header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
            sent += amount;
            pthread_mutex_unlock(&device->lock);
            set_event(device->event, &cookie, &stackdata);
        }
    }
    free(line);
    return NULL;
}

int waveInOpen(Device **out, uint32_t id, const void *format, void *callback, void *instance, uint32_t flags) {
    (void)id; (void)format; (void)instance; (void)flags;
    Device *device = calloc(1, sizeof(Device));
    device->event = callback;
    pthread_mutex_init(&device->lock, NULL);
    pthread_cond_init(&device->queued, NULL);
    *out = device;
    return 0;
}

int waveInPrepareHeader(Device *device, WAVEHDR *header, int size) {
    (void)device; (void)size;
    header->flags |= WHDR_PREPARED;
    return 0;
}

int waveInUnprepareHeader(Device *device, WAVEHDR *header, int size) {
    (void)device; (void)size;
    header->flags &= ~WHDR_PREPARED;
    return 0;
}

int waveInAddBuffer(Device *device, WAVEHDR *header, int size) {
    (void)size;
    pthread_mutex_lock(&device->lock);
    if (device->count == 64) { pthread_mutex_unlock(&device->lock); return 11; }
    header->flags = (header->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    header->recorded = 0;
    device->queue[(device->head + device->count++) % 64] = header;
    pthread_cond_signal(&device->queued);
    pthread_mutex_unlock(&device->lock);
    return 0;
}

int waveInStart(Device *device) {
    if (device->reading) return 0;
    device->reading = 1;
    return pthread_create(&device->reader, NULL, read_lines, device) == 0 ? 0 : 1;
}

/* Stops recording and returns every queued buffer, done and empty. */
int waveInReset(Device *device) {
    pthread_mutex_lock(&device->lock);
    device->stopped = 1;
    for (; device->count > 0; device->count--, device->head = (device->head + 1) % 64) {
        WAVEHDR *header = device->queue[device->head];
        header->recorded = 0;
        header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    pthread_cond_broadcast(&device->queued);
    pthread_mutex_unlock(&device->lock);
    return 0;
}

int waveInClose(Device *device) {
    /* The reader may still be blocked on standard input; it owns nothing freed here but the device,
     * so the device is left to it once it has stopped. */
    if (device->reading) pthread_detach(device->reader);
    return 0;
}

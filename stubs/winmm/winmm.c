/*
 * Stand-in for Windows' winmm.dll sound device, for running the game under Mono on Linux.
 * It holds only the six waveOut calls that WaveSpeaker (src/StandaloneApp.cs) makes. There is no
 * loudspeaker: each buffer written is appended, as 16-bit mono PCM, to the WAV file that the
 * environment variable SELREVIO_WAV names (nothing is written where it is unset), and a worker
 * thread sets the header's done flag once the buffer's playing time has passed, as a device would.
 * Reset marks every queued buffer done. The WAV header is brought up to date after each write,
 * so the file plays even where the program ends without closing the device; close completes it.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 16u
#define MMSYSERR_NOERROR 0u
#define MMSYSERR_INVALHANDLE 5u
#define WAVERR_BADFORMAT 32u
#define QUEUE_LIMIT 64

/* The PCM format block, packed on 2 bytes as WaveSpeaker lays it out. */
#pragma pack(push, 2)
typedef struct {
    uint16_t tag, channels;
    uint32_t rate, bytes_per_second;
    uint16_t alignment, bits, extra;
} wave_format;
#pragma pack(pop)

/* The buffer header; the caller polls flags for the done bit. */
typedef struct wave_header {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    volatile uint32_t flags, loops;
    struct wave_header *next;
    uintptr_t reserved;
} wave_header;

/* One open device: its queue of buffers still playing and the WAV file it writes. */
typedef struct {
    uint32_t rate;
    FILE *wav;
    uint32_t data_bytes;
    double play_end;
    wave_header *queue[QUEUE_LIMIT];
    double due[QUEUE_LIMIT];
    int queued, running;
    pthread_mutex_t lock;
    pthread_t worker;
} device;

static double now_seconds(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void put32(unsigned char *p, uint32_t v) {
    p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

/* Writes the 44-byte RIFF header for the data written so far. */
static void write_wav_header(device *d) {
    unsigned char h[44];
    memcpy(h, "RIFF", 4); put32(h + 4, 36 + d->data_bytes); memcpy(h + 8, "WAVEfmt ", 8);
    put32(h + 16, 16); h[20] = 1; h[21] = 0; h[22] = 1; h[23] = 0;
    put32(h + 24, d->rate); put32(h + 28, d->rate * 2); h[32] = 2; h[33] = 0; h[34] = 16; h[35] = 0;
    memcpy(h + 36, "data", 4); put32(h + 40, d->data_bytes);
    fseek(d->wav, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, d->wav);
    fseek(d->wav, 0, SEEK_END);
}

/* Marks the buffers whose playing time has passed as done, every few milliseconds. */
static void *play(void *arg) {
    device *d = arg;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        if (!d->running) { pthread_mutex_unlock(&d->lock); return NULL; }
        double t = now_seconds();
        int kept = 0;
        for (int i = 0; i < d->queued; i++) {
            if (d->due[i] <= t) {
                d->queue[i]->flags = (d->queue[i]->flags & ~WHDR_INQUEUE) | WHDR_DONE;
            } else {
                d->queue[kept] = d->queue[i];
                d->due[kept++] = d->due[i];
            }
        }
        d->queued = kept;
        pthread_mutex_unlock(&d->lock);
        usleep(2000);
    }
}

uint32_t waveOutOpen(device **handle, uint32_t id, const wave_format *format,
                     void *callback, void *instance, uint32_t flags) {
    (void)id; (void)callback; (void)instance; (void)flags;
    *handle = NULL;
    if (format->tag != 1 || format->channels != 1 || format->bits != 16) return WAVERR_BADFORMAT;
    device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_INVALHANDLE;
    d->rate = format->rate;
    const char *path = getenv("SELREVIO_WAV");
    if (path && *path && (d->wav = fopen(path, "wb"))) write_wav_header(d);
    pthread_mutex_init(&d->lock, NULL);
    d->running = 1;
    pthread_create(&d->worker, NULL, play, d);
    *handle = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(device *d, wave_header *header, uint32_t size) {
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    header->flags = (header->flags & ~WHDR_DONE) | WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(device *d, wave_header *header, uint32_t size) {
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->queued == QUEUE_LIMIT) { pthread_mutex_unlock(&d->lock); return MMSYSERR_INVALHANDLE; }
    if (d->wav) {
        fwrite(header->data, 1, header->length, d->wav);
        d->data_bytes += header->length;
        write_wav_header(d);
        fflush(d->wav);
    }
    double t = now_seconds();
    if (d->play_end < t) d->play_end = t;
    d->play_end += header->length / 2.0 / d->rate;
    header->flags = (header->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    d->queue[d->queued] = header;
    d->due[d->queued++] = d->play_end;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(device *d, wave_header *header, uint32_t size) {
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    header->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutReset(device *d) {
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (int i = 0; i < d->queued; i++)
        d->queue[i]->flags = (d->queue[i]->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->queued = 0;
    d->play_end = 0;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(device *d) {
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->running = 0;
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->worker, NULL);
    if (d->wav) {
        write_wav_header(d);
        fclose(d->wav);
    }
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}

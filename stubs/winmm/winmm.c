/* A stand-in for the Windows multimedia audio API (winmm.dll) on machines without it: the calls
 * NAudio 1.10's WaveOutEvent and WaveInEvent make. One output device plays each written buffer in
 * real time (its length over the format's nAvgBytesPerSec) on its own thread, then marks it done;
 * when WINMM_STANDIN_OUTPUT names a file, every buffer played is appended to it as raw PCM.
 * There is no input device, as on a PC without a microphone.
 * Build: gcc -shared -fPIC -pthread -o libwinmm.dll.so winmm.c (.NET's name for "winmm.dll"). */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { MMSYSERR_NOERROR = 0, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_INVALPARAM = 11,
       WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16 };

typedef struct wavehdr {
    char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser;
    uint32_t dwFlags, dwLoops; struct wavehdr *lpNext; uintptr_t reserved;
} WAVEHDR;
#pragma pack(push, 2)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; char szPname[32]; uint32_t dwFormats; uint16_t wChannels, wReserved1; uint32_t dwSupport; } WAVEOUTCAPS;

typedef struct {
    pthread_mutex_t lock; pthread_cond_t wake; pthread_t thread;
    WAVEHDR *queue;                 /* written, not yet played; linked through lpNext */
    uint32_t bytes_per_sec, volume;
    int paused, closing;
    FILE *out;
} device;

static int valid_id(uintptr_t id) { return (uint32_t)id == 0 || (uint32_t)id == 0xFFFFFFFFu; /* device 0 or WAVE_MAPPER */ }

static void *play(void *arg)
{
    device *d = arg;
    struct timespec clock = { 0 }, now;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        WAVEHDR *h = d->queue;
        if (!h || d->paused) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        if (d->out) { fwrite(h->lpData, 1, h->dwBufferLength, d->out); fflush(d->out); }
        /* The buffer plays from the end of the previous one, or from now after a gap. */
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (clock.tv_sec < now.tv_sec || (clock.tv_sec == now.tv_sec && clock.tv_nsec < now.tv_nsec)) clock = now;
        int64_t ns = clock.tv_nsec + (int64_t)h->dwBufferLength * 1000000000 / d->bytes_per_sec;
        clock.tv_sec += ns / 1000000000; clock.tv_nsec = ns % 1000000000;
        while (!d->closing && d->queue == h && pthread_cond_timedwait(&d->wake, &d->lock, &clock) != ETIMEDOUT) { }
        if (d->queue == h) { d->queue = h->lpNext; h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE; }
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

uint32_t waveOutGetNumDevs(void) { return 1; }

uint32_t waveOutGetDevCaps(uintptr_t id, WAVEOUTCAPS *caps, uint32_t size)
{
    if (!valid_id(id)) return MMSYSERR_BADDEVICEID;
    if (!caps || size < sizeof(WAVEOUTCAPS)) return MMSYSERR_INVALPARAM;
    memset(caps, 0, size);
    strcpy(caps->szPname, "Stand-in output");
    caps->dwFormats = 0x800;  /* WAVE_FORMAT_4S16 */
    caps->wChannels = 2;
    caps->dwSupport = 0x4 | 0x8;  /* WAVECAPS_VOLUME | WAVECAPS_LRVOLUME */
    return MMSYSERR_NOERROR;
}

uint32_t waveOutOpen(device **handle, uintptr_t id, const WAVEFORMATEX *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    if (!valid_id(id)) return MMSYSERR_BADDEVICEID;
    if (!format || format->nAvgBytesPerSec == 0) return WAVERR_BADFORMAT;
    device *d = calloc(1, sizeof *d);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &attr);
    pthread_condattr_destroy(&attr);
    pthread_mutex_init(&d->lock, NULL);
    d->bytes_per_sec = format->nAvgBytesPerSec;
    d->volume = 0xFFFFFFFFu;
    const char *path = getenv("WINMM_STANDIN_OUTPUT");
    if (path && *path) d->out = fopen(path, "ab");
    pthread_create(&d->thread, NULL, play, d);
    *handle = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    int queued = h->dwFlags & WHDR_INQUEUE;
    if (!queued) h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return queued ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    WAVEHDR **tail = &d->queue;
    while (*tail) tail = &(*tail)->lpNext;
    *tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Stops playback and returns every queued buffer as done. */
uint32_t waveOutReset(device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->queue; h; h = h->lpNext) h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->queue = NULL;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static uint32_t set_paused(device *d, int paused)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->paused = paused;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(device *d) { return set_paused(d, 1); }
uint32_t waveOutRestart(device *d) { return set_paused(d, 0); }

uint32_t waveOutClose(device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    int playing = d->queue != NULL;
    d->closing = !playing;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    if (playing) return WAVERR_STILLPLAYING;
    pthread_join(d->thread, NULL);
    if (d->out) fclose(d->out);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetVolume(device *d, uint32_t *volume)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    *volume = d->volume;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutSetVolume(device *d, uint32_t volume)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    d->volume = volume;
    return MMSYSERR_NOERROR;
}

/* No input device. */
uint32_t waveInGetNumDevs(void) { return 0; }
uint32_t waveInOpen(void **handle, uintptr_t id, const WAVEFORMATEX *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    *handle = NULL;
    return MMSYSERR_BADDEVICEID;
}
uint32_t waveInReset(void *handle) { return MMSYSERR_INVALHANDLE; }
uint32_t waveInClose(void *handle) { return MMSYSERR_INVALHANDLE; }

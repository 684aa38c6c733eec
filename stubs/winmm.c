/*
 * A stand-in for the Windows sound device (winmm.dll), so that the program's sound previews run
 * under Mono on Linux, where there is no winmm.dll. It is not a sound driver: nothing reaches a
 * speaker. It offers the six waveOut calls that WaveOutput (src/Runtime.cs) makes and does the
 * device's part plainly:
 *   - waveOutOpen accepts a PCM format (WaveOutput opens 44100 Hz, 16-bit, stereo) with no
 *     callback, and starts one background thread for the device;
 *   - waveOutWrite queues a prepared block; the block "plays" for its byte length divided by the
 *     format's bytes per second (3528 bytes = 20 ms) of real time, starting when the block before
 *     it finished (or at once if the queue had run dry), after which the thread sets WHDR_DONE (1)
 *     in the caller's WAVEHDR, which is what WaveOutput.Write polls for;
 *   - waveOutReset marks every queued block done at once and returns only when none is touched any
 *     more;
 *   - every block that finishes playing is appended to the WAV file named by the environment
 *     variable SID2CPC_WAV (nothing is written when it is unset or empty). The file is created
 *     anew when the first block of the process plays; later blocks, also those of later opens,
 *     are appended, and the RIFF and data sizes in its header are kept correct after each block.
 * Every call returns 0 (MMSYSERR_NOERROR) on success, or the winmm error code for the case.
 * Build: make -C stubs (gives stubs/libwinmm.so); Mono finds it for "winmm.dll" via the dllmap
 * in the program's config file.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0u
#define MMSYSERR_BADDEVICEID 2u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_NOMEM 7u
#define MMSYSERR_NOTSUPPORTED 8u
#define MMSYSERR_INVALPARAM 11u
#define WAVERR_BADFORMAT 32u
#define WAVERR_STILLPLAYING 33u
#define WAVERR_UNPREPARED 34u

#define WAVE_MAPPER 0xFFFFFFFFu
#define WAVE_FORMAT_QUERY 0x1u
#define CALLBACK_TYPEMASK 0x70000u
#define WAVE_FORMAT_PCM 1u

#define WHDR_DONE 0x1u
#define WHDR_PREPARED 0x2u
#define WHDR_INQUEUE 0x10u

/* WAVEFORMATEX: 18 bytes, packed (WaveOutput marshals it with Pack = 2, same offsets). */
typedef struct __attribute__((packed)) {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

/* WAVEHDR with natural alignment: 48 bytes on 64-bit, 32 on 32-bit, as WaveOutput's Header. */
typedef struct wavehdr_tag {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr_tag *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct block {
    WAVEHDR *header;
    uint64_t due; /* monotonic ns at which the block has finished playing */
    struct block *next;
} block;

typedef struct device {
    WAVEFORMATEX format;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    block *head, *tail;
    uint64_t busy_until; /* when the last queued block finishes */
    int stopping;
    struct device *next_open;
} device;

/* Open devices, so that a handle can be checked before use. */
static pthread_mutex_t devices_lock = PTHREAD_MUTEX_INITIALIZER;
static device *devices;

static uint64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000000u + (uint64_t)t.tv_nsec;
}

static int is_open(device *d)
{
    pthread_mutex_lock(&devices_lock);
    device *p = devices;
    while (p && p != d) p = p->next_open;
    pthread_mutex_unlock(&devices_lock);
    return p != NULL;
}

static void set_flags(WAVEHDR *h, uint32_t flags)
{
    __atomic_store_n(&h->dwFlags, flags, __ATOMIC_RELEASE);
}

/* ---- WAV file named by SID2CPC_WAV ---- */

static pthread_mutex_t wav_lock = PTHREAD_MUTEX_INITIALIZER;
static FILE *wav;
static int wav_tried;
static uint32_t wav_bytes;
static WAVEFORMATEX wav_format;

static void put16(unsigned char *p, uint32_t v) { p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8); }
static void put32(unsigned char *p, uint32_t v) { put16(p, v & 0xFFFF); put16(p + 2, v >> 16); }

static void wav_sizes(void)
{
    unsigned char b[4];
    put32(b, 36 + wav_bytes);
    fseek(wav, 4, SEEK_SET);
    fwrite(b, 1, 4, wav);
    put32(b, wav_bytes);
    fseek(wav, 40, SEEK_SET);
    fwrite(b, 1, 4, wav);
    fseek(wav, 0, SEEK_END);
    fflush(wav);
}

static void wav_append(const WAVEFORMATEX *format, const char *data, uint32_t length)
{
    pthread_mutex_lock(&wav_lock);
    if (!wav_tried) {
        wav_tried = 1;
        const char *path = getenv("SID2CPC_WAV");
        if (path && *path) {
            wav = fopen(path, "wb");
            if (!wav) perror("winmm stand-in: SID2CPC_WAV");
            else {
                unsigned char h[44];
                memcpy(h, "RIFF", 4); put32(h + 4, 36); memcpy(h + 8, "WAVEfmt ", 8);
                put32(h + 16, 16); put16(h + 20, format->wFormatTag); put16(h + 22, format->nChannels);
                put32(h + 24, format->nSamplesPerSec); put32(h + 28, format->nAvgBytesPerSec);
                put16(h + 32, format->nBlockAlign); put16(h + 34, format->wBitsPerSample);
                memcpy(h + 36, "data", 4); put32(h + 40, 0);
                fwrite(h, 1, sizeof h, wav);
                fflush(wav);
                wav_format = *format;
            }
        }
    }
    /* Blocks of another format, or past the 4 GB a RIFF size can hold, are not written. */
    if (wav && memcmp(&wav_format, format, 16) == 0 && length <= 0xFFFFFFFFu - 36 - wav_bytes
        && data && length) {
        if (fwrite(data, 1, length, wav) == length) wav_bytes += length;
        wav_sizes();
    }
    pthread_mutex_unlock(&wav_lock);
}

/* ---- the device's playing thread ---- */

static void *play(void *arg)
{
    device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->stopping) {
        if (!d->head) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        block *b = d->head;
        uint64_t now = now_ns();
        if (now < b->due) {
            struct timespec until = { (time_t)(b->due / 1000000000u), (long)(b->due % 1000000000u) };
            pthread_cond_timedwait(&d->wake, &d->lock, &until);
            continue;
        }
        d->head = b->next;
        if (!d->head) d->tail = NULL;
        WAVEHDR *h = b->header;
        free(b);
        /* The data is read before the done flag frees the buffer for the caller. */
        wav_append(&d->format, h->lpData, h->dwBufferLength);
        set_flags(h, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

/* ---- the six calls ---- */

uint32_t waveOutOpen(device **handle, uint32_t device_id, const WAVEFORMATEX *format,
                     uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance;
    if (device_id != WAVE_MAPPER && device_id != 0) return MMSYSERR_BADDEVICEID;
    if (!format) return MMSYSERR_INVALPARAM;
    if (format->wFormatTag != WAVE_FORMAT_PCM || format->nChannels < 1 || format->nChannels > 2
        || (format->wBitsPerSample != 8 && format->wBitsPerSample != 16)
        || format->nSamplesPerSec < 1000 || format->nSamplesPerSec > 192000
        || format->nBlockAlign != format->nChannels * format->wBitsPerSample / 8
        || format->nAvgBytesPerSec != format->nSamplesPerSec * format->nBlockAlign)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    /* Only polling (CALLBACK_NULL) is offered: WaveOutput passes no callback. */
    if (flags & CALLBACK_TYPEMASK) return MMSYSERR_NOTSUPPORTED;
    if (!handle) return MMSYSERR_INVALPARAM;
    device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->format = *format;
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &attr);
    pthread_condattr_destroy(&attr);
    pthread_mutex_init(&d->lock, NULL);
    if (pthread_create(&d->thread, NULL, play, d) != 0) {
        pthread_cond_destroy(&d->wake); pthread_mutex_destroy(&d->lock); free(d);
        return MMSYSERR_NOMEM;
    }
    pthread_mutex_lock(&devices_lock);
    d->next_open = devices;
    devices = d;
    pthread_mutex_unlock(&devices_lock);
    *handle = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    if (!is_open(d)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    if (!(h->dwFlags & WHDR_PREPARED)) set_flags(h, h->dwFlags | WHDR_PREPARED);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    if (!is_open(d)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    uint32_t result = MMSYSERR_NOERROR;
    pthread_mutex_lock(&d->lock);
    if (h->dwFlags & WHDR_INQUEUE) result = WAVERR_STILLPLAYING;
    else set_flags(h, h->dwFlags & ~WHDR_PREPARED);
    pthread_mutex_unlock(&d->lock);
    return result;
}

uint32_t waveOutWrite(device *d, WAVEHDR *h, uint32_t size)
{
    if (!is_open(d)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint32_t result = MMSYSERR_NOERROR;
    if (!(h->dwFlags & WHDR_PREPARED)) result = WAVERR_UNPREPARED;
    else if (h->dwFlags & WHDR_INQUEUE) result = WAVERR_STILLPLAYING;
    else {
        block *b = malloc(sizeof *b);
        if (!b) result = MMSYSERR_NOMEM;
        else {
            uint64_t now = now_ns(), start = d->busy_until > now ? d->busy_until : now;
            b->header = h;
            b->due = start + (uint64_t)h->dwBufferLength * 1000000000u / d->format.nAvgBytesPerSec;
            b->next = NULL;
            d->busy_until = b->due;
            set_flags(h, (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE);
            if (d->tail) d->tail->next = b; else d->head = b;
            d->tail = b;
            pthread_cond_signal(&d->wake);
        }
    }
    pthread_mutex_unlock(&d->lock);
    return result;
}

uint32_t waveOutReset(device *d)
{
    if (!is_open(d)) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    while (d->head) {
        block *b = d->head;
        d->head = b->next;
        set_flags(b->header, (b->header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
        free(b);
    }
    d->tail = NULL;
    d->busy_until = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(device *d)
{
    pthread_mutex_lock(&devices_lock);
    device **p = &devices;
    while (*p && *p != d) p = &(*p)->next_open;
    if (!*p) { pthread_mutex_unlock(&devices_lock); return MMSYSERR_INVALHANDLE; }
    pthread_mutex_lock(&d->lock);
    int playing = d->head != NULL;
    if (!playing) d->stopping = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    if (playing) { pthread_mutex_unlock(&devices_lock); return WAVERR_STILLPLAYING; }
    *p = d->next_open;
    pthread_mutex_unlock(&devices_lock);
    pthread_join(d->thread, NULL);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}

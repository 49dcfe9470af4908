/*
 * Stand-in for Windows' winmm.dll wave output, built as libwinmm.so: mono resolves NAudio's
 * DllImport("winmm.dll") to it. It holds only the waveOut* functions NAudio 1.10.0's WaveOutEvent
 * calls (open, prepare/unprepare, write, pause, restart, reset, close, position, volume).
 *
 * There is no sound device: a thread per opened device consumes the queued buffers at the
 * sound's own rate (bytes / nAvgBytesPerSec), marks each one WHDR_DONE and signals the event
 * WaveOutEvent passed with CALLBACK_EVENT. When the environment variable BRIVOZO_AUDIO_OUT names
 * a file, what is played is recorded in it as a 16-bit PCM WAV (channels and rate of the first
 * device that plays; the others are converted to them), along the wall clock: sounds played at
 * the same time are mixed, silence fills the time between sounds. Its RIFF sizes are brought up to
 * date after every write, so the file is whole at any moment. Without the variable nothing is
 * written.
 *
 * On mono the event handle is a mono handle, not a kernel object: it is set by calling mono's
 * System.Threading.NativeEventCalls.SetEvent_internal through mono's embedding API, looked up
 * with dlsym. Elsewhere the event is not set, and WaveOutEvent finds the done buffers when its
 * wait times out.
 *
 * Build: gcc -shared -fPIC -O2 -pthread -Wl,-z,nodelete -o libwinmm.so winmm.c   (see Makefile;
 * nodelete: mono unloads P/Invoke libraries at exit, while the device threads still run in it)
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM       7
#define WAVERR_UNPREPARED    34
#define WHDR_DONE            0x01
#define WHDR_PREPARED        0x02
#define WHDR_INQUEUE         0x10
#define TIME_BYTES           4
#define MAX_CHANNELS         8

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint32_t wType;
    uint32_t u[2];
} MMTIME;

typedef struct device {
    struct device *next;      /* the list of open devices */
    WAVEFORMATEX fmt;
    void *event;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WAVEHDR *head, *tail;     /* queue, linked through lpNext */
    uint32_t offset;          /* bytes of head already played */
    uint64_t played;          /* bytes played since open or reset */
    int paused, closing;
    uint32_t volume;          /* low word left, high word right */
    double t, prev[MAX_CHANNELS];  /* resampler state (WAV output) */
    uint32_t at;              /* frame of the WAV file where the next output goes */
    int placed;               /* 0 until at is set from the clock after a start or restart */
} Device;

static pthread_mutex_t devicesLock = PTHREAD_MUTEX_INITIALIZER;
static Device *devices;

/* Locks a device that is still open and returns 1; returns 0 for a closed one (NAudio's buffer
   finalizers unprepare their headers after the device's own finalizer closed it). */
static int lockDevice(Device *d)
{
    pthread_mutex_lock(&devicesLock);
    Device *p = devices;
    while (p != NULL && p != d) p = p->next;
    if (p != NULL) pthread_mutex_lock(&d->lock);
    pthread_mutex_unlock(&devicesLock);
    return p != NULL;
}

/* --- the WAV file named by BRIVOZO_AUDIO_OUT, shared by all devices --- */

/* The file is a recording of the wall-clock timeline from its first sound on: each device writes
   at the frame of the moment it started playing (silence fills the gaps), and devices that play
   at the same time are mixed (added) where they overlap. */
static struct {
    pthread_mutex_t lock;
    FILE *file;
    uint16_t channels;
    uint32_t rate, frames;
    struct timespec start;
} wav = { PTHREAD_MUTEX_INITIALIZER };

static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static void put16(unsigned char *p, uint16_t v) { p[0] = v; p[1] = v >> 8; }

static void wavWriteHeader(void)
{
    unsigned char h[44];
    uint32_t dataBytes = wav.frames * wav.channels * 2;
    memcpy(h, "RIFF", 4); put32(h + 4, 36 + dataBytes); memcpy(h + 8, "WAVEfmt ", 8);
    put32(h + 16, 16); put16(h + 20, 1); put16(h + 22, wav.channels); put32(h + 24, wav.rate);
    put32(h + 28, wav.rate * wav.channels * 2); put16(h + 32, wav.channels * 2); put16(h + 34, 16);
    memcpy(h + 36, "data", 4); put32(h + 40, dataBytes);
    fseek(wav.file, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, wav.file);
    fflush(wav.file);
}

/* Reads one sample of the device's format (PCM 8/16/24/32 bits or 32-bit float) as -1..1. */
static double readSample(const WAVEFORMATEX *f, const unsigned char *p)
{
    if (f->wFormatTag == 3 && f->wBitsPerSample == 32) { float v; memcpy(&v, p, 4); return v; }
    if (f->wFormatTag != 1) return 0;
    switch (f->wBitsPerSample) {
    case 8:  return (p[0] - 128) / 128.0;
    case 16: return (int16_t)(p[0] | p[1] << 8) / 32768.0;
    case 24: return (int32_t)((uint32_t)p[0] << 8 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 24) / 2147483648.0;
    case 32: return (int32_t)((uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24) / 2147483648.0;
    }
    return 0;
}

/* Adds played bytes to the WAV file, starting at the device's place in it (set from *when, the
   moment they play, after the device starts or restarts): volume, channel mapping and linear
   resampling to the file's format, continuing across buffers through the device's t/prev state.
   Called with the device's lock held. */
static void wavAppend(Device *d, const unsigned char *data, uint32_t bytes, const struct timespec *when)
{
    const WAVEFORMATEX *f = &d->fmt;
    int inCh = f->nChannels < MAX_CHANNELS ? f->nChannels : MAX_CHANNELS;
    uint32_t frames = bytes / f->nBlockAlign, bps = f->wBitsPerSample / 8;
    if (frames == 0 || inCh == 0) return;

    pthread_mutex_lock(&wav.lock);
    if (wav.file == NULL) {
        const char *path = getenv("BRIVOZO_AUDIO_OUT");
        if (path == NULL || *path == 0 || (wav.file = fopen(path, "w+b")) == NULL) { pthread_mutex_unlock(&wav.lock); return; }
        wav.channels = f->nChannels; wav.rate = f->nSamplesPerSec; wav.frames = 0; wav.start = *when;
        wavWriteHeader();
    }
    if (!d->placed) {
        double seconds = (when->tv_sec - wav.start.tv_sec) + (when->tv_nsec - wav.start.tv_nsec) / 1e9;
        uint32_t frame = seconds > 0 ? (uint32_t)(seconds * wav.rate) : 0;
        if (frame > d->at) d->at = frame;
        d->placed = 1;
    }
    double step = (double)f->nSamplesPerSec / wav.rate, gain[2] = { (d->volume & 0xFFFF) / 65535.0, (d->volume >> 16) / 65535.0 };
    size_t cap = (size_t)((frames + 1) / step + 2) * wav.channels, n = 0;
    double *out = malloc(cap * sizeof *out);
    #define IN(i, c) ((i) < 0 ? d->prev[c] : readSample(f, data + (size_t)(i) * f->nBlockAlign + (size_t)(c) * bps) * gain[(c) & 1])
    for (; d->t <= frames - 1 && n + wav.channels <= cap; d->t += step) {
        /* the last frame ends the span before it, so it is played with its own buffer */
        long i = d->t < 0 ? -1 : d->t < frames - 1 ? (long)d->t : (long)frames - 2;
        double w = d->t - i;
        for (int c = 0; c < wav.channels; c++) {
            double v = 0;
            if (wav.channels == 1 && inCh > 1)      /* down to mono: the mean of the channels */
                for (int k = 0; k < inCh; k++) v += (IN(i, k) * (1 - w) + IN(i + 1, k) * w) / inCh;
            else {
                int k = c % inCh;
                v = IN(i, k) * (1 - w) + IN(i + 1, k) * w;
            }
            out[n++] = v;
        }
    }
    for (int c = 0; c < inCh; c++) d->prev[c] = IN((long)frames - 1, c);
    #undef IN
    d->t -= frames;

    /* mix with what is already there, then write */
    size_t outFrames = n / wav.channels, overlap = wav.frames > d->at ? wav.frames - d->at : 0;
    unsigned char *pcm = malloc(n * 2 + 1);
    if (overlap > outFrames) overlap = outFrames;
    fseek(wav.file, 44 + (long)d->at * wav.channels * 2, SEEK_SET);
    if (overlap && fread(pcm, 2 * wav.channels, overlap, wav.file) == overlap)
        for (size_t i = 0; i < overlap * wav.channels; i++) out[i] += (int16_t)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32767.0;
    for (size_t i = 0; i < n; i++) {
        double v = out[i] > 1 ? 1 : out[i] < -1 ? -1 : out[i];
        put16(pcm + 2 * i, (uint16_t)(int16_t)(v * 32767));
    }
    fseek(wav.file, 44 + (long)d->at * wav.channels * 2, SEEK_SET);
    fwrite(pcm, 2, n, wav.file);
    free(pcm);
    free(out);
    d->at += outFrames;
    if (d->at > wav.frames) wav.frames = d->at;
    wavWriteHeader();
    pthread_mutex_unlock(&wav.lock);
}

/* --- setting the managed event --- */

static void *(*monoRootDomain)(void), *(*monoAttach)(void *, void **), (*monoDetach)(void *, void **), *(*monoCorlib)(void);
static void *(*monoClassFromName)(void *, const char *, const char *), *(*monoMethodFromName)(void *, const char *, int);
static void *(*monoInvoke)(void *, void *, void **, void **);
static int (*monoShuttingDown)(void);
static void *setEventMethod;
static pthread_once_t symbolsOnce = PTHREAD_ONCE_INIT, methodOnce = PTHREAD_ONCE_INIT;

static void findSymbols(void)
{
    monoRootDomain = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    monoAttach = dlsym(RTLD_DEFAULT, "mono_threads_attach_coop");
    monoDetach = dlsym(RTLD_DEFAULT, "mono_threads_detach_coop");
    monoCorlib = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    monoClassFromName = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    monoMethodFromName = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    monoInvoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    monoShuttingDown = dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
    if (!monoRootDomain || !monoDetach || !monoCorlib || !monoClassFromName || !monoMethodFromName || !monoInvoke || !monoShuttingDown)
        monoAttach = NULL;
}

static void findMethod(void)
{
    void *klass = monoClassFromName(monoCorlib(), "System.Threading", "NativeEventCalls");
    if (klass) setEventMethod = monoMethodFromName(klass, "SetEvent_internal", 1);
}

/* Each event is set by a short thread of its own that attaches to mono (as a background thread,
   the way mono's own callbacks from foreign threads do), sets it and ends. A player thread that
   stayed attached while it waits would hold up mono's collections (its default, hybrid, suspend
   waits for it) and mono's exit (devices are often never closed). */
static void *setEventThread(void *handle)
{
    void *mark, *cookie = monoAttach(monoRootDomain(), &mark), *exc = NULL, *args[1] = { &handle };
    pthread_once(&methodOnce, findMethod);
    if (setEventMethod) monoInvoke(setEventMethod, NULL, args, &exc);
    monoDetach(cookie, &mark);
    return NULL;
}

static void setEvent(void *handle)
{
    pthread_t thread;
    if (handle == NULL) return;
    pthread_once(&symbolsOnce, findSymbols);
    if (monoAttach == NULL || monoShuttingDown() || pthread_create(&thread, NULL, setEventThread, handle) != 0) return;
    pthread_detach(thread);
}

/* --- the device --- */

static void addTime(struct timespec *ts, double seconds)
{
    long ns = ts->tv_nsec + (long)(seconds * 1e9);
    ts->tv_sec += ns / 1000000000L;
    ts->tv_nsec = ns % 1000000000L;
}

/* Plays the queue in slices of about 20 ms, keeping time against a clock that restarts after
   every pause, reset or empty queue. */
static void *player(void *arg)
{
    Device *d = arg;
    uint32_t slice = d->fmt.nAvgBytesPerSec / 50 / d->fmt.nBlockAlign * d->fmt.nBlockAlign;
    struct timespec clock;
    int running = 0;
    if (slice == 0) slice = d->fmt.nBlockAlign;

    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (d->head == NULL || d->paused) {
            running = 0;
            pthread_cond_wait(&d->wake, &d->lock);
            continue;
        }
        if (!running) { clock_gettime(CLOCK_MONOTONIC, &clock); running = 1; d->placed = 0; }
        WAVEHDR *h = d->head;
        uint32_t n = h->dwBufferLength - d->offset;
        if (n > slice) n = slice;
        wavAppend(d, (unsigned char *)h->lpData + d->offset, n, &clock);
        d->offset += n;
        d->played += n;
        addTime(&clock, (double)n / d->fmt.nAvgBytesPerSec);
        /* wait out the slice's time; a reset, pause or close ends the wait early */
        while (!d->closing && d->head == h && !d->paused && pthread_cond_timedwait(&d->wake, &d->lock, &clock) == 0)
            ;
        if (d->head == h && d->offset >= h->dwBufferLength) {
            d->head = h->lpNext;
            if (d->head == NULL) d->tail = NULL;
            d->offset = 0;
            h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
            pthread_mutex_unlock(&d->lock);
            setEvent(d->event);
            pthread_mutex_lock(&d->lock);
        }
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(Device **phwo, uintptr_t deviceId, const WAVEFORMATEX *format, void *callback, uintptr_t instance, uint32_t flags)
{
    Device *d = calloc(1, sizeof *d);
    if (d == NULL) return MMSYSERR_NOMEM;
    d->fmt = *format;
    d->event = (flags & 0x70000) == 0x50000 ? callback : NULL;   /* CALLBACK_EVENT */
    d->volume = 0xFFFFFFFF;
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &attr);
    pthread_condattr_destroy(&attr);
    if (pthread_create(&d->thread, NULL, player, d) != 0) { free(d); return MMSYSERR_NOMEM; }
    pthread_mutex_lock(&devicesLock);
    d->next = devices;
    devices = d;
    pthread_mutex_unlock(&devicesLock);
    *phwo = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    h->dwFlags = (h->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* A buffer still queued is taken out of the queue first: its memory is unpinned after this. */
int waveOutUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    for (WAVEHDR **p = &d->head, *prev = NULL; *p; prev = *p, p = &(*p)->lpNext) {
        if (*p != h) continue;
        if (h == d->head) d->offset = 0;
        if (h == d->tail) d->tail = prev;
        *p = h->lpNext;
        break;
    }
    h->dwFlags &= ~(WHDR_PREPARED | WHDR_INQUEUE);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutWrite(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    if (!(h->dwFlags & WHDR_PREPARED)) { pthread_mutex_unlock(&d->lock); return WAVERR_UNPREPARED; }
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutPause(Device *d)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    d->paused = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutRestart(Device *d)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    d->paused = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Stops playing, marks every queued buffer done and sets the position back to zero. The event is
   not set here: WaveOutEvent.Stop sets it itself. */
int waveOutReset(Device *d)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    for (WAVEHDR *h = d->head; h; h = h->lpNext) h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->head = d->tail = NULL;
    d->offset = 0;
    d->played = 0;
    d->paused = 0;
    d->t = 0;
    memset(d->prev, 0, sizeof d->prev);
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(Device *d)
{
    int found = 0;
    pthread_mutex_lock(&devicesLock);
    for (Device **p = &devices; *p != NULL; p = &(*p)->next)
        if (*p == d) { *p = d->next; found = 1; break; }
    pthread_mutex_unlock(&devicesLock);
    if (!found) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return MMSYSERR_NOERROR;
}

int waveOutGetPosition(Device *d, MMTIME *t, uint32_t size)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    t->wType = TIME_BYTES;
    t->u[0] = (uint32_t)d->played;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutSetVolume(Device *d, uint32_t volume)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    d->volume = volume;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutGetVolume(Device *d, uint32_t *volume)
{
    if (!lockDevice(d)) return MMSYSERR_INVALHANDLE;
    *volume = d->volume;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

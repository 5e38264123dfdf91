/*
 * Stand-in for winmm.dll on Linux (built by src/GameQueueNotifier.csproj into libwinmm.so beside
 * the program): the waveOut functions GQN declares, for a machine with no sound device. It lists
 * two outputs, each with a Core Audio style endpoint id (waveOutMessage
 * DRV_QUERYFUNCTIONINSTANCEID), and "plays" by writing what a device is given into
 * $GQN_WINMM_OUT/output<N>.wav: each waveOutOpen starts the file again with the opened format, so
 * it holds what was last played on that output. WAVE_MAPPER plays on output 0. Buffers are done
 * as soon as they are written. Without GQN_WINMM_OUT the sound goes nowhere.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OUTPUTS 2
#define WAVE_MAPPER 0xFFFFFFFFu
#define MMSYSERR_NOERROR 0
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define DRV_QUERYFUNCTIONINSTANCEIDSIZE (0x0800 + 18)

typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
    uint32_t dwSupport;
} WAVEOUTCAPSW;

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    FILE *file;
    uint32_t dataBytes;
    uint32_t headerBytes;
} WaveOut;

static const char *names[OUTPUTS] = { "Stand-in Speakers", "Stand-in Headphones" };
static const char *endpoints[OUTPUTS] = {
    "{0.0.0.00000000}.{5e1f6c2a-0000-4000-8000-000000000001}",
    "{0.0.0.00000000}.{5e1f6c2a-0000-4000-8000-000000000002}"
};

static void widen(uint16_t *out, const char *text, size_t room)
{
    size_t i = 0;
    for (; text[i] && i + 1 < room; i++) out[i] = (unsigned char)text[i];
    out[i] = 0;
}

static void put32(FILE *f, uint32_t v)
{
    unsigned char b[4] = { v & 255, (v >> 8) & 255, (v >> 16) & 255, v >> 24 };
    fwrite(b, 1, 4, f);
}

uint32_t waveOutGetNumDevs(void)
{
    return OUTPUTS;
}

uint32_t waveOutGetDevCapsW(uintptr_t id, WAVEOUTCAPSW *caps, uint32_t size)
{
    memset(caps, 0, sizeof(*caps));
    widen(caps->szPname, names[id], 32);
    caps->wChannels = 2;
    return MMSYSERR_NOERROR;
}

/* hwo is a device id here, as GQN sends the endpoint id queries to device ids. */
uint32_t waveOutMessage(void *hwo, uint32_t msg, uintptr_t dw1, uintptr_t dw2)
{
    uintptr_t id = (uintptr_t)hwo;
    uint32_t bytes = (uint32_t)(strlen(endpoints[id]) + 1) * 2;
    if (msg == DRV_QUERYFUNCTIONINSTANCEIDSIZE) *(uint32_t *)dw1 = bytes;
    else widen((uint16_t *)dw1, endpoints[id], bytes / 2);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutOpen(void **phwo, uintptr_t id, const unsigned char *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance; (void)flags;
    if (id == WAVE_MAPPER) id = 0;
    uint16_t tag = format[0] | format[1] << 8;
    uint32_t fmtBytes = tag == 1 ? 16 : 18 + (format[16] | format[17] << 8);
    WaveOut *out = calloc(1, sizeof(WaveOut));
    const char *dir = getenv("GQN_WINMM_OUT");
    if (dir && *dir) {
        char path[4096];
        snprintf(path, sizeof path, "%s/output%u.wav", dir, (unsigned)id);
        out->file = fopen(path, "wb");
    }
    if (out->file) {
        fwrite("RIFF", 1, 4, out->file);
        put32(out->file, 0);
        fwrite("WAVEfmt ", 1, 8, out->file);
        put32(out->file, fmtBytes);
        fwrite(format, 1, fmtBytes, out->file);
        fwrite("data", 1, 4, out->file);
        put32(out->file, 0);
        out->headerBytes = 20 + fmtBytes + 8;
    }
    *phwo = out;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size)
{
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(void *hwo, WAVEHDR *hdr, uint32_t size)
{
    WaveOut *out = hwo;
    if (out->file) {
        fwrite(hdr->lpData, 1, hdr->dwBufferLength, out->file);
        out->dataBytes += hdr->dwBufferLength;
    }
    hdr->dwFlags |= WHDR_DONE;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size)
{
    hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutReset(void *hwo)
{
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(void *hwo)
{
    WaveOut *out = hwo;
    if (out->file) {
        /* The RIFF and data sizes are known only now. */
        if (out->dataBytes & 1) fputc(0, out->file);
        fseek(out->file, 4, SEEK_SET);
        put32(out->file, out->headerBytes - 8 + out->dataBytes + (out->dataBytes & 1));
        fseek(out->file, out->headerBytes - 4, SEEK_SET);
        put32(out->file, out->dataBytes);
        fclose(out->file);
    }
    free(out);
    return MMSYSERR_NOERROR;
}

/* STAND-IN for Windows' kernel32.dll and ntdll.dll, mapped in by Mono's dllmap
 * (stubs/watchdog.exe.config) off Windows only. It serves exactly the reads that
 * Watchdog.ReadOwner makes to find CLAUDE_PID in another process's environment:
 * the PEB, its ProcessParameters, their Environment pointer and EnvironmentSize,
 * and the environment block itself, read from /proc/<pid>/environ as UTF-16.
 * Any other read fails. The addresses are this file's own, not real memory. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PEB 0x1000
#define PARAMS 0x2000
#define ENV 0x100000

typedef struct { int pid; size_t size; uint8_t *env; } handle;

/* UTF-8 from /proc to UTF-16LE, as Windows keeps an environment. */
static size_t widen(const uint8_t *in, size_t n, uint8_t *out)
{
    size_t o = 0;
    for (size_t i = 0; i < n;) {
        uint32_t c = in[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && i < n) c = (c << 6) | (in[i++] & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            uint16_t hi = 0xD800 | (c >> 10), lo = 0xDC00 | (c & 0x3FF);
            out[o++] = hi & 0xFF; out[o++] = hi >> 8;
            c = lo;
        }
        out[o++] = c & 0xFF; out[o++] = (c >> 8) & 0xFF;
    }
    out[o++] = 0; out[o++] = 0;   /* the block ends with an empty variable */
    return o;
}

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/environ", pid);
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 4096, n = 0, got;
    uint8_t *raw = malloc(cap);
    while ((got = fread(raw + n, 1, cap - n, f)) > 0)
        if ((n += got) == cap) raw = realloc(raw, cap *= 2);
    fclose(f);
    handle *h = malloc(sizeof *h);
    h->pid = pid;
    h->env = malloc(2 * n + 2);
    h->size = widen(raw, n, h->env);
    free(raw);
    return h;
}

int CloseHandle(void *p)
{
    handle *h = p;
    if (!h) return 0;
    free(h->env);
    free(h);
    return 1;
}

/* Class 0 is ProcessBasicInformation: ExitStatus, Peb, AffinityMask,
 * BasePriority, Id, ParentId, each pointer-sized. */
int NtQueryInformationProcess(void *p, int cls, intptr_t *info, int size, int *ret)
{
    handle *h = p;
    if (!h || cls != 0 || size < 6 * (int)sizeof(intptr_t)) return (int)0xC0000004;
    memset(info, 0, 6 * sizeof(intptr_t));
    info[1] = PEB;
    info[4] = h->pid;
    if (ret) *ret = 6 * sizeof(intptr_t);
    return 0;
}

static int word(uint8_t *buf, size_t n, int64_t v, size_t *got)
{
    if (n < 8) return 0;
    memcpy(buf, &v, 8);
    *got = 8;
    return 1;
}

int ReadProcessMemory(void *p, intptr_t at, uint8_t *buf, size_t n, size_t *got)
{
    handle *h = p;
    *got = 0;
    if (!h) return 0;
    if (at == PEB + 0x20) return word(buf, n, PARAMS, got);        /* peb.ProcessParameters */
    if (at == PARAMS + 0x80) return word(buf, n, ENV, got);        /* Environment */
    if (at == PARAMS + 0x3F0) return word(buf, n, h->size, got);   /* EnvironmentSize */
    if (at == ENV) {
        *got = n < h->size ? n : h->size;
        memcpy(buf, h->env, *got);
        return *got == n;
    }
    return 0;
}

/*
 * Stand-in for kernel32.dll where Windows is absent (Linux under Mono), built as libkernel32.so.
 * It exports only the kernel32 functions the project declares and does their work from /proc and
 * the socket layer: OpenProcess/QueryFullProcessImageNameW/CloseHandle give a process's image
 * (for a Mono process the assembly that mono runs, per /proc/<pid>/cmdline; otherwise
 * /proc/<pid>/exe) as UTF-16, and GetNamedPipeClientProcessId takes the pipe handle as the socket
 * descriptor that Mono uses for a pipe and reads the peer's process id with SO_PEERCRED.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>

typedef struct { int pid; } process_handle;

void *OpenProcess(uint32_t desired_access, int inherit, uint32_t pid)
{
    char path[64];
    process_handle *h;
    (void)desired_access; (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (pid == 0 || access(path, F_OK) != 0) return NULL;
    h = malloc(sizeof *h);
    if (h == NULL) return NULL;
    h->pid = (int)pid;
    return h;
}

int CloseHandle(void *handle)
{
    process_handle *h = handle;
    if (h == NULL) return 0;
    free(h);
    return 1;
}

/* The assembly a mono command line runs: its first argument that is not an option. */
static int mono_image(int pid, char *out, size_t size)
{
    char path[64], cmd[8192], cwd[4096];
    const char *arg, *base, *end;
    FILE *f;
    size_t n;
    ssize_t len;
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    if ((f = fopen(path, "rb")) == NULL) return 0;
    n = fread(cmd, 1, sizeof cmd - 1, f);
    fclose(f);
    cmd[n] = '\0';
    end = cmd + n;
    base = strrchr(cmd, '/');
    base = base ? base + 1 : cmd;
    if (strncmp(base, "mono", 4) != 0) return 0;
    for (arg = cmd + strlen(cmd) + 1; arg < end && arg[0] == '-'; arg += strlen(arg) + 1) { }
    if (arg >= end || arg[0] == '\0') return 0;
    if (arg[0] == '/') return snprintf(out, size, "%s", arg) < (int)size;
    snprintf(path, sizeof path, "/proc/%d/cwd", pid);
    if ((len = readlink(path, cwd, sizeof cwd - 1)) <= 0) return 0;
    cwd[len] = '\0';
    return snprintf(out, size, "%s/%s", cwd, arg) < (int)size;
}

int QueryFullProcessImageNameW(void *handle, uint32_t flags, uint16_t *name, uint32_t *size)
{
    process_handle *h = handle;
    char image[4096], path[64];
    const unsigned char *s;
    uint32_t count = 0;
    ssize_t len;
    (void)flags;
    if (h == NULL || name == NULL || size == NULL) return 0;
    if (!mono_image(h->pid, image, sizeof image)) {
        snprintf(path, sizeof path, "/proc/%d/exe", h->pid);
        if ((len = readlink(path, image, sizeof image - 1)) <= 0) return 0;
        image[len] = '\0';
    }
    /* UTF-8 to UTF-16, with surrogate pairs; the size counts characters without the final NUL. */
    for (s = (const unsigned char *)image; *s; ) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (count + (c > 0xFFFF ? 2 : 1) >= *size) return 0;
        if (c > 0xFFFF) {
            c -= 0x10000;
            name[count++] = (uint16_t)(0xD800 | (c >> 10));
            name[count++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            name[count++] = (uint16_t)c;
        }
    }
    name[count] = 0;
    *size = count;
    return 1;
}

int GetNamedPipeClientProcessId(void *pipe, uint32_t *client_process_id)
{
    struct ucred cred;
    socklen_t len = sizeof cred;
    if (client_process_id == NULL) return 0;
    if (getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0 || cred.pid <= 0) return 0;
    *client_process_id = (uint32_t)cred.pid;
    return 1;
}

/* Stand-in for Windows, the host of TouchBridge, on Linux: the user32 and kernel32 functions that
 * the program calls and nothing more. SendInput prints each injected event on stderr instead of
 * moving a pointer, the waitable timer runs on timerfd, and SystemParametersInfoW answers from
 * TOUCHBRIDGE_MOUSE=threshold1,threshold2,acceleration,speed (0,0,0,10 when unset).
 * stubs/build.sh builds it as user32.dll.so and kernel32.dll.so. */
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/timerfd.h>
#include <unistd.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define ERROR_INVALID_PARAMETER 87
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu

/* A handle is the timerfd plus one, so that it is never 0. */
#define FD(h) ((int)(intptr_t)(h) - 1)

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
            fprintf(stderr, "mouse flags=0x%04x dx=%d dy=%d data=%d\n", in->u.mi.dwFlags,
                    in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData);
        else
            fprintf(stderr, "key scan=0x%02x %s\n", in->u.ki.wScan,
                    (in->u.ki.dwFlags & 0x0002) ? "up" : "down");
    }
    return count;
}

int SystemParametersInfoW(uint32_t action, uint32_t param, void *pv, uint32_t winIni)
{
    int v[4] = {0, 0, 0, 10};
    const char *env = getenv("TOUCHBRIDGE_MOUSE");
    if (env)
        sscanf(env, "%d,%d,%d,%d", &v[0], &v[1], &v[2], &v[3]);
    if (action == 0x0003) { /* SPI_GETMOUSE */
        memcpy(pv, v, 3 * sizeof(int));
        return 1;
    }
    if (action == 0x0070) { /* SPI_GETMOUSESPEED */
        *(int *)pv = v[3];
        return 1;
    }
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

void *CreateWaitableTimerExW(void *attributes, const uint16_t *name, uint32_t flags, uint32_t access)
{
    int fd = timerfd_create(CLOCK_MONOTONIC, TFD_CLOEXEC);
    return fd < 0 ? NULL : (void *)(intptr_t)(fd + 1);
}

/* Only relative due times (negative, in 100 ns units) are used by the program. */
int SetWaitableTimer(void *timer, const int64_t *due, int32_t periodMs, void *fn, void *arg, int resume)
{
    int64_t ns = (*due < 0 ? -*due : 1) * 100;
    struct itimerspec spec = {
        .it_interval = {periodMs / 1000, (long)(periodMs % 1000) * 1000000},
        .it_value = {ns / 1000000000, ns % 1000000000},
    };
    return timerfd_settime(FD(timer), 0, &spec, NULL) == 0;
}

int CancelWaitableTimer(void *timer)
{
    struct itimerspec off = {0};
    return timerfd_settime(FD(timer), 0, &off, NULL) == 0;
}

uint32_t WaitForSingleObject(void *handle, uint32_t ms)
{
    struct pollfd p = {FD(handle), POLLIN, 0};
    int ready = poll(&p, 1, ms == 0xFFFFFFFFu ? -1 : (int)ms);
    if (ready == 0)
        return WAIT_TIMEOUT;
    uint64_t ticks;
    if (ready < 0 || read(p.fd, &ticks, sizeof ticks) != sizeof ticks)
        return WAIT_FAILED;
    return 0;
}

int CloseHandle(void *handle)
{
    return close(FD(handle)) == 0;
}

/*
 * Stand-in for a serial port's modem lines (DTR, RTS, ...) on socat's pseudo-terminal, which has
 * none: Mono's SerialPort sets them when it opens a port, and a pseudo-terminal refuses those
 * ioctls. Loaded with LD_PRELOAD, it keeps the lines of such a terminal in memory instead; every
 * other ioctl goes through unchanged.
 * Build: gcc -shared -fPIC -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    int *arg, result;
    va_start(args, request);
    arg = va_arg(args, int *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && fd >= 0 && fd < 1024)
    {
        switch (request)
        {
        case TIOCMGET: *arg = lines[fd]; return 0;
        case TIOCMSET: lines[fd] = *arg; return 0;
        case TIOCMBIS: lines[fd] |= *arg; return 0;
        case TIOCMBIC: lines[fd] &= ~*arg; return 0;
        }
    }
    return result;
}

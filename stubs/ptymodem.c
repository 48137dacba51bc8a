/* Stand-in for a USB serial adapter's modem lines (RTS, DTR and the rest).
   A pseudo-terminal has none and refuses their ioctls, so Mono's SerialPort
   fails on it. Loaded with LD_PRELOAD, this keeps the lines in memory when
   the real ioctl refuses them, and passes every other call through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    int *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, int *);
    va_end(ap);
    if (real == NULL)
    {
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    r = real(fd, request, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL))
    {
        switch (request)
        {
        case TIOCMGET:
            *arg = lines;
            return 0;
        case TIOCMSET:
            lines = *arg;
            return 0;
        case TIOCMBIS:
            lines |= *arg;
            return 0;
        case TIOCMBIC:
            lines &= ~*arg;
            return 0;
        }
    }
    return r;
}

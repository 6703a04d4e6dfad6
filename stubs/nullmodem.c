/*
 * Stand-in for a null-modem cable's modem lines, preloaded (LD_PRELOAD) into the process that
 * uses the library. A pseudo-terminal has no RTS, CTS, DTR or DSR, so the modem-line ioctls
 * fail on it with ENOTTY. For those calls alone, on a tty, this keeps RTS and DTR per descriptor
 * and reports CTS = RTS and DSR = DTR, as a scanner that is always ready to receive does. Every
 * other call passes through untouched.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (result == 0 || !modem || errno != ENOTTY || fd < 0 || fd >= MAX_FDS || !isatty(fd))
        return result;

    int *bits = (int *)arg;
    switch (request)
    {
    case TIOCMGET:
        *bits = lines[fd] | ((lines[fd] & TIOCM_RTS) ? TIOCM_CTS : 0) | ((lines[fd] & TIOCM_DTR) ? TIOCM_DSR : 0);
        break;
    case TIOCMSET:
        lines[fd] = *bits & (TIOCM_RTS | TIOCM_DTR);
        break;
    case TIOCMBIS:
        lines[fd] |= *bits & (TIOCM_RTS | TIOCM_DTR);
        break;
    case TIOCMBIC:
        lines[fd] &= ~*bits;
        break;
    }
    errno = 0;
    return 0;
}

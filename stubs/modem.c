/* Stand-in for a serial device's modem lines: a pty has none, so where ioctl
   TIOCMGET/TIOCMSET fails with ENOTTY the lines are kept here, and each change
   of RTS or DTR is printed to stderr. Built and preloaded by stubs/serial.sh. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    static int (*real)(int, unsigned long, void *);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        int *bits = arg;
        if (request == TIOCMGET)
            *bits = lines;
        else {
            if ((lines ^ *bits) & TIOCM_RTS)
                fprintf(stderr, "stub: RTS %s\n", *bits & TIOCM_RTS ? "on" : "off");
            if ((lines ^ *bits) & TIOCM_DTR)
                fprintf(stderr, "stub: DTR %s\n", *bits & TIOCM_DTR ? "on" : "off");
            lines = *bits;
        }
        return 0;
    }
    return r;
}

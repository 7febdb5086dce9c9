/*
 * Modem-line shim for serial ports that are pseudo-terminals (the controller
 * stand-in, device.py). Mono's SerialPort.Open sets RTS and DTR through
 * ioctl(TIOCMGET/TIOCMSET), which a pty answers with ENOTTY. Preloaded with
 * LD_PRELOAD, this ioctl keeps the line bits itself where the real call fails
 * so; every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FDS 4096

static int line_bits[MAX_FDS];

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
    if (result == -1 && errno == ENOTTY && fd >= 0 && fd < MAX_FDS
        && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = line_bits[fd];
        else
            line_bits[fd] = *(const int *)arg;
        errno = 0;
        return 0;
    }
    return result;
}

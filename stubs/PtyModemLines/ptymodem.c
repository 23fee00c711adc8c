/*
 * Stand-in for the modem-control lines of a serial device (a host), for a socat pty pair standing
 * in for the device. Mono's SerialPort sets DTR and RTS when it opens a port; a pty has no such
 * lines and the kernel answers ENOTTY, so the open fails. Preloaded into the program
 * (LD_PRELOAD=.../libptymodem.so), this answers those requests on a pty as a UART with no lines
 * raised would; every other ioctl goes through unchanged.
 * Build: gcc -shared -fPIC -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

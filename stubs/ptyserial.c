/* Stand-in for the CP210x's modem lines on a pty, for Mono's SerialPort.Open: it sets DTR
 * and RTS through TIOCMGET and TIOCMSET, which a pty refuses. Loaded with LD_PRELOAD, this
 * answers those two for a pty from a value it keeps and passes every other call through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    int *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, int *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && isatty(fd)) {
        if (request == TIOCMGET) {
            *arg = modem_lines;
            return 0;
        }
        if (request == TIOCMSET) {
            modem_lines = *arg;
            return 0;
        }
    }
    return rc;
}

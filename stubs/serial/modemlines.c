/*
 * STAND-IN for the modem lines (DTR/RTS/CTS/DSR/DCD) of a real serial cable. Not part of the
 * product. Loaded with LD_PRELOAD under Mono so that System.IO.Ports.SerialPort can open a
 * pseudo-terminal (socat pty): a pty has no modem lines, and Mono's Open() fails when the
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls return ENOTTY. This wrapper answers 0 for just those
 * four requests, and only when the real call failed with ENOTTY; TIOCMGET then reports no lines
 * set. Every other ioctl, and every success or other error, passes through unchanged.
 * Built by stubs/start-device.sh: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

typedef int (*ioctl_fn)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;   /* no modem line is set */
        errno = 0;
        return 0;
    }
    return rc;
}

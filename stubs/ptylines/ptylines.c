/* Stand-in for the modem-control lines (RTS, DTR, CTS...) that a pseudo-terminal lacks.
 * Loaded with LD_PRELOAD, it answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC where the kernel refuses
 * them on a pty, keeping the lines of each file descriptor in memory.
 * Build: gcc -shared -fPIC -o libptylines.so ptylines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FD 4096

static int lines_[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL) && fd >= 0 && fd < MAX_FD && arg != 0) {
        int *bits = (int *)arg;
        switch (request) {
        case TIOCMGET: *bits = lines_[fd]; return 0;
        case TIOCMSET: lines_[fd] = *bits; return 0;
        case TIOCMBIS: lines_[fd] |= *bits; return 0;
        case TIOCMBIC: lines_[fd] &= ~*bits; return 0;
        }
    }
    return rc;
}

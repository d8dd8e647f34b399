/* Stand-in for the modem-control lines (RTS, DTR, CTS...) and the data bits and parity that a
 * pseudo-terminal lacks. Loaded with LD_PRELOAD, it answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
 * where the kernel refuses them on a pty, keeping the lines of each file descriptor in memory, and
 * lets tcsetattr ask a pty for 7 data bits or parity.
 * Build: gcc -shared -fPIC -o libptylines.so ptylines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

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

/* A pty has no data bits or parity either: the kernel keeps CS8 and clears PARENB, and glibc then
 * reports EINVAL when nothing else (the speed) changed, so reopening a port at the same speed with
 * 7 data bits or parity fails. On a pty, that refusal is answered as success. */
int tcsetattr(int fd, int action, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios now;
    char name[64];
    int rc;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    rc = real_tcsetattr(fd, action, t);
    if (rc == -1 && errno == EINVAL && ttyname_r(fd, name, sizeof name) == 0
        && strncmp(name, "/dev/pts/", 9) == 0 && tcgetattr(fd, &now) == 0
        && (now.c_cflag & ~(CSIZE | PARENB | PARODD)) == (t->c_cflag & ~(CSIZE | PARENB | PARODD)))
        return 0;
    return rc;
}

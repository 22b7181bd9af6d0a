/*
 * Stand-in for the reader's CTS line: a Linux pseudo terminal has no modem lines, so
 * TIOCMGET and its kin fail there with ENOTTY. Loaded with LD_PRELOAD, this ioctl answers
 * those requests where the real call fails, and reports CTS high while the file named by
 * the environment variable VELVIVEL_CTS exists (the stand-in reader creates it while attached).
 *
 * Build: gcc -shared -fPIC -o libcts.so cts.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <unistd.h>

/* The lines the host program set itself (DTR, RTS); one set for the whole process. */
static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    ret = real_ioctl(fd, request, arg);
    if (ret != -1 || errno != ENOTTY)
        return ret;

    switch (request) {
    case TIOCMGET: {
        const char *path = getenv("VELVIVEL_CTS");
        int bits = lines & ~TIOCM_CTS;
        if (path != NULL && access(path, F_OK) == 0)
            bits |= TIOCM_CTS;
        *(int *)arg = bits;
        return 0;
    }
    case TIOCMSET:
        lines = *(int *)arg;
        return 0;
    case TIOCMBIS:
        lines |= *(int *)arg;
        return 0;
    case TIOCMBIC:
        lines &= ~*(int *)arg;
        return 0;
    default:
        return ret;
    }
}

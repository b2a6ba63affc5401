/* Stand-in for the modem lines that a pty lacks, loaded with LD_PRELOAD: a modem-line ioctl that
 * fails reports success (TIOCMGET: no lines set). Build: gcc -shared -fPIC -o libptymodem.so stubs/ptymodem.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, request, arg);
    if (rc == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *) arg = 0;
        rc = 0;
    }
    return rc;
}

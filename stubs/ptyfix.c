/*
 * Stand-in for a serial port's modem-control lines, for the modem stand-in on a pseudo-terminal.
 * Loaded with LD_PRELOAD into the program. A pseudo-terminal answers TIOCMGET and TIOCMSET
 * (DTR/RTS) with ENOTTY, which makes Mono's SerialPort.Open fail; for a pseudo-terminal these two
 * requests are answered here, keeping the value that was set. Every other call goes to libc.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

static int is_pty(int fd)
{
    const char *name = ttyname(fd);
    return name != NULL && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && is_pty(fd))
    {
        if (request == TIOCMGET) { *(int *)arg = lines; return 0; }
        if (request == TIOCMSET) { lines = *(int *)arg; return 0; }
    }
    return ret;
}

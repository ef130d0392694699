/*
 * Stand-in for the modem control lines (DTR/RTS) that a pseudo-terminal lacks.
 * Preloaded (LD_PRELOAD) into the process that runs the library: where the real ioctl fails with
 * ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, it answers from a line state kept in memory.
 * Every other call, and every call that the device answers itself, goes to the real ioctl.
 * Where MODEMLINES_LOG names a file, each change of the emulated lines appends a line such as
 * "DTR=1 RTS=0" to it.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>

static int lines = 0;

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
	if (result != -1 || errno != ENOTTY)
		return result;

	int *bits = (int *)arg;
	int old = lines;
	switch (request) {
	case TIOCMGET: *bits = lines; break;
	case TIOCMSET: lines = *bits; break;
	case TIOCMBIS: lines |= *bits; break;
	case TIOCMBIC: lines &= ~*bits; break;
	default: return result;
	}
	const char *path = getenv("MODEMLINES_LOG");
	FILE *log;
	if (path && ((lines ^ old) & (TIOCM_DTR | TIOCM_RTS)) && (log = fopen(path, "a"))) {
		fprintf(log, "DTR=%d RTS=%d\n", !!(lines & TIOCM_DTR), !!(lines & TIOCM_RTS));
		fclose(log);
	}
	return 0;
}

/* Stand-in for the modem lines (DTR, RTS, CTS, DSR) of a USB serial adapter.
 * Preloaded (LD_PRELOAD) into the updater and its tests: Mono's SerialPort.Open sets DTR and RTS
 * through TIOCMGET/TIOCMSET, which a pseudo-terminal refuses. Where the terminal refuses those
 * modem-line requests they succeed here with no line set; every other call is passed on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int r;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	r = real_ioctl(fd, request, arg);
	if (r < 0 && (errno == ENOTTY || errno == EINVAL)) {
		switch (request) {
		case TIOCMGET:
			*(int *)arg = 0;
			return 0;
		case TIOCMSET:
		case TIOCMBIS:
		case TIOCMBIC:
			return 0;
		}
	}
	return r;
}

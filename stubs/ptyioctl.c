/* Stand-in for the modem lines of a serial device: an LD_PRELOAD library that answers the
 * TIOCMGET and TIOCMSET ioctls on a pseudo-terminal, which has no modem lines and fails them
 * with ENOTTY ("Inappropriate ioctl for device"), so that Mono's SerialPort.Open works on the
 * simulated controller's pseudo-terminals. Every other call, and every real serial port, goes
 * to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int is_pty(int fd)
{
	struct stat st;
	/* Unix98 pseudo-terminal slaves have the major numbers 136..143. */
	return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if ((request == TIOCMGET || request == TIOCMSET) && is_pty(fd)) {
		if (request == TIOCMGET)
			*(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		return 0;
	}
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	return real_ioctl(fd, request, arg);
}

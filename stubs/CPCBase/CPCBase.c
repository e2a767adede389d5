/*
 * Stand-in for the native CPCBase library (CPCBase.dll) that DotNetSerialPort calls:
 * a small replacement for Linux, built with gcc into libCPCBase.so, doing the work on a tty
 * with termios and ioctl. Only the members that DotNetSerialPort.cs calls are here.
 * Ports are the entries of the folder that CPCBASE_PORTS names, each a link to a tty
 * device named as the port (COM1, COM2, ...). It is a trial build: one process may send
 * and receive 4096 bytes in all.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <linux/serial.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define INFINITE 0xFFFFFFFFu
#define TRIAL_LIMIT 4096u

#define EV_RXCHAR 0x0001
#define EV_RXFLAG 0x0002
#define EV_TXEMPTY 0x0004
#define EV_CTS 0x0008
#define EV_DSR 0x0010
#define EV_RLSD 0x0020
#define EV_BREAK 0x0040
#define EV_ERR 0x0080
#define EV_RING 0x0100

#define CE_OVERRUN 0x0002
#define CE_RXPARITY 0x0004
#define CE_FRAME 0x0008

typedef struct {
	pthread_mutex_t lock;
	int fd;
	char path[4096];
	unsigned portNumber;
	unsigned baudRate;
	unsigned char byteSize, parity, stopBits;
	int dtrHandshake, rtsHandshake, xonXoffHandshake;
	int eventChar, xonChar, xoffChar;
	int dtr, rts, brk;
	unsigned rxSize, txSize;
	unsigned char *rq;
	unsigned rqLen;
	int txPending;
	int waiting;
	int modem;
	struct serial_icounter_struct eventCount, statusCount;
	unsigned bytesSent, bytesReceived;
} CPC;

static unsigned trialBytes;
static struct dirent **ports;
static int portCount, nextPort;

static const struct { unsigned rate; speed_t speed; } rates[] = {
	{ 50, B50 }, { 75, B75 }, { 110, B110 }, { 134, B134 }, { 150, B150 }, { 200, B200 },
	{ 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 1800, B1800 }, { 2400, B2400 },
	{ 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 },
	{ 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 },
	{ 500000, B500000 }, { 576000, B576000 }, { 921600, B921600 }, { 1000000, B1000000 },
	{ 1152000, B1152000 }, { 1500000, B1500000 }, { 2000000, B2000000 },
	{ 2500000, B2500000 }, { 3000000, B3000000 }, { 3500000, B3500000 }, { 4000000, B4000000 }
};

static unsigned long long NowMs(void) {
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (unsigned long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static int TimedOut(unsigned long long start, unsigned timeout) {
	return timeout != INFINITE && NowMs() - start >= timeout;
}

static void Count(unsigned *counter, int n) {
	*counter += n;
	__sync_fetch_and_add(&trialBytes, n);
}

/* Writes the handle's settings into the termios of the open port; false for a setting that is none of the component's. */
static int Apply(CPC *h) {
	static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
	static const tcflag_t parities[] = { 0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR, PARENB | CMSPAR };
	struct termios t;
	size_t i;
	for (i = 0; i < sizeof(rates) / sizeof(rates[0]) && rates[i].rate != h->baudRate; i++);
	if (i == sizeof(rates) / sizeof(rates[0]) || h->byteSize < 5 || h->byteSize > 8 || h->parity > 4 || h->stopBits > 2
		|| tcgetattr(h->fd, &t) != 0)
		return 0;
	cfmakeraw(&t);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
	t.c_cflag |= CLOCAL | CREAD | sizes[h->byteSize - 5] | parities[h->parity] | (h->stopBits ? CSTOPB : 0)
		| (h->rtsHandshake ? CRTSCTS : 0);
	t.c_iflag |= h->xonXoffHandshake ? IXON | IXOFF : 0;
	t.c_cc[VSTART] = h->xonChar;
	t.c_cc[VSTOP] = h->xoffChar;
	t.c_cc[VMIN] = 0;
	t.c_cc[VTIME] = 0;
	cfsetispeed(&t, rates[i].speed);
	cfsetospeed(&t, rates[i].speed);
	/* A pty keeps CS8 and no parity whatever it is told, and glibc reports that as an error: a setting is only checked above. */
	tcsetattr(h->fd, TCSANOW, &t);
	return 1;
}

static void SetLines(CPC *h) {
	int dtr = TIOCM_DTR, rts = TIOCM_RTS;
	ioctl(h->fd, h->dtr ? TIOCMBIS : TIOCMBIC, &dtr);
	ioctl(h->fd, h->rts ? TIOCMBIS : TIOCMBIC, &rts);
	ioctl(h->fd, h->brk ? TIOCSBRK : TIOCCBRK);
}

static int OpenPath(CPC *h) {
	h->fd = open(h->path, O_RDWR | O_NOCTTY | O_NONBLOCK);
	if (h->fd < 0)
		return 0;
	if (!Apply(h)) {
		close(h->fd);
		h->fd = -1;
		return 0;
	}
	SetLines(h);
	h->modem = 0;
	ioctl(h->fd, TIOCMGET, &h->modem);
	memset(&h->eventCount, 0, sizeof(h->eventCount));
	ioctl(h->fd, TIOCGICOUNT, &h->eventCount);
	h->statusCount = h->eventCount;
	return 1;
}

/* Moves what the device has into the receive queue, as far as it has room; returns the number of bytes moved. */
static int Pull(CPC *h) {
	int n;
	if (h->rqLen >= h->rxSize)
		return 0;
	n = read(h->fd, h->rq + h->rqLen, h->rxSize - h->rqLen);
	if (n <= 0)
		return 0;
	h->rqLen += n;
	Count(&h->bytesReceived, n);
	return n;
}

unsigned CPC_GetTrialLimit(void) {
	return TRIAL_LIMIT;
}

int CPC_IsTrialLimitExceeded(void) {
	return trialBytes > TRIAL_LIMIT;
}

CPC *CPC_Create(void) {
	CPC *h = calloc(1, sizeof(CPC));
	pthread_mutex_init(&h->lock, NULL);
	h->fd = -1;
	h->rxSize = h->txSize = 4096;
	h->rq = malloc(h->rxSize);
	h->eventChar = '\r';
	h->xonChar = 0x11;
	h->xoffChar = 0x13;
	return h;
}

int CPC_Close(CPC *h) {
	int wasOpen;
	pthread_mutex_lock(&h->lock);
	wasOpen = h->fd >= 0;
	if (wasOpen)
		close(h->fd);
	h->fd = -1;
	h->rqLen = 0;
	h->txPending = 0;
	pthread_mutex_unlock(&h->lock);
	return wasOpen;
}

void CPC_Destroy(CPC *h) {
	CPC_Close(h);
	pthread_mutex_lock(&h->lock);
	while (h->waiting) {
		pthread_mutex_unlock(&h->lock);
		usleep(1000);
		pthread_mutex_lock(&h->lock);
	}
	pthread_mutex_unlock(&h->lock);
	pthread_mutex_destroy(&h->lock);
	free(h->rq);
	free(h);
}

int CPC_OpenByName(CPC *h, const char *portName, unsigned baudRate, unsigned char byteSize,
	unsigned char parity, unsigned char stopBits) {
	const char *dir = getenv("CPCBASE_PORTS");
	int isPath = strchr(portName, '/') != NULL;
	char c;
	int ok;
	if (h->fd >= 0 || (!isPath && !dir))
		return 0;
	pthread_mutex_lock(&h->lock);
	if (isPath)
		snprintf(h->path, sizeof(h->path), "%s", portName);
	else
		snprintf(h->path, sizeof(h->path), "%s/%s", dir, portName);
	if (sscanf(portName, "COM%u%c", &h->portNumber, &c) != 1)
		h->portNumber = 0;
	h->baudRate = baudRate;
	h->byteSize = byteSize;
	h->parity = parity;
	h->stopBits = stopBits;
	ok = OpenPath(h);
	pthread_mutex_unlock(&h->lock);
	return ok;
}

void CPC_Reset(CPC *h) {
	pthread_mutex_lock(&h->lock);
	if (h->fd >= 0) {
		tcflush(h->fd, TCIOFLUSH);
		close(h->fd);
		h->rqLen = 0;
		h->txPending = 0;
		OpenPath(h);
	}
	pthread_mutex_unlock(&h->lock);
}

int CPC_IsOpen(CPC *h) {
	return h->fd >= 0;
}

int CPC_Read(CPC *h, unsigned char *data, int size, unsigned timeout) {
	unsigned long long start = NowMs();
	int got = 0, n;
	for (;;) {
		pthread_mutex_lock(&h->lock);
		if (h->fd < 0) {
			pthread_mutex_unlock(&h->lock);
			return 0;
		}
		n = (int)h->rqLen < size - got ? (int)h->rqLen : size - got;
		memcpy(data + got, h->rq, n);
		memmove(h->rq, h->rq + n, h->rqLen - n);
		h->rqLen -= n;
		got += n;
		if (got < size && (n = read(h->fd, data + got, size - got)) > 0) {
			got += n;
			Count(&h->bytesReceived, n);
		}
		pthread_mutex_unlock(&h->lock);
		if (got == size)
			return 1;
		if (TimedOut(start, timeout))
			return 0;
		usleep(2000);
	}
}

int CPC_Write(CPC *h, const unsigned char *data, int size, unsigned timeout) {
	unsigned long long start = NowMs();
	int done = 0, n;
	while (done < size) {
		pthread_mutex_lock(&h->lock);
		n = h->fd < 0 ? -1 : write(h->fd, data + done, size - done);
		if (n > 0) {
			done += n;
			Count(&h->bytesSent, n);
			h->txPending = 1;
		}
		pthread_mutex_unlock(&h->lock);
		if (n < 0 && errno != EAGAIN)
			return 0;
		if (done < size) {
			if (TimedOut(start, timeout))
				return 0;
			usleep(2000);
		}
	}
	return 1;
}

int CPC_PutByte(CPC *h, unsigned char data) {
	return CPC_Write(h, &data, 1, INFINITE);
}

int CPC_WriteString(CPC *h, const char *str, unsigned timeout) {
	return CPC_Write(h, (const unsigned char *)str, strlen(str), timeout);
}

int CPC_WriteHexString(CPC *h, const char *hexStr, unsigned timeout) {
	static const char digits[] = "0123456789abcdefABCDEF";
	unsigned char *bytes = malloc(strlen(hexStr) / 2 + 1);
	int n = 0, ok = 1;
	unsigned value;
	while (*hexStr && ok) {
		if (strchr(" \t\r\n", *hexStr))
			hexStr++;
		else if ((ok = strchr(digits, hexStr[0]) && hexStr[1] && strchr(digits, hexStr[1])
			&& sscanf(hexStr, "%2x", &value) == 1)) {
			bytes[n++] = (unsigned char)value;
			hexStr += 2;
		}
	}
	ok = ok && CPC_Write(h, bytes, n, timeout);
	free(bytes);
	return ok;
}

void CPC_ResetStats(CPC *h) {
	h->bytesSent = h->bytesReceived = 0;
}

unsigned CPC_GetBytesSent(CPC *h) {
	return h->bytesSent;
}

unsigned CPC_GetBytesReceived(CPC *h) {
	return h->bytesReceived;
}

/* The CE_* bits of the errors that the device counted between two readings of its counters. */
static unsigned Errors(const struct serial_icounter_struct *was, const struct serial_icounter_struct *now) {
	return (now->overrun != was->overrun || now->buf_overrun != was->buf_overrun ? CE_OVERRUN : 0)
		| (now->parity != was->parity ? CE_RXPARITY : 0) | (now->frame != was->frame ? CE_FRAME : 0);
}

unsigned CPC_GetErrorStatus(CPC *h) {
	struct serial_icounter_struct c;
	unsigned errors = 0;
	pthread_mutex_lock(&h->lock);
	if (h->fd >= 0 && ioctl(h->fd, TIOCGICOUNT, &c) == 0) {
		errors = Errors(&h->statusCount, &c);
		h->statusCount = c;
	}
	pthread_mutex_unlock(&h->lock);
	return errors;
}

unsigned CPC_WaitEventInfinite(CPC *h) {
	for (;;) {
		unsigned events = 0;
		unsigned outq;
		int modem, changed, n;
		struct serial_icounter_struct c;
		pthread_mutex_lock(&h->lock);
		h->waiting = h->fd >= 0;
		if (!h->waiting) {
			pthread_mutex_unlock(&h->lock);
			return 0;
		}
		if ((n = Pull(h)) > 0)
			events |= EV_RXCHAR | (memchr(h->rq + h->rqLen - n, h->eventChar, n) ? EV_RXFLAG : 0);
		if (h->txPending && ioctl(h->fd, TIOCOUTQ, &outq) == 0 && outq == 0) {
			h->txPending = 0;
			events |= EV_TXEMPTY;
		}
		if (ioctl(h->fd, TIOCMGET, &modem) == 0) {
			changed = modem ^ h->modem;
			h->modem = modem;
			events |= (changed & TIOCM_CTS ? EV_CTS : 0) | (changed & TIOCM_DSR ? EV_DSR : 0)
				| (changed & TIOCM_CD ? EV_RLSD : 0) | (changed & TIOCM_RI ? EV_RING : 0);
		}
		if (ioctl(h->fd, TIOCGICOUNT, &c) == 0) {
			events |= (c.brk != h->eventCount.brk ? EV_BREAK : 0) | (Errors(&h->eventCount, &c) ? EV_ERR : 0);
			h->eventCount = c;
		}
		h->waiting = !events;
		pthread_mutex_unlock(&h->lock);
		if (events)
			return events;
		usleep(10000);
	}
}

void CPC_ClearTxBuffer(CPC *h) {
	if (h->fd >= 0)
		tcdrain(h->fd);
}

void CPC_ClearRxBuffer(CPC *h) {
	pthread_mutex_lock(&h->lock);
	h->rqLen = 0;
	if (h->fd >= 0)
		tcflush(h->fd, TCIFLUSH);
	pthread_mutex_unlock(&h->lock);
}

/* Keeps a setting or line state of the handle, and writes them all into the open port. */
static int Set(CPC *h, int *field, int value) {
	int ok = 1;
	pthread_mutex_lock(&h->lock);
	*field = value;
	if (h->fd >= 0) {
		ok = Apply(h);
		SetLines(h);
	}
	pthread_mutex_unlock(&h->lock);
	return ok;
}

int CPC_SetEventChar(CPC *h, unsigned char eventChar) {
	h->eventChar = eventChar;
	return 1;
}

unsigned char CPC_GetEventChar(CPC *h) {
	return h->eventChar;
}

int CPC_SetXonChar(CPC *h, unsigned char xOnChar) {
	return Set(h, &h->xonChar, xOnChar);
}

unsigned char CPC_GetXonChar(CPC *h) {
	return h->xonChar;
}

int CPC_SetXoffChar(CPC *h, unsigned char xOffChar) {
	return Set(h, &h->xoffChar, xOffChar);
}

unsigned char CPC_GetXoffChar(CPC *h) {
	return h->xoffChar;
}

int CPC_SetXonXoffHandShake(CPC *h, int on) {
	return Set(h, &h->xonXoffHandshake, on);
}

int CPC_SetRTSHandshake(CPC *h, int on) {
	return Set(h, &h->rtsHandshake, on);
}

/* termios has no DTR/DSR flow control: it is only recorded. */
int CPC_SetDTRHandshake(CPC *h, int on) {
	h->dtrHandshake = on;
	return 1;
}

unsigned CPC_GetPortNumber(CPC *h) {
	return h->portNumber;
}

void *CPC_GetPortHandle(CPC *h) {
	return (void *)(long)h->fd;
}

int CPC_SetRxBufferSize(CPC *h, unsigned rxSize) {
	unsigned char *rq;
	pthread_mutex_lock(&h->lock);
	rq = realloc(h->rq, rxSize ? rxSize : 1);
	if (rq) {
		h->rq = rq;
		h->rxSize = rxSize;
		if (h->rqLen > rxSize)
			h->rqLen = rxSize;
	}
	pthread_mutex_unlock(&h->lock);
	return rq != NULL;
}

unsigned CPC_GetRxBufferSize(CPC *h) {
	return h->rxSize;
}

int CPC_SetTxBufferSize(CPC *h, unsigned txSize) {
	h->txSize = txSize;
	return 1;
}

unsigned CPC_GetTxBufferSize(CPC *h) {
	return h->txSize;
}

unsigned CPC_GetRQUsedBytes(CPC *h) {
	int waiting = 0;
	pthread_mutex_lock(&h->lock);
	if (h->fd >= 0)
		ioctl(h->fd, FIONREAD, &waiting);
	waiting += h->rqLen;
	pthread_mutex_unlock(&h->lock);
	return waiting;
}

unsigned CPC_GetTQUsedBytes(CPC *h) {
	int waiting = 0;
	if (h->fd >= 0)
		ioctl(h->fd, TIOCOUTQ, &waiting);
	return waiting;
}

int CPC_SetBreak(CPC *h, int on) {
	return Set(h, &h->brk, on);
}

int CPC_GetBreak(CPC *h) {
	return h->brk;
}

int CPC_SetDTR(CPC *h, int on) {
	return Set(h, &h->dtr, on);
}

int CPC_GetDTR(CPC *h) {
	return h->dtr;
}

int CPC_SetRTS(CPC *h, int on) {
	return Set(h, &h->rts, on);
}

int CPC_GetRTS(CPC *h) {
	return h->rts;
}

static int GetLine(CPC *h, int line) {
	int modem;
	return h->fd >= 0 && ioctl(h->fd, TIOCMGET, &modem) == 0 && (modem & line) != 0;
}

int CPC_GetCD(CPC *h) {
	return GetLine(h, TIOCM_CD);
}

int CPC_GetCTS(CPC *h) {
	return GetLine(h, TIOCM_CTS);
}

int CPC_GetDSR(CPC *h) {
	return GetLine(h, TIOCM_DSR);
}

int CPC_GetRing(CPC *h) {
	return GetLine(h, TIOCM_RI);
}

static int IsPort(const struct dirent *entry) {
	return entry->d_name[0] != '.';
}

/* Lists the entries of the CPCBASE_PORTS folder anew, in the order of their numbers. */
static int ScanPorts(void) {
	const char *dir = getenv("CPCBASE_PORTS");
	while (portCount > 0)
		free(ports[--portCount]);
	free(ports);
	ports = NULL;
	nextPort = 0;
	portCount = dir ? scandir(dir, &ports, IsPort, versionsort) : 0;
	if (portCount < 0)
		portCount = 0;
	return portCount;
}

unsigned SPM_GetPortCount(void) {
	return ScanPorts();
}

void SPM_BeginGetPorts(void) {
	ScanPorts();
}

int GetNextPort(char *str) {
	if (nextPort >= portCount)
		return 0;
	strcpy(str, ports[nextPort++]->d_name);
	return 1;
}

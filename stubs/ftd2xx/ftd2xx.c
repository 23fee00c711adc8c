/*
 * Stand-in for the FTDI D2XX driver (FTD2XX.dll / libftd2xx.so), which can't be had here.
 * It lists one USB device, "Obtarel Weld PQ USB", and carries the bytes of that device to and
 * from a TCP port on 127.0.0.1 (FTD2XX_TCP_PORT, 4250 if unset), where stubs/WeldDevice answers.
 * A link the device side has closed gives FT_IO_ERROR, as an unplugged device does.
 * Only the FT_* calls that Obtarel.Connections/src/Ports/Ftdi/Port.cs makes are here. Build:
 *   gcc -shared -fPIC -o libftd2xx.so ftd2xx.c
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3, FT_IO_ERROR = 4 };

#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_LIST_BY_INDEX 0x40000000u
#define FT_PURGE_RX 1u

static const char DeviceName[] = "Obtarel Weld PQ USB";

typedef struct { int fd; } Device;

int FT_ListDevices(void *arg1, void *arg2, uint32_t flags)
{
    if (flags & FT_LIST_NUMBER_ONLY) { *(uint32_t *)arg1 = 1; return FT_OK; }
    if (flags & FT_LIST_BY_INDEX) {
        if ((uint32_t)(uintptr_t)arg1 != 0) return FT_DEVICE_NOT_FOUND;
        strcpy((char *)arg2, DeviceName);
        return FT_OK;
    }
    return FT_DEVICE_NOT_FOUND;
}

int FT_Open(uint32_t index, void **handle)
{
    if (index != 0) return FT_DEVICE_NOT_FOUND;
    const char *port = getenv("FTD2XX_TCP_PORT");
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port ? atoi(port) : 4250) };
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        if (fd >= 0) close(fd);
        return FT_DEVICE_NOT_OPENED;
    }
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    Device *dev = malloc(sizeof *dev);
    dev->fd = fd;
    *handle = dev;
    return FT_OK;
}

int FT_Close(Device *dev)
{
    if (!dev) return FT_INVALID_HANDLE;
    close(dev->fd);
    free(dev);
    return FT_OK;
}

int FT_GetStatus(Device *dev, uint32_t *rx, uint32_t *tx, uint32_t *events)
{
    int available = 0;
    char next;
    if (!dev || ioctl(dev->fd, FIONREAD, &available) != 0) return FT_IO_ERROR;
    if (available == 0) {
        ssize_t n = recv(dev->fd, &next, 1, MSG_PEEK | MSG_DONTWAIT);
        if (n == 0 || (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK)) return FT_IO_ERROR;
    }
    *rx = (uint32_t)available;
    *tx = 0;
    *events = 0;
    return FT_OK;
}

int FT_Read(Device *dev, uint8_t *buffer, uint32_t count, uint32_t *received)
{
    *received = 0;
    while (*received < count) {
        ssize_t n = recv(dev->fd, buffer + *received, count - *received, 0);
        if (n <= 0) return FT_IO_ERROR;
        *received += (uint32_t)n;
    }
    return FT_OK;
}

int FT_Write(Device *dev, const uint8_t *buffer, uint32_t count, uint32_t *written)
{
    *written = 0;
    while (*written < count) {
        ssize_t n = send(dev->fd, buffer + *written, count - *written, MSG_NOSIGNAL);
        if (n <= 0) return FT_IO_ERROR;
        *written += (uint32_t)n;
    }
    return FT_OK;
}

int FT_Purge(Device *dev, uint32_t mask)
{
    uint8_t scrap[4096];
    if (!dev) return FT_INVALID_HANDLE;
    if (mask & FT_PURGE_RX)
        while (recv(dev->fd, scrap, sizeof scrap, MSG_DONTWAIT) > 0) {}
    return FT_OK;
}

/* Line settings mean nothing on a TCP link; they are taken and confirmed. */
int FT_SetBaudRate(Device *dev, uint32_t baud) { return dev ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetDataCharacteristics(Device *dev, uint8_t bits, uint8_t stop, uint8_t parity) { return dev ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetTimeouts(Device *dev, uint32_t readTimeout, uint32_t writeTimeout) { return dev ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetUSBParameters(Device *dev, uint32_t inSize, uint32_t outSize) { return dev ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetLatencyTimer(Device *dev, uint8_t timer) { return dev ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetBitMode(Device *dev, uint8_t mask, uint8_t enable) { return dev ? FT_OK : FT_INVALID_HANDLE; }

/* Stand-in for the EZ-USB driver reached through kernel32's CreateFile, DeviceIoControl and
   CloseHandle: no board here. Built as libkernel32.so, which mono loads for "kernel32".
   The board keeps its I2C bytes and 8051 RAM in memory; its bulk pipes are a loopback. */
#include <stdint.h>
#include <string.h>

#define EZUSB_HANDLE 1
#define IOCTL(index, method) ((0x22u << 16) | ((0x800u + (index)) << 2) | (method))
#define IOCTL_VENDOR_REQUEST IOCTL(5, 0)
#define IOCTL_ANCHOR_DOWNLOAD IOCTL(7, 0)
#define IOCTL_RESETPIPE IOCTL(13, 1)
#define IOCTL_BULK_READ IOCTL(19, 2)
#define IOCTL_BULK_WRITE IOCTL(20, 1)

#pragma pack(push, 2)
typedef struct
{
    uint8_t bRequest;
    uint16_t wValue;
    uint16_t wIndex;
    uint16_t wLength;
    uint8_t direction;
    uint8_t bData;
} VENDOR_REQUEST_IN;
#pragma pack(pop)

static int opened;
static uint8_t i2c[256];
static uint8_t ram[0x4000];
static uint8_t pipe[0x10000];
static int pipeRead, pipeWrite;

int CreateFile(const char *filename, uint32_t access, uint32_t share, uint32_t attributes,
               uint32_t disposition, uint32_t flags, uint32_t templateFile)
{
    if (strcmp(filename, "\\\\.\\ezusb-0") != 0)
        return -1;
    opened = 1;
    return EZUSB_HANDLE;
}

int CloseHandle(int handle)
{
    if (handle != EZUSB_HANDLE || !opened)
        return 0;
    opened = 0;
    return 1;
}

int DeviceIoControl(int handle, uint32_t code, void *in, int inSize, void *out, int outSize,
                    int *bytesReturned, uint32_t overlapped)
{
    VENDOR_REQUEST_IN *request = in;
    uint8_t *data = out;

    if (handle != EZUSB_HANDLE || !opened)
        return 0;
    *bytesReturned = 0;
    switch (code)
    {
    case IOCTL_VENDOR_REQUEST:
        if (request->bRequest == 0xd0)
        {
            i2c[request->wValue >> 8] = (uint8_t)request->wValue;
            return 1;
        }
        if (request->bRequest != 0xd1 || outSize < 1)
            return 0;
        data[0] = i2c[request->wValue & 0xff];
        *bytesReturned = 1;
        return 1;
    case IOCTL_ANCHOR_DOWNLOAD:
        if (inSize > (int)sizeof(ram))
            return 0;
        memcpy(ram, in, inSize);
        return 1;
    case IOCTL_RESETPIPE:
        pipeRead = pipeWrite = 0;
        return 1;
    case IOCTL_BULK_WRITE:
        if (pipeWrite + outSize > (int)sizeof(pipe))
            return 0;
        memcpy(pipe + pipeWrite, data, outSize);
        pipeWrite += outSize;
        *bytesReturned = outSize;
        return 1;
    case IOCTL_BULK_READ:
        if (pipeRead == pipeWrite)
            return 0;
        *bytesReturned = outSize < pipeWrite - pipeRead ? outSize : pipeWrite - pipeRead;
        memcpy(data, pipe + pipeRead, *bytesReturned);
        pipeRead += *bytesReturned;
        if (pipeRead == pipeWrite)
            pipeRead = pipeWrite = 0;
        return 1;
    }
    return 0;
}

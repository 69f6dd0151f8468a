/* Stand-in for WinIo.dll, the Windows port I/O driver: no ports here, so the I/O space is
   65536 byte-wide ports kept in memory. Built as libWinIo.so, which mono loads for "WinIo.dll". */
#include <stdint.h>

static uint8_t ports[65536];
static int initialized;

int InitializeWinIo(void)
{
    initialized = 1;
    return 1;
}

void ShutdownWinIo(void)
{
    initialized = 0;
}

int SetPortVal(uint16_t port, uint32_t value, uint8_t size)
{
    if (!initialized || (size != 1 && size != 2 && size != 4))
        return 0;
    for (int i = 0; i < size; i++)
        ports[(uint16_t)(port + i)] = (uint8_t)(value >> (8 * i));
    return 1;
}

int GetPortVal(uint16_t port, uint32_t *value, uint8_t size)
{
    if (!initialized || (size != 1 && size != 2 && size != 4))
        return 0;
    *value = 0;
    for (int i = 0; i < size; i++)
        *value |= (uint32_t)ports[(uint16_t)(port + i)] << (8 * i);
    return 1;
}

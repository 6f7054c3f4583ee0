/*
 * Stand-in for the FTDI D2XX driver (ftd2xx.dll), not the real driver: it exports only the
 * functions that the FT245RL probe imports. Its one "device" is a text file whose path is in the
 * environment variable FTD2XX_PINS and that holds one number 0-255, the byte on the eight pins.
 * No file, or no readable file, means no device.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef uint32_t FT_STATUS;
typedef uintptr_t FT_HANDLE;

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_IO_ERROR = 4 };

static FT_HANDLE open_handle = 0; /* the handle now open, 0 when the device is closed */
static FT_HANDLE last_handle = 0; /* each open hands out a new value, so an old handle stays closed */

/* Reads the pin byte from the file; returns 0 on success, -1 when it is missing or unparsable. */
static int read_pins(uint8_t *value)
{
    const char *path = getenv("FTD2XX_PINS");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return -1;
    int v;
    int n = fscanf(f, "%d", &v);
    fclose(f);
    if (n != 1 || v < 0 || v > 255)
        return -1;
    *value = (uint8_t)v;
    return 0;
}

static FT_STATUS check(FT_HANDLE h)
{
    return h != 0 && h == open_handle ? FT_OK : FT_INVALID_HANDLE;
}

FT_STATUS FT_CreateDeviceInfoList(uint32_t *numDevs)
{
    uint8_t pins;
    *numDevs = read_pins(&pins) == 0 ? 1 : 0;
    return FT_OK;
}

FT_STATUS FT_Open(int deviceIndex, FT_HANDLE *handle)
{
    uint8_t pins;
    if (deviceIndex != 0 || read_pins(&pins) != 0)
        return FT_DEVICE_NOT_FOUND;
    open_handle = ++last_handle;
    *handle = open_handle;
    return FT_OK;
}

FT_STATUS FT_Close(FT_HANDLE handle)
{
    FT_STATUS st = check(handle);
    if (st == FT_OK)
        open_handle = 0;
    return st;
}

FT_STATUS FT_GetBitMode(FT_HANDLE handle, uint8_t *pinState)
{
    FT_STATUS st = check(handle);
    if (st != FT_OK)
        return st;
    return read_pins(pinState) == 0 ? FT_OK : FT_IO_ERROR;
}

FT_STATUS FT_SetBaudRate(FT_HANDLE handle, uint32_t baudRate) { (void)baudRate; return check(handle); }
FT_STATUS FT_SetBitMode(FT_HANDLE handle, uint8_t mask, uint8_t mode) { (void)mask; (void)mode; return check(handle); }
FT_STATUS FT_SetTimeouts(FT_HANDLE handle, uint32_t readTimeout, uint32_t writeTimeout) { (void)readTimeout; (void)writeTimeout; return check(handle); }
FT_STATUS FT_Purge(FT_HANDLE handle, uint32_t mask) { (void)mask; return check(handle); }
FT_STATUS FT_SetLatencyTimer(FT_HANDLE handle, uint8_t latency) { (void)latency; return check(handle); }

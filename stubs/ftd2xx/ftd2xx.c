/*
 * Stand-in for the FTDI D2XX library (ftd2XX.dll), with only the functions that the driver's
 * WindowsDeviceLookup calls. It lists the units that the unit stand-ins made known in the file
 * FTDI-units.txt of the working folder, one a line: serial number;description;COM number.
 * A handle is the unit's index plus one.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define MAX_UNITS 32

struct unit { char serial[16]; char description[64]; int32_t com; };

static struct unit units[MAX_UNITS];
static uint32_t unit_count;

int FT_CreateDeviceInfoList(uint32_t *numdevs)
{
    char line[256];
    FILE *file = fopen("FTDI-units.txt", "r");
    unit_count = 0;
    while (file && unit_count < MAX_UNITS && fgets(line, sizeof line, file)) {
        struct unit *u = &units[unit_count];
        if (sscanf(line, "%15[^;];%63[^;];%d", u->serial, u->description, &u->com) == 3)
            unit_count++;
    }
    if (file)
        fclose(file);
    *numdevs = unit_count;
    return FT_OK;
}

int FT_GetDeviceInfoDetail(uint32_t index, uint32_t *flags, int32_t *chiptype, uint32_t *id, uint32_t *locid,
                           char *serialnumber, char *description, void **handle)
{
    if (index >= unit_count)
        return FT_DEVICE_NOT_FOUND;
    *flags = 0;
    *chiptype = 5;            /* FT232R */
    *id = 0x04036001;         /* VID 0403, PID 6001 */
    *locid = index + 1;
    strcpy(serialnumber, units[index].serial);
    strcpy(description, units[index].description);
    *handle = NULL;
    return FT_OK;
}

int FT_OpenEx(const char *serialnumber, uint32_t flags, void **handle)
{
    for (uint32_t i = 0; i < unit_count; i++) {
        if (strcmp(units[i].serial, serialnumber) == 0) {
            *handle = (void *)(uintptr_t)(i + 1);
            return FT_OK;
        }
    }
    return FT_DEVICE_NOT_FOUND;
}

int FT_GetComPortNumber(void *handle, int32_t *port)
{
    uintptr_t i = (uintptr_t)handle;
    if (i == 0 || i > unit_count)
        return FT_INVALID_HANDLE;
    *port = units[i - 1].com;
    return FT_OK;
}

int FT_Close(void *handle)
{
    return handle ? FT_OK : FT_INVALID_HANDLE;
}

int FT_GetLibraryVersion(uint32_t *version)
{
    *version = 0x00030216;
    return FT_OK;
}

/*
 * Stand-in for the Silicon Labs CP210x driver libraries (CP210xManufacturing.dll,
 * CP210xRuntime.dll) and for kernel32.dll's SetThreadExecutionState, built for Linux.
 * Only the functions that Calvoro.PT.Transport imports (the CP210x folder, SerialPortDriver.cs).
 *
 * A device is "plugged in" while a stand-in box's link COM<n> (a symbolic link to its
 * pseudo-terminal) exists in the current working directory; devices are numbered in the
 * order of n. Full path: \\?\usb#vid_10c4&pid_ea60#COM<n>#{guid}, PID 0xEA60, product
 * string "PB31 ...", serial number = the link name. The GPIO latch is kept in the file
 * COM<n>.latch beside the link: the current 16-bit latch value as decimal text on one line
 * (a missing file reads as 0xFFFF, all pins high). That file is how the box sees a reset.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define CP210x_SUCCESS 0x00
#define CP210x_INVALID_HANDLE 0x01
#define CP210x_INVALID_PARAMETER 0x02
#define CP210x_DEVICE_IO_FAILED 0x03
#define CP210x_FILE_ERROR 0x06
#define CP210x_DEVICE_NOT_FOUND 0xFF

#define CP210x_RETURN_DESCRIPTION 0x01
#define CP210x_RETURN_FULL_PATH 0x02
#define CP210x_RETURN_SERIAL_NUMBER 0x03

#define NAME_MAX_LEN 32
#define PRODUCT_STRING "PB31 Programming Box"
#define GUID_STRING "{a5dcbf10-6530-11d2-901f-00c04fb951ed}"
#define HANDLE_MAGIC 0x43503231u

/* A handle is a heap block, so one library copy may hand it to another (the three .so
   files are copies of this one library, loaded separately). */
typedef struct
{
    unsigned magic;
    char name[NAME_MAX_LEN];
} device_t;

static int port_number(const char *name)
{
    if (strncmp(name, "COM", 3) != 0 || name[3] == '\0' || strlen(name) >= NAME_MAX_LEN)
        return -1;
    for (const char *p = name + 3; *p; p++)
        if (*p < '0' || *p > '9')
            return -1;
    return atoi(name + 3);
}

/* A live link: COM<n> is a symbolic link whose target exists. */
static int is_device(const char *name)
{
    struct stat st;
    if (port_number(name) < 0 || lstat(name, &st) != 0 || !S_ISLNK(st.st_mode))
        return 0;
    return stat(name, &st) == 0;
}

static int compare_ports(const void *a, const void *b)
{
    return port_number((const char *)a) - port_number((const char *)b);
}

/* Fills names (up to max) in port order and returns how many devices there are. */
static unsigned list_devices(char names[][NAME_MAX_LEN], unsigned max)
{
    DIR *dir = opendir(".");
    unsigned count = 0;
    struct dirent *entry;
    if (dir == NULL)
        return 0;
    while ((entry = readdir(dir)) != NULL && count < max)
    {
        if (is_device(entry->d_name))
        {
            strcpy(names[count], entry->d_name);
            count++;
        }
    }
    closedir(dir);
    qsort(names, count, NAME_MAX_LEN, compare_ports);
    return count;
}

#define MAX_DEVICES 64

static int device_name(unsigned index, char *name)
{
    char names[MAX_DEVICES][NAME_MAX_LEN];
    unsigned count = list_devices(names, MAX_DEVICES);
    if (index >= count)
        return 0;
    strcpy(name, names[index]);
    return 1;
}

static device_t *to_device(void *handle)
{
    device_t *device = (device_t *)handle;
    if (device == NULL || device->magic != HANDLE_MAGIC)
        return NULL;
    return device;
}

static int copy_string(const char *text, char *buffer, unsigned char *length)
{
    if (buffer == NULL)
        return CP210x_INVALID_PARAMETER;
    strcpy(buffer, text);
    if (length != NULL)
        *length = (unsigned char)strlen(text);
    return CP210x_SUCCESS;
}

/* ---------------- CP210xManufacturing ---------------- */

int CP210x_GetNumDevices(unsigned *numDevices)
{
    char names[MAX_DEVICES][NAME_MAX_LEN];
    if (numDevices == NULL)
        return CP210x_INVALID_PARAMETER;
    *numDevices = list_devices(names, MAX_DEVICES);
    return CP210x_SUCCESS;
}

int CP210x_GetProductString(unsigned deviceNum, char *deviceString, unsigned flags)
{
    char name[NAME_MAX_LEN];
    char text[128];
    if (deviceString == NULL)
        return CP210x_INVALID_PARAMETER;
    if (!device_name(deviceNum, name))
        return CP210x_DEVICE_NOT_FOUND;
    switch (flags)
    {
    case CP210x_RETURN_SERIAL_NUMBER:
        snprintf(text, sizeof text, "%s", name);
        break;
    case CP210x_RETURN_DESCRIPTION:
        snprintf(text, sizeof text, "%s", PRODUCT_STRING);
        break;
    case CP210x_RETURN_FULL_PATH:
        snprintf(text, sizeof text, "\\\\?\\usb#vid_10c4&pid_ea60#%s#%s", name, GUID_STRING);
        break;
    default:
        return CP210x_INVALID_PARAMETER;
    }
    strcpy(deviceString, text);
    return CP210x_SUCCESS;
}

int CP210x_Open(unsigned deviceNum, void **handle)
{
    device_t *device;
    if (handle == NULL)
        return CP210x_INVALID_PARAMETER;
    device = (device_t *)calloc(1, sizeof(device_t));
    if (device == NULL)
        return CP210x_DEVICE_IO_FAILED;
    if (!device_name(deviceNum, device->name))
    {
        free(device);
        return CP210x_DEVICE_NOT_FOUND;
    }
    device->magic = HANDLE_MAGIC;
    *handle = device;
    return CP210x_SUCCESS;
}

int CP210x_Close(void *handle)
{
    device_t *device = to_device(handle);
    if (device == NULL)
        return CP210x_INVALID_HANDLE;
    device->magic = 0;
    free(device);
    return CP210x_SUCCESS;
}

int CP210x_Reset(void *handle)
{
    return to_device(handle) == NULL ? CP210x_INVALID_HANDLE : CP210x_SUCCESS;
}

int CP210x_GetDevicePid(void *handle, unsigned short *pid)
{
    if (to_device(handle) == NULL)
        return CP210x_INVALID_HANDLE;
    if (pid == NULL)
        return CP210x_INVALID_PARAMETER;
    *pid = 0xEA60;
    return CP210x_SUCCESS;
}

int CP210x_GetDeviceSerialNumber(void *handle, char *serialNumber, unsigned char *length, int convertToAscii)
{
    device_t *device = to_device(handle);
    (void)convertToAscii;
    if (device == NULL)
        return CP210x_INVALID_HANDLE;
    return copy_string(device->name, serialNumber, length);
}

int CP210x_GetDeviceProductString(void *handle, char *product, unsigned char *length, int convertToAscii)
{
    (void)convertToAscii;
    if (to_device(handle) == NULL)
        return CP210x_INVALID_HANDLE;
    return copy_string(PRODUCT_STRING, product, length);
}

/* The product string of the stand-in is fixed; a write is checked and accepted. */
int CP210x_SetProductString(void *handle, const char *product, unsigned length, int convertToUnicode)
{
    (void)convertToUnicode;
    if (to_device(handle) == NULL)
        return CP210x_INVALID_HANDLE;
    if (product == NULL || length == 0 || length > 126)
        return CP210x_INVALID_PARAMETER;
    return CP210x_SUCCESS;
}

/* ---------------- CP210xRuntime ---------------- */

static void latch_path(const device_t *device, char *path, size_t size)
{
    snprintf(path, size, "%s.latch", device->name);
}

static unsigned short read_latch(const device_t *device)
{
    char path[NAME_MAX_LEN + 8];
    unsigned value = 0xFFFF;
    FILE *file;
    latch_path(device, path, sizeof path);
    file = fopen(path, "r");
    if (file != NULL)
    {
        if (fscanf(file, "%u", &value) != 1)
            value = 0xFFFF;
        fclose(file);
    }
    return (unsigned short)value;
}

int CP210xRT_ReadLatch(void *handle, unsigned short *latch)
{
    device_t *device = to_device(handle);
    if (device == NULL)
        return CP210x_INVALID_HANDLE;
    if (latch == NULL)
        return CP210x_INVALID_PARAMETER;
    *latch = read_latch(device);
    return CP210x_SUCCESS;
}

/* new = (old & ~mask) | (latch & mask); written to a temporary file and renamed, so a reader
   never sees half a value. */
int CP210xRT_WriteLatch(void *handle, unsigned mask, unsigned latch)
{
    device_t *device = to_device(handle);
    char path[NAME_MAX_LEN + 8];
    char temp[NAME_MAX_LEN + 16];
    unsigned short value;
    FILE *file;
    if (device == NULL)
        return CP210x_INVALID_HANDLE;
    value = (unsigned short)((read_latch(device) & ~mask) | (latch & mask));
    latch_path(device, path, sizeof path);
    snprintf(temp, sizeof temp, "%s.tmp", path);
    file = fopen(temp, "w");
    if (file == NULL)
        return CP210x_FILE_ERROR;
    fprintf(file, "%u\n", value);
    if (fclose(file) != 0 || rename(temp, path) != 0)
        return CP210x_FILE_ERROR;
    return CP210x_SUCCESS;
}

/* ---------------- kernel32 ---------------- */

#define ES_CONTINUOUS 0x80000000u

/* Returns the previous state of the calling thread, as the original does (0 means failure). */
unsigned SetThreadExecutionState(unsigned esFlags)
{
    static __thread unsigned state = ES_CONTINUOUS;
    unsigned previous = state;
    if (esFlags & ES_CONTINUOUS)
        state = esFlags;
    return previous;
}

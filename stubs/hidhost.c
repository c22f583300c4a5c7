/*
 * Stand-in for Windows' KERNEL32.dll and hid.dll, which the library calls and which Linux lacks.
 * Mono loads it in their place through the dllmap in src/Module1.dll.config.
 *
 * It simulates HID devices. The path given to CreateFileW names a text file that describes one
 * device in key=value lines, as example/sample.device does:
 *   vendor_id, product_id, version: numbers, in C notation (0x046d);
 *   manufacturer, product, serial: the device's strings, in ASCII;
 *   physical, genre: optional descriptor bytes, in hex separated by spaces.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint8_t BOOLEAN;
typedef int32_t BOOL;
typedef uint32_t ULONG;
typedef uint32_t DWORD;
typedef uint16_t USHORT;
typedef uint16_t WCHAR;

#define INVALID_HANDLE_VALUE ((void *)-1)
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

typedef struct
{
    ULONG Size;
    USHORT VendorID;
    USHORT ProductID;
    USHORT VersionNumber;
} HIDD_ATTRIBUTES;

typedef struct
{
    void *cookie;
    ULONG size;
    ULONG RingBufferSize;
} HIDD_CONFIGURATION;

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

enum kind { DEVICE, EVENT };

/* Every handle starts with this, so that CloseHandle knows what it holds. */
struct object
{
    enum kind kind;
    struct object *next;
};

struct report
{
    unsigned char *data;
    ULONG length;
};

static const char *string_keys[] = { "manufacturer", "product", "serial" };
static const char *descriptor_keys[] = { "physical", "genre" };

struct device
{
    struct object header;
    HIDD_ATTRIBUTES attributes;
    char strings[3][128];
    unsigned char descriptors[2][256];
    size_t descriptor_lengths[2];
    /* Indexed by report ID, the report's first byte. */
    struct report features[256];
    struct report inputs[256];
    ULONG input_buffers;
    HIDD_CONFIGURATION configuration;
};

struct event
{
    struct object header;
    BOOL manual_reset;
    BOOL signalled;
    pthread_cond_t changed;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct object *objects;
static uintptr_t pointer_key;

/* Fixed once per process and never zero, so that an encoded pointer differs from the plain one. */
static uintptr_t key(void)
{
    if (pointer_key == 0)
        pointer_key = (((uintptr_t)getpid() << 20) ^ (uintptr_t)&pointer_key) | 1;
    return pointer_key;
}

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ key());
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ key());
}

static void *add(struct object *object, enum kind kind)
{
    object->kind = kind;
    pthread_mutex_lock(&lock);
    object->next = objects;
    objects = object;
    pthread_mutex_unlock(&lock);
    return object;
}

/* The open object behind a handle, or NULL when the handle is unknown or of another kind. */
static void *find(void *handle, enum kind kind)
{
    struct object *object;
    pthread_mutex_lock(&lock);
    for (object = objects; object && object != handle; object = object->next)
        ;
    pthread_mutex_unlock(&lock);
    return object && object->kind == kind ? object : NULL;
}

static void drop_reports(struct report *reports)
{
    for (int id = 0; id < 256; id++)
        free(reports[id].data);
    memset(reports, 0, 256 * sizeof *reports);
}

BOOL CloseHandle(void *handle)
{
    struct object **link;
    pthread_mutex_lock(&lock);
    for (link = &objects; *link && *link != handle; link = &(*link)->next)
        ;
    struct object *object = *link;
    if (object)
        *link = object->next;
    pthread_mutex_unlock(&lock);
    if (!object)
        return 0;
    if (object->kind == DEVICE)
    {
        drop_reports(((struct device *)object)->features);
        drop_reports(((struct device *)object)->inputs);
    }
    else
        pthread_cond_destroy(&((struct event *)object)->changed);
    free(object);
    return 1;
}

void *CreateFileW(const WCHAR *path, DWORD access, DWORD share, void *security, DWORD disposition,
                  DWORD flags, void *template_file)
{
    char name[4096], line[1024];
    size_t length;
    for (length = 0; path[length] && length < sizeof name - 1; length++)
        name[length] = (char)path[length];
    name[length] = 0;
    FILE *file = fopen(name, "r");
    if (!file)
        return INVALID_HANDLE_VALUE;
    struct device *device = calloc(1, sizeof *device);
    device->attributes.Size = sizeof device->attributes;
    device->input_buffers = 32;
    while (fgets(line, sizeof line, file))
    {
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = 0;
        value[strcspn(value, "\r\n")] = 0;
        if (!strcmp(line, "vendor_id"))
            device->attributes.VendorID = (USHORT)strtoul(value, NULL, 0);
        else if (!strcmp(line, "product_id"))
            device->attributes.ProductID = (USHORT)strtoul(value, NULL, 0);
        else if (!strcmp(line, "version"))
            device->attributes.VersionNumber = (USHORT)strtoul(value, NULL, 0);
        for (int i = 0; i < 3; i++)
            if (!strcmp(line, string_keys[i]))
                snprintf(device->strings[i], sizeof device->strings[i], "%s", value);
        for (int i = 0; i < 2; i++)
        {
            if (strcmp(line, descriptor_keys[i]))
                continue;
            char *end;
            size_t count = 0;
            for (unsigned long byte = strtoul(value, &end, 16); end != value && count < 256;
                 byte = strtoul(value, &end, 16))
            {
                device->descriptors[i][count++] = (unsigned char)byte;
                value = end;
            }
            device->descriptor_lengths[i] = count;
        }
    }
    fclose(file);
    return add(&device->header, DEVICE);
}

BOOLEAN HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attributes)
{
    struct device *device = find(handle, DEVICE);
    if (!device)
        return 0;
    *attributes = device->attributes;
    return 1;
}

void HidD_GetHidGuid(GUID *guid)
{
    static const GUID hid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
    *guid = hid;
}

static BOOLEAN copy_bytes(const unsigned char *data, size_t size, void *buffer, ULONG length)
{
    if (size == 0 || length < size)
        return 0;
    memcpy(buffer, data, size);
    return 1;
}

static BOOLEAN copy_string(void *handle, ULONG index, void *buffer, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    if (!device || index < 1 || index > 3)
        return 0;
    const char *text = device->strings[index - 1];
    size_t count = strlen(text) + 1;
    if (length < count * sizeof(WCHAR))
        return 0;
    for (size_t i = 0; i < count; i++)
        ((WCHAR *)buffer)[i] = (unsigned char)text[i];
    return 1;
}

BOOLEAN HidD_GetManufacturerString(void *handle, void *buffer, ULONG length)
{
    return copy_string(handle, 1, buffer, length);
}

BOOLEAN HidD_GetProductString(void *handle, void *buffer, ULONG length)
{
    return copy_string(handle, 2, buffer, length);
}

BOOLEAN HidD_GetSerialNumberString(void *handle, void *buffer, ULONG length)
{
    return copy_string(handle, 3, buffer, length);
}

BOOLEAN HidD_GetIndexedString(void *handle, ULONG index, void *buffer, ULONG length)
{
    return copy_string(handle, index, buffer, length);
}

static BOOLEAN copy_descriptor(void *handle, int which, void *buffer, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    return device && copy_bytes(device->descriptors[which], device->descriptor_lengths[which], buffer, length);
}

BOOLEAN HidD_GetPhysicalDescriptor(void *handle, void *buffer, ULONG length)
{
    return copy_descriptor(handle, 0, buffer, length);
}

BOOLEAN HidD_GetMsGenreDescriptor(void *handle, void *buffer, ULONG length)
{
    return copy_descriptor(handle, 1, buffer, length);
}

/* Keeps a report under its ID, the first byte of the buffer. */
static BOOLEAN keep_report(struct report *reports, const void *buffer, ULONG length)
{
    if (length == 0)
        return 0;
    struct report *report = &reports[*(const unsigned char *)buffer];
    unsigned char *data = realloc(report->data, length);
    if (!data)
        return 0;
    memcpy(data, buffer, length);
    report->data = data;
    report->length = length;
    return 1;
}

/* Gives back the report kept under the ID in the first byte of the buffer. */
static BOOLEAN give_report(struct report *reports, void *buffer, ULONG length)
{
    if (length == 0)
        return 0;
    struct report *report = &reports[*(unsigned char *)buffer];
    return copy_bytes(report->data, report->length, buffer, length);
}

BOOLEAN HidD_SetFeature(void *handle, void *buffer, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    return device && keep_report(device->features, buffer, length);
}

BOOLEAN HidD_GetFeature(void *handle, void *buffer, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    return device && give_report(device->features, buffer, length);
}

/* The simulated device echoes: what is sent as an output report comes back as an input report. */
BOOLEAN HidD_SetOutputReport(void *handle, void *buffer, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    return device && keep_report(device->inputs, buffer, length);
}

BOOLEAN HidD_GetInputReport(void *handle, void *buffer, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    return device && give_report(device->inputs, buffer, length);
}

BOOLEAN HidD_FlushQueue(void *handle)
{
    struct device *device = find(handle, DEVICE);
    if (!device)
        return 0;
    drop_reports(device->inputs);
    return 1;
}

BOOLEAN HidD_GetNumInputBuffers(void *handle, ULONG *count)
{
    struct device *device = find(handle, DEVICE);
    if (!device)
        return 0;
    *count = device->input_buffers;
    return 1;
}

BOOLEAN HidD_SetNumInputBuffers(void *handle, ULONG count)
{
    struct device *device = find(handle, DEVICE);
    if (!device || count < 2)
        return 0;
    device->input_buffers = count;
    return 1;
}

BOOLEAN HidD_GetConfiguration(void *handle, HIDD_CONFIGURATION *configuration, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    if (!device || length != sizeof *configuration)
        return 0;
    *configuration = device->configuration;
    return 1;
}

BOOLEAN HidD_SetConfiguration(void *handle, HIDD_CONFIGURATION *configuration, ULONG length)
{
    struct device *device = find(handle, DEVICE);
    if (!device || length != sizeof *configuration)
        return 0;
    device->configuration = *configuration;
    return 1;
}

/* The block describes the device; each Get makes one, which Free releases. */
BOOLEAN HidD_GetPreparsedData(void *handle, void **preparsed)
{
    struct device *device = find(handle, DEVICE);
    HIDD_ATTRIBUTES *block = device ? malloc(sizeof *block) : NULL;
    if (!block)
        return 0;
    *block = device->attributes;
    *preparsed = block;
    return 1;
}

BOOLEAN HidD_FreePreparsedData(void *preparsed)
{
    if (!preparsed)
        return 0;
    free(preparsed);
    return 1;
}

void *CreateEventW(void *security, BOOL manual_reset, BOOL initial_state, const WCHAR *name)
{
    struct event *event = calloc(1, sizeof *event);
    event->manual_reset = manual_reset;
    event->signalled = initial_state;
    pthread_cond_init(&event->changed, NULL);
    return add(&event->header, EVENT);
}

BOOL SetEvent(void *handle)
{
    struct event *event = find(handle, EVENT);
    if (!event)
        return 0;
    pthread_mutex_lock(&lock);
    event->signalled = 1;
    pthread_cond_broadcast(&event->changed);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* 0 once the event is signalled, WAIT_TIMEOUT when the time runs out first. */
DWORD WaitForSingleObject(void *handle, DWORD milliseconds)
{
    struct event *event = find(handle, EVENT);
    if (!event)
        return WAIT_FAILED;
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&lock);
    int timed_out = 0;
    while (!event->signalled && !timed_out)
        timed_out = milliseconds == INFINITE ? pthread_cond_wait(&event->changed, &lock)
                                             : pthread_cond_timedwait(&event->changed, &lock, &deadline);
    DWORD result = event->signalled ? 0 : WAIT_TIMEOUT;
    if (event->signalled && !event->manual_reset)
        event->signalled = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

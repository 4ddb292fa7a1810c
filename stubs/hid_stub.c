/* Stand-in, not the real thing: it plays Windows' HID API (hid.dll, setupapi.dll, kernel32.dll)
 * and one V313 board behind it, for machines that have neither. It exports, under their Windows
 * names, only the functions that src/USBHIDControl calls. It lists two HID interfaces, another
 * vendor's device and then the board (absent while V313_UNPLUGGED is set), gathers the board's
 * output reports into frames and answers its three commands over a 4 MiB flash that starts erased
 * and lasts for the process. hid_stub.targets builds it with gcc. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define GENERIC_READ 0x80000000u
#define REPORT_LEN 65 /* report id + 64 */
#define FLASH_SIZE (4u << 20)
#define BOARD 1

typedef struct { uint8_t b[16]; } GUID;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength,
                 Reserved[17], Numbers[10]; } HIDP_CAPS;
_Static_assert(sizeof(HIDP_CAPS) == 64, "HIDP_CAPS is 64 bytes");

static const struct { const char *path; uint16_t vid, pid; } devices[] = {
    { "\\\\?\\hid#vid_1234&pid_0001#7&1a2b3c&0&0000", 0x1234, 0x0001 },
    { "\\\\?\\hid#vid_1209&pid_3313#7&4d5e6f&0&0000", 0x1209, 0x3313 },
};

typedef struct report { struct report *next; uint8_t data[REPORT_LEN]; } report;
typedef struct handle { struct handle *next; int device; uint32_t access; report *head, *tail; } handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static handle *handles;
static uint8_t *flash;
static uint8_t frame[512];
static size_t frame_len;

static int present(uint32_t device) { return device < 2 && (device != BOARD || !getenv("V313_UNPLUGGED")); }

EXPORT void HidD_GetHidGuid(GUID *guid)
{
    static const GUID hid = {{ 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 }};
    *guid = hid;
}

EXPORT void *SetupDiGetClassDevsW(const GUID *guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    return (void *)devices;
}

EXPORT int SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (!present(index)) return 0;
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

EXPORT int SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size,
                                            uint32_t *required, void *info)
{
    const char *path = devices[data->Reserved].path;
    size_t len = strlen(path) + 1;
    if (required) *required = 4 + 2 * len;
    if (!detail || size < 4 + 2 * len) return 0;
    for (size_t i = 0; i < len; i++) { detail[4 + 2 * i] = path[i]; detail[5 + 2 * i] = 0; } /* UTF-16 after cbSize */
    return 1;
}

EXPORT int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

EXPORT void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation,
                         uint32_t flags, void *template_file)
{
    for (int d = 0; d < 2; d++) {
        const char *p = devices[d].path;
        size_t i = 0;
        while (p[i] && name[i] == (uint8_t)p[i]) i++;
        if (p[i] || name[i] || !present(d)) continue;
        handle *h = calloc(1, sizeof *h);
        h->device = d;
        h->access = access;
        pthread_mutex_lock(&lock);
        h->next = handles;
        handles = h;
        pthread_mutex_unlock(&lock);
        return h;
    }
    return INVALID_HANDLE;
}

EXPORT int CloseHandle(handle *h)
{
    pthread_mutex_lock(&lock);
    for (handle **p = &handles; *p; p = &(*p)->next) {
        if (*p != h) continue;
        *p = h->next;
        while (h->head) { report *r = h->head; h->head = r->next; free(r); }
        free(h);
        break;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT unsigned char HidD_GetAttributes(handle *h, HIDD_ATTRIBUTES *attr)
{
    attr->VendorID = devices[h->device].vid;
    attr->ProductID = devices[h->device].pid;
    attr->VersionNumber = 0x0100;
    return 1;
}

EXPORT unsigned char HidD_GetPreparsedData(handle *h, void **preparsed) { *preparsed = h; return 1; }

EXPORT unsigned char HidD_FreePreparsedData(void *preparsed) { return 1; }

EXPORT int32_t HidP_GetCaps(void *preparsed, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = 0xff00;
    caps->Usage = 1;
    caps->InputReportByteLength = caps->OutputReportByteLength = REPORT_LEN;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

/* The board's reply, split into input reports of at most 63 bytes: [id 0][length][bytes].
 * Every open handle to the board that may read gets each report. Called with lock held. */
static void reply(const uint8_t *data, size_t len)
{
    for (size_t off = 0; off < len; off += 63) {
        size_t n = len - off > 63 ? 63 : len - off;
        for (handle *h = handles; h; h = h->next) {
            if (h->device != BOARD || !(h->access & GENERIC_READ)) continue;
            report *r = calloc(1, sizeof *r);
            r->data[1] = (uint8_t)n;
            memcpy(r->data + 2, data + off, n);
            if (h->tail) h->tail->next = r; else h->head = r;
            h->tail = r;
        }
    }
    pthread_cond_broadcast(&arrived);
}

static uint8_t sum(const uint8_t *p, size_t n)
{
    uint8_t s = 0;
    while (n--) s += *p++;
    return s;
}

static uint32_t u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* 1: version; 2: read [address][size]; 3: write [address][data][checksum]. Called with lock held. */
static void command(const uint8_t *f, size_t len)
{
    static const char version[] = "V313 stand-in 1.0";
    if (!flash) memset(flash = malloc(FLASH_SIZE), 0xff, FLASH_SIZE);

    if (len == 1 && f[0] == 1) {
        uint8_t out[sizeof version];
        memcpy(out, version, sizeof version - 1);
        out[sizeof version - 1] = sum(out, sizeof version - 1);
        reply(out, sizeof out);
    } else if (len == 9 && f[0] == 2) {
        size_t size = u32(f + 5);
        uint8_t *out = malloc(size + 1);
        for (size_t i = 0; i < size; i++) out[i] = flash[(u32(f + 1) + i) % FLASH_SIZE];
        out[size] = sum(out, size);
        reply(out, size + 1);
        free(out);
    } else if (len >= 6 && f[0] == 3) {
        uint8_t status = sum(f, len - 1) != f[len - 1];
        for (size_t i = 0; !status && i < len - 6; i++) flash[(u32(f + 1) + i) % FLASH_SIZE] = f[5 + i];
        reply(&status, 1);
    }
}

/* A chunk shorter than 63 bytes, 0 included, ends the frame. */
EXPORT int WriteFile(handle *h, const uint8_t *buf, uint32_t n, uint32_t *written, void *overlapped)
{
    if (n != REPORT_LEN || buf[1] > 63 || !present(h->device)) return 0; /* unplugged: writes fail */
    pthread_mutex_lock(&lock);
    if (h->device == BOARD) {
        if (frame_len + buf[1] <= sizeof frame) memcpy(frame + frame_len, buf + 2, buf[1]);
        frame_len += buf[1];
        if (buf[1] < 63) {
            if (frame_len <= sizeof frame) command(frame, frame_len);
            frame_len = 0;
        }
    }
    pthread_mutex_unlock(&lock);
    *written = n;
    return 1;
}

/* Blocks until the handle has a report. */
EXPORT int ReadFile(handle *h, uint8_t *buf, uint32_t n, uint32_t *got, void *overlapped)
{
    if (n < REPORT_LEN) return 0;
    pthread_mutex_lock(&lock);
    while (!h->head) pthread_cond_wait(&arrived, &lock);
    report *r = h->head;
    h->head = r->next;
    if (!h->head) h->tail = NULL;
    pthread_mutex_unlock(&lock);
    memcpy(buf, r->data, REPORT_LEN);
    free(r);
    *got = REPORT_LEN;
    return 1;
}

/* Stand-in for HIDAPI 0.15.0's Windows hidapi.dll, so that the program runs under Mono on Linux.
   It drives no hardware: it shows one keyboard (USB 373F:0001) with a typing interface and a
   vendor-defined lighting interface that answers the protocol at the top of src/DarkMountLighting.cs.
   The lighting state is kept in the file KEYBOARD_STUB_STATE names (else ~/.keyboard-stub-state), so
   it lasts from one process to the next; KEYBOARD_STUB_ABSENT=1 unplugs the keyboard. Strings are
   UTF-16, as the Windows build hands them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

struct hid_device_info {
    char *path;
    unsigned short vendor_id, product_id;
    char16_t *serial_number;
    unsigned short release_number;
    char16_t *manufacturer_string, *product_string;
    unsigned short usage_page, usage;
    int interface_number;
    struct hid_device_info *next;
    int bus_type;
};

static char16_t name[] = u"Keyboard", none[] = u"";
static const char16_t *error = u"";
static unsigned char reply[8];
static int lighting_device;

static const char *state_path(void) {
    static char path[4096];
    const char *set = getenv("KEYBOARD_STUB_STATE");
    if (set && *set) return set;
    snprintf(path, sizeof path, "%s/.keyboard-stub-state", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

static int read_state(void) {
    FILE *file = fopen(state_path(), "r");
    int state = file ? fgetc(file) == '1' : 0;
    if (file) fclose(file);
    return state;
}

static int write_state(int on) {
    FILE *file = fopen(state_path(), "w");
    return file && fputc(on ? '1' : '0', file) != EOF && fclose(file) == 0 ? 0 : -1;
}

int hid_init(void) { return 0; }

struct hid_device_info *hid_enumerate(unsigned short vendor_id, unsigned short product_id) {
    const char *absent = getenv("KEYBOARD_STUB_ABSENT");
    if ((absent && strcmp(absent, "1") == 0) || (vendor_id && vendor_id != 0x373F) ||
        (product_id && product_id != 0x0001)) return NULL;
    struct hid_device_info *devices = calloc(2, sizeof *devices);
    devices[0] = (struct hid_device_info){"stub#typing", 0x373F, 0x0001, none, 0x0100, none, name, 0x01, 0x06, 0, devices + 1, 1};
    devices[1] = (struct hid_device_info){"stub#lighting", 0x373F, 0x0001, none, 0x0100, none, name, 0xFF00, 0x01, 1, NULL, 1};
    return devices;
}

void hid_free_enumeration(struct hid_device_info *devices) {
    free(devices);
}

void *hid_open_path(const char *path) {
    if (strcmp(path, "stub#lighting") == 0) return &lighting_device;
    error = u"The interface is held by the system.";
    return NULL;
}

void hid_close(void *device) { (void)device; }

int hid_send_feature_report(void *device, const unsigned char *data, size_t length) {
    (void)device;
    if (length < 3 || data[0] != 0x06 || (data[1] != 0x01 && data[1] != 0x02)) {
        error = u"The lighting interface refused the report.";
        return -1;
    }
    if (data[1] == 0x02 && write_state(data[2]) != 0) {
        error = u"The lighting state could not be stored.";
        return -1;
    }
    memset(reply, 0, sizeof reply);
    reply[0] = 0x06; reply[1] = data[1]; reply[2] = (unsigned char)read_state();
    return (int)length;
}

int hid_get_feature_report(void *device, unsigned char *data, size_t length) {
    (void)device;
    if (length > sizeof reply) length = sizeof reply;
    memcpy(data, reply, length);
    return (int)length;
}

const char16_t *hid_error(void *device) { (void)device; return error; }

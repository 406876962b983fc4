/* libirecovery-1.0.dll stand-in: the device functions that src/Native/RecoveryNative.cs declares,
 * answered by the simulated devices of devices.plist (see devices.c) instead of USB. The table of
 * Apple devices and its lookups (irecv_devices_get_device_by_product_type, ...) are not here: they
 * come unchanged from Debian's libirecovery, which this library is linked against. */
#define _GNU_SOURCE
#include "devices.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum {
    IRECV_E_NO_DEVICE = -1, IRECV_E_INVALID_INPUT = -4, IRECV_E_FILE_NOT_FOUND = -5,
    IRECV_E_UNKNOWN_ERROR = -255
};
enum { EVENT_ADD = 1, EVENT_REMOVE = 2 };

/* The layout of RecoveryNative.DeviceInfo. */
struct device_info {
    unsigned int cpid, cprv, cpfm, scep, bdid;
    unsigned long long ecid;
    unsigned int ibfl;
    char *srnm, *imei, *srtg, *serial_string;
    unsigned char *ap_nonce;
    unsigned int ap_nonce_size;
    unsigned char *sep_nonce;
    unsigned int sep_nonce_size;
    unsigned short pid;
    unsigned int flags;
};

struct irecv_device {
    const char *product_type, *hardware_model;
    unsigned int board_id, chip_id;
    const char *display_name;
};
/* From Debian's libirecovery: its table of devices, ended by an entry without a product type. */
struct irecv_device *irecv_devices_get_all(void);

typedef struct { int type; int mode; struct device_info *device_info; } irecv_device_event_t;
typedef void (*irecv_device_event_cb_t)(const irecv_device_event_t *event, void *user_data);

typedef struct {
    struct device_info info;
    int mode;
    plist_t nvram; /* the environment as set since the open, saved by saveenv */
    char *value;   /* the last getenv answer, valid until the next call or the close */
} irecv_client;

/* The USB product id of a boot mode, or 0 for Normal and anything unknown. */
static int mode_id(plist_t device)
{
    static const struct { const char *name; int id; } modes[] = {
        { "Recovery", 0x1281 }, { "DFU", 0x1227 }, { "WTF", 0x1222 }, { "PortDFU", 0xF00C } };
    for (size_t i = 0; i < sizeof modes / sizeof *modes; i++)
        if (device_is(device, "Mode", modes[i].name)) return modes[i].id;
    return 0;
}

/* A tag of the serial string: "KEY:value" up to a space, or "KEY:[value]". */
static char *serial_tag(const char *serial, const char *key)
{
    char token[16];
    snprintf(token, sizeof token, "%s:", key);
    for (const char *at = strstr(serial, token); at; at = strstr(at + 1, token)) {
        if (at != serial && at[-1] != ' ') continue;
        const char *start = at + strlen(token);
        if (*start == '[') return strndup(start + 1, strcspn(start + 1, "]"));
        return strndup(start, strcspn(start, " "));
    }
    return NULL;
}

static unsigned long long serial_number(const char *serial, const char *key)
{
    char *text = serial_tag(serial, key);
    unsigned long long value = text ? strtoull(text, NULL, 16) : 0;
    free(text);
    return value;
}

static unsigned char *data_copy(plist_t device, const char *key, unsigned int *size)
{
    plist_t node = plist_dict_get_item(device, key);
    uint64_t length = 0;
    const char *data = node && plist_get_node_type(node) == PLIST_DATA ? plist_get_data_ptr(node, &length) : NULL;
    *size = data ? (unsigned int)length : 0;
    return data && length ? memcpy(malloc(length), data, length) : NULL;
}

static void read_info(plist_t device, struct device_info *info)
{
    const char *serial = device_string(device, "SerialString");
    memset(info, 0, sizeof *info);
    info->cpid = serial_number(serial, "CPID");
    info->cprv = serial_number(serial, "CPRV");
    info->cpfm = serial_number(serial, "CPFM");
    info->scep = serial_number(serial, "SCEP");
    info->bdid = serial_number(serial, "BDID");
    info->ecid = serial_number(serial, "ECID");
    info->ibfl = serial_number(serial, "IBFL");
    info->srnm = serial_tag(serial, "SRNM");
    info->imei = serial_tag(serial, "IMEI");
    info->srtg = serial_tag(serial, "SRTG");
    info->serial_string = strdup(serial);
    info->ap_nonce = data_copy(device, "ApNonce", &info->ap_nonce_size);
    info->sep_nonce = data_copy(device, "SepNonce", &info->sep_nonce_size);
    info->pid = mode_id(device);
}

static void free_info(struct device_info *info)
{
    free(info->srnm);
    free(info->imei);
    free(info->srtg);
    free(info->serial_string);
    free(info->ap_nonce);
    free(info->sep_nonce);
}

/* The first device of list in a boot mode, with this ECID unless ecid is 0. */
static plist_t find_boot(plist_t list, unsigned long long ecid)
{
    for (uint32_t i = 0; i < plist_array_get_size(list); i++) {
        plist_t device = plist_array_get_item(list, i);
        if (mode_id(device) && (ecid == 0 || serial_number(device_string(device, "SerialString"), "ECID") == ecid))
            return device;
    }
    return NULL;
}

/* The watched devices: each one in a boot mode, keyed by mode and serial string. */
static plist_t snapshot(void)
{
    plist_t list = devices_load();
    plist_t now = plist_new_dict();
    for (uint32_t i = 0; i < plist_array_get_size(list); i++) {
        plist_t device = plist_array_get_item(list, i);
        char key[1024];
        snprintf(key, sizeof key, "%x %s", mode_id(device), device_string(device, "SerialString"));
        if (mode_id(device)) plist_dict_set_item(now, key, plist_copy(device));
    }
    plist_free(list);
    return now;
}

static void report(const char *key, plist_t before, plist_t after, watcher_callback callback, void *user_data)
{
    (void)key;
    if (before && after) return;
    plist_t device = after ? after : before;
    struct device_info info;
    read_info(device, &info);
    irecv_device_event_t event = { after ? EVENT_ADD : EVENT_REMOVE, mode_id(device), &info };
    ((irecv_device_event_cb_t)callback)(&event, user_data);
    free_info(&info);
}

int irecv_device_event_subscribe(watcher **context, irecv_device_event_cb_t callback, void *user_data)
{
    if (!context || !callback) return IRECV_E_INVALID_INPUT;
    *context = watcher_start(snapshot, report, (watcher_callback)callback, user_data);
    return *context ? 0 : IRECV_E_UNKNOWN_ERROR;
}

int irecv_device_event_unsubscribe(watcher *context)
{
    if (!context) return IRECV_E_INVALID_INPUT;
    watcher_stop(context);
    return 0;
}

int irecv_open_with_ecid(irecv_client **client, unsigned long long ecid)
{
    if (!client) return IRECV_E_INVALID_INPUT;
    *client = NULL;
    plist_t list = devices_load();
    plist_t device = find_boot(list, ecid);
    if (device) {
        *client = calloc(1, sizeof **client);
        read_info(device, &(*client)->info);
        (*client)->mode = mode_id(device);
        plist_t nvram = plist_dict_get_item(device, "NVRAM");
        (*client)->nvram = nvram ? plist_copy(nvram) : plist_new_dict();
    }
    plist_free(list);
    return device ? 0 : IRECV_E_NO_DEVICE;
}

/* Tries again every 100 ms, for a device that is still coming up. */
int irecv_open_with_ecid_and_attempts(irecv_client **client, unsigned long long ecid, int attempts)
{
    int result = irecv_open_with_ecid(client, ecid);
    for (int i = 1; i < attempts && result == IRECV_E_NO_DEVICE; i++) {
        usleep(100 * 1000);
        result = irecv_open_with_ecid(client, ecid);
    }
    return result;
}

int irecv_close(irecv_client *client)
{
    if (!client) return IRECV_E_NO_DEVICE;
    free_info(&client->info);
    plist_free(client->nvram);
    free(client->value);
    free(client);
    return 0;
}

int irecv_get_mode(irecv_client *client, int *mode)
{
    if (!client || !mode) return IRECV_E_NO_DEVICE;
    *mode = client->mode;
    return 0;
}

const struct device_info *irecv_get_device_info(irecv_client *client)
{
    return client ? &client->info : NULL;
}

int irecv_devices_get_device_by_client(irecv_client *client, struct irecv_device **device)
{
    if (!client || !device) return IRECV_E_INVALID_INPUT;
    *device = NULL;
    for (struct irecv_device *entry = irecv_devices_get_all(); entry->product_type; entry++)
        if (entry->chip_id == client->info.cpid && entry->board_id == client->info.bdid) {
            *device = entry;
            return 0;
        }
    return IRECV_E_NO_DEVICE;
}

int irecv_getenv(irecv_client *client, const char *variable, char **value)
{
    if (!client || !variable || !value) return IRECV_E_INVALID_INPUT;
    plist_t node = plist_dict_get_item(client->nvram, variable);
    free(client->value);
    client->value = NULL;
    if (node && plist_get_node_type(node) == PLIST_STRING) client->value = strdup(plist_get_string_ptr(node, NULL));
    *value = client->value;
    return client->value ? 0 : IRECV_E_UNKNOWN_ERROR;
}

int irecv_setenv(irecv_client *client, const char *variable, const char *value)
{
    if (!client || !variable || !value) return IRECV_E_INVALID_INPUT;
    plist_dict_set_item(client->nvram, variable, plist_new_string(value));
    return 0;
}

/* Runs change on the client's device in devices.plist and writes the file back. */
static int change_device(irecv_client *client, void (*change)(irecv_client *, plist_t, const void *), const void *argument)
{
    int lock = devices_lock();
    plist_t list = devices_load();
    plist_t device = find_boot(list, client->info.ecid);
    if (device) change(client, device, argument);
    int result = !device ? IRECV_E_NO_DEVICE : devices_save(list) == 0 ? 0 : IRECV_E_UNKNOWN_ERROR;
    plist_free(list);
    devices_unlock(lock);
    return result;
}

static void save_nvram(irecv_client *client, plist_t device, const void *unused)
{
    (void)unused;
    plist_dict_set_item(device, "NVRAM", plist_copy(client->nvram));
}

/* The device restarts: with auto-boot saved as true it boots to Normal, else back to Recovery. */
static void restart(irecv_client *client, plist_t device, const void *unused)
{
    (void)client;
    (void)unused;
    plist_t autoboot = plist_dict_get_item(plist_dict_get_item(device, "NVRAM"), "auto-boot");
    int normal = autoboot && plist_get_node_type(autoboot) == PLIST_STRING && strcmp(plist_get_string_ptr(autoboot, NULL), "true") == 0;
    plist_dict_set_item(device, "Mode", plist_new_string(normal ? "Normal" : "Recovery"));
}

static void receive(irecv_client *client, plist_t device, const void *text)
{
    (void)client;
    plist_t received = plist_dict_get_item(device, "Received");
    if (!received || plist_get_node_type(received) != PLIST_ARRAY) {
        received = plist_new_array();
        plist_dict_set_item(device, "Received", received);
    }
    plist_array_append_item(received, plist_new_string(text));
}

int irecv_saveenv(irecv_client *client)
{
    return client ? change_device(client, save_nvram, NULL) : IRECV_E_NO_DEVICE;
}

int irecv_reboot(irecv_client *client)
{
    return client ? change_device(client, restart, NULL) : IRECV_E_NO_DEVICE;
}

int irecv_send_file(irecv_client *client, const char *filename, unsigned int options)
{
    (void)options;
    if (!client) return IRECV_E_NO_DEVICE;
    FILE *file = filename ? fopen(filename, "rb") : NULL;
    if (!file) return IRECV_E_FILE_NOT_FOUND;
    char chunk[4096], text[1024];
    long long size = 0;
    size_t n;
    while ((n = fread(chunk, 1, sizeof chunk, file)) > 0) size += n;
    fclose(file);
    const char *name = strrchr(filename, '/');
    snprintf(text, sizeof text, "file: %s (%lld bytes)", name ? name + 1 : filename, size);
    return change_device(client, receive, text);
}

/* A command is recorded as received, then setenv, saveenv and reboot act as those calls do. */
static int command(irecv_client *client, const char *text, int breq)
{
    if (!client) return IRECV_E_NO_DEVICE;
    if (!text || !*text) return IRECV_E_INVALID_INPUT;
    char line[1024], name[256], value[512];
    if (breq) snprintf(line, sizeof line, "command: %s (bRequest %d)", text, breq);
    else snprintf(line, sizeof line, "command: %s", text);
    int result = change_device(client, receive, line);
    if (result == 0 && sscanf(text, "setenv %255s %511[^\n]", name, value) == 2) result = irecv_setenv(client, name, value);
    else if (result == 0 && strcmp(text, "saveenv") == 0) result = irecv_saveenv(client);
    else if (result == 0 && strcmp(text, "reboot") == 0) result = irecv_reboot(client);
    return result;
}

int irecv_send_command(irecv_client *client, const char *text)
{
    return command(client, text, 0);
}

int irecv_send_command_breq(irecv_client *client, const char *text, unsigned char breq)
{
    return command(client, text, breq);
}

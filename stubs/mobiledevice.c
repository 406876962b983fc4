/* libimobiledevice-1.0.dll stand-in: the functions that src/Native/MobileNative.cs declares,
 * answered by the simulated devices of devices.plist (see devices.c) instead of usbmuxd and
 * lockdownd. Not the real library: no USB, no pairing records, no services. */
#include "devices.h"

#include <stdlib.h>
#include <string.h>

enum { EVENT_ADD = 1, EVENT_REMOVE = 2, EVENT_PAIRED = 3, CONNECTION_USBMUXD = 1 };
enum { IDEVICE_E_INVALID_ARG = -1, IDEVICE_E_NO_DEVICE = -3 };
enum {
    LOCKDOWN_E_INVALID_ARG = -1, LOCKDOWN_E_MUX_ERROR = -8, LOCKDOWN_E_PASSWORD_PROTECTED = -17,
    LOCKDOWN_E_USER_DENIED_PAIRING = -18, LOCKDOWN_E_PAIRING_DIALOG_RESPONSE_PENDING = -19,
    LOCKDOWN_E_NO_RUNNING_SESSION = -29, LOCKDOWN_E_UNKNOWN_ERROR = -256
};

typedef struct { int event; const char *udid; int connection_type; } idevice_event_t;
typedef void (*idevice_event_cb_t)(const idevice_event_t *event, void *user_data);

typedef struct { char *udid; } idevice;
typedef struct { char *udid; } lockdownd_client;

/* The attached normal-mode device with this UDID, or NULL; it belongs to list. */
static plist_t find_normal(plist_t list, const char *udid)
{
    for (uint32_t i = 0; udid && i < plist_array_get_size(list); i++) {
        plist_t device = plist_array_get_item(list, i);
        if (device_is(device, "Mode", "Normal") && strcmp(device_string(device, "UDID"), udid) == 0) return device;
    }
    return NULL;
}

/* The watched devices: the normal-mode UDIDs, each with whether it is trusted. */
static plist_t snapshot(void)
{
    plist_t list = devices_load();
    plist_t now = plist_new_dict();
    for (uint32_t i = 0; i < plist_array_get_size(list); i++) {
        plist_t device = plist_array_get_item(list, i);
        const char *udid = device_string(device, "UDID");
        if (device_is(device, "Mode", "Normal") && *udid)
            plist_dict_set_item(now, udid, plist_new_bool(device_is(device, "Trust", "Trusted")));
    }
    plist_free(list);
    return now;
}

static void report(const char *udid, plist_t before, plist_t after, watcher_callback callback, void *user_data)
{
    int event = !after ? EVENT_REMOVE : !before ? EVENT_ADD
        : plist_bool_val_is_true(after) && !plist_bool_val_is_true(before) ? EVENT_PAIRED : 0;
    if (!event) return;
    idevice_event_t e = { event, udid, CONNECTION_USBMUXD };
    ((idevice_event_cb_t)callback)(&e, user_data);
}

int idevice_events_subscribe(watcher **context, idevice_event_cb_t callback, void *user_data)
{
    if (!context || !callback) return IDEVICE_E_INVALID_ARG;
    *context = watcher_start(snapshot, report, (watcher_callback)callback, user_data);
    return *context ? 0 : IDEVICE_E_INVALID_ARG;
}

int idevice_events_unsubscribe(watcher *context)
{
    if (!context) return IDEVICE_E_INVALID_ARG;
    watcher_stop(context);
    return 0;
}

int idevice_get_device_list(char ***devices, int *count)
{
    if (!devices || !count) return IDEVICE_E_INVALID_ARG;
    plist_t list = devices_load();
    uint32_t size = plist_array_get_size(list);
    char **udids = calloc(size + 1, sizeof *udids);
    int n = 0;
    for (uint32_t i = 0; i < size; i++) {
        plist_t device = plist_array_get_item(list, i);
        if (device_is(device, "Mode", "Normal") && *device_string(device, "UDID"))
            udids[n++] = strdup(device_string(device, "UDID"));
    }
    plist_free(list);
    *devices = udids;
    *count = n;
    return 0;
}

int idevice_device_list_free(char **devices)
{
    for (char **item = devices; item && *item; item++) free(*item);
    free(devices);
    return 0;
}

int idevice_new_with_options(idevice **device, const char *udid, int options)
{
    (void)options;
    if (!device || !udid) return IDEVICE_E_INVALID_ARG;
    plist_t list = devices_load();
    int found = find_normal(list, udid) != NULL;
    plist_free(list);
    *device = NULL;
    if (!found) return IDEVICE_E_NO_DEVICE;
    *device = calloc(1, sizeof **device);
    (*device)->udid = strdup(udid);
    return 0;
}

int idevice_free(idevice *device)
{
    if (!device) return IDEVICE_E_INVALID_ARG;
    free(device->udid);
    free(device);
    return 0;
}

int lockdownd_client_new_with_handshake(idevice *device, lockdownd_client **client, const char *label)
{
    (void)label;
    if (!device || !client) return LOCKDOWN_E_INVALID_ARG;
    *client = NULL;
    plist_t list = devices_load();
    plist_t found = find_normal(list, device->udid);
    int result = !found ? LOCKDOWN_E_MUX_ERROR
        : device_is(found, "Trust", "Trusted") ? 0
        : device_is(found, "Trust", "Pending") ? LOCKDOWN_E_PAIRING_DIALOG_RESPONSE_PENDING
        : device_is(found, "Trust", "Denied") ? LOCKDOWN_E_USER_DENIED_PAIRING
        : device_is(found, "Trust", "Locked") ? LOCKDOWN_E_PASSWORD_PROTECTED
        : LOCKDOWN_E_NO_RUNNING_SESSION;
    plist_free(list);
    if (result == 0) {
        *client = calloc(1, sizeof **client);
        (*client)->udid = strdup(device->udid);
    }
    return result;
}

int lockdownd_client_free(lockdownd_client *client)
{
    if (!client) return LOCKDOWN_E_INVALID_ARG;
    free(client->udid);
    free(client);
    return 0;
}

int lockdownd_get_value(lockdownd_client *client, const char *domain, const char *key, plist_t *value)
{
    if (!client || !value) return LOCKDOWN_E_INVALID_ARG;
    *value = NULL;
    plist_t list = devices_load();
    plist_t device = find_normal(list, client->udid);
    plist_t node = !device ? NULL
        : domain ? plist_dict_get_item(plist_dict_get_item(device, "Domains"), domain)
        : plist_dict_get_item(device, "Lockdown");
    if (node && key) node = plist_dict_get_item(node, key);
    if (node) *value = plist_copy(node);
    plist_free(list);
    return !device ? LOCKDOWN_E_MUX_ERROR : node ? 0 : LOCKDOWN_E_UNKNOWN_ERROR;
}

int lockdownd_enter_recovery(lockdownd_client *client)
{
    if (!client) return LOCKDOWN_E_INVALID_ARG;
    int lock = devices_lock();
    plist_t list = devices_load();
    plist_t device = find_normal(list, client->udid);
    int result = !device ? LOCKDOWN_E_MUX_ERROR : 0;
    if (device) {
        plist_dict_set_item(device, "Mode", plist_new_string("Recovery"));
        if (devices_save(list) != 0) result = LOCKDOWN_E_UNKNOWN_ERROR;
    }
    plist_free(list);
    devices_unlock(lock);
    return result;
}

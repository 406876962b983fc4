/* Stand-in support shared by libimobiledevice-1.0.dll and libirecovery-1.0.dll: the simulated
 * devices of devices.plist (its format is described in devices.c) and the watcher thread that
 * reports their changes. Not part of any real library. */
#ifndef DEVICES_H
#define DEVICES_H

#include <plist/plist.h>

/* The file's list of devices, read now; an empty array when the file is missing or unreadable. */
plist_t devices_load(void);
/* Writes the list back to the file atomically; 0 on success. */
int devices_save(plist_t list);
/* Serializes read-modify-write cycles on the file, across threads and processes. */
int devices_lock(void);
void devices_unlock(int fd);

/* The string value of a device's key, or "" when it has none. */
const char *device_string(plist_t device, const char *key);
int device_is(plist_t device, const char *key, const char *value);

/* A thread that watches the devices through snapshot, a dict from a key to a value, taken first
 * when it starts and again every 100 ms. After each snapshot it calls report for every key that
 * went (after NULL), then for every key now there (before NULL when it came), passing on callback
 * and user_data, until watcher_stop. */
typedef struct watcher watcher;
typedef void (*watcher_callback)(void);
typedef void (*watcher_report)(const char *key, plist_t before, plist_t after, watcher_callback callback, void *user_data);
watcher *watcher_start(plist_t (*snapshot)(void), watcher_report report, watcher_callback callback, void *user_data);
/* Returns at once, even while report is blocked in a callback: the thread ends on its own. */
void watcher_stop(watcher *w);

#endif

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

/* A thread that calls poll(state) every 100 ms until watcher_stop; poll sees the stop flag
 * through watcher_stopped and the watcher frees state with free_state when it ends. */
typedef struct watcher watcher;
watcher *watcher_start(void (*poll)(watcher *, void *), void (*free_state)(void *), void *state);
/* Returns at once, even while poll is blocked in a callback: the thread ends on its own. */
void watcher_stop(watcher *w);
int watcher_stopped(watcher *w);

#endif

/* Stand-in support shared by libimobiledevice-1.0.dll and libirecovery-1.0.dll: the simulated
 * devices. Not part of any real library.
 *
 * devices.plist lies in the folder of the stand-in libraries. It is an XML plist whose root is an
 * array with one dict per attached device:
 *   Mode      string  USB mode: Normal, Recovery, DFU, WTF or PortDFU.
 *   UDID      string  the device's UDID in Normal mode.
 *   Trust     string  Trusted, Pending (the Trust dialog is up), Denied, Locked or Unpaired.
 *   Lockdown  dict    the top-level values that lockdownd answers (ProductType, SerialNumber,
 *                     UniqueChipID, ProductVersion, ...).
 *   Domains   dict    lockdownd's domains by name, each a dict of values, e.g.
 *                     com.apple.disk_usage and com.apple.mobile.battery.
 *   SerialString string the USB serial string in Recovery, DFU, WTF and PortDFU modes, e.g.
 *                     "CPID:8015 CPRV:11 CPFM:03 SCEP:01 BDID:02 ECID:001A2B3C4D5E6F70 IBFL:3C
 *                     SRNM:[F17XXXXX] SRTG:[iBoot-4076.60.7~268] PWND:[checkm8]".
 *   ApNonce, SepNonce data  the nonces reported in those modes.
 *   NVRAM     dict    the saved boot environment: strings such as build-version and auto-boot.
 *   Received  array   what the device received in Recovery, one string each:
 *                     "file: NAME (SIZE bytes)", "command: TEXT" or "command: TEXT (bRequest N)".
 * A user writes the file to attach, detach or change devices; the devices write their own changes
 * back (entering Recovery, saved NVRAM, reboots, what they received). */
#define _GNU_SOURCE
#include "devices.h"

#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

static const char *devices_path(void)
{
    static char path[PATH_MAX];
    if (!path[0]) {
        Dl_info info;
        const char *self = dladdr((void *)devices_path, &info) && info.dli_fname ? info.dli_fname : "./x";
        const char *slash = strrchr(self, '/');
        int dir = slash ? (int)(slash - self) : 1;
        snprintf(path, sizeof path, "%.*s/devices.plist", dir, slash ? self : ".");
    }
    return path;
}

plist_t devices_load(void)
{
    plist_t list = NULL;
    FILE *file = fopen(devices_path(), "rb");
    if (file) {
        char *text = NULL;
        size_t size = 0;
        FILE *buffer = open_memstream(&text, &size);
        char chunk[4096];
        size_t n;
        while ((n = fread(chunk, 1, sizeof chunk, file)) > 0) fwrite(chunk, 1, n, buffer);
        fclose(buffer);
        fclose(file);
        if (size > 0) plist_from_xml(text, (uint32_t)size, &list);
        free(text);
    }
    if (list && plist_get_node_type(list) != PLIST_ARRAY) {
        plist_free(list);
        list = NULL;
    }
    return list ? list : plist_new_array();
}

int devices_save(plist_t list)
{
    char *xml = NULL;
    uint32_t length = 0;
    char temp[PATH_MAX + 16];
    snprintf(temp, sizeof temp, "%s.%d", devices_path(), (int)getpid());
    plist_to_xml(list, &xml, &length);
    FILE *file = fopen(temp, "wb");
    int ok = file && fwrite(xml, 1, length, file) == length;
    if (file && fclose(file) != 0) ok = 0;
    free(xml);
    return ok && rename(temp, devices_path()) == 0 ? 0 : -1;
}

int devices_lock(void)
{
    char path[PATH_MAX + 8];
    snprintf(path, sizeof path, "%s.lock", devices_path());
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0644);
    if (fd >= 0) flock(fd, LOCK_EX);
    return fd;
}

void devices_unlock(int fd)
{
    if (fd >= 0) close(fd);
}

const char *device_string(plist_t device, const char *key)
{
    plist_t node = plist_dict_get_item(device, key);
    const char *value = node && plist_get_node_type(node) == PLIST_STRING ? plist_get_string_ptr(node, NULL) : NULL;
    return value ? value : "";
}

int device_is(plist_t device, const char *key, const char *value)
{
    return strcasecmp(device_string(device, key), value) == 0;
}

struct watcher {
    pthread_t thread;
    atomic_int stop;
    plist_t (*snapshot)(void);
    watcher_report report;
    watcher_callback callback;
    void *user_data;
    plist_t first;
};

static void report_changes(watcher *w, plist_t seen, plist_t now)
{
    plist_dict_iter it = NULL;
    char *key = NULL;
    plist_t value = NULL;
    plist_dict_new_iter(seen, &it);
    for (plist_dict_next_item(seen, it, &key, &value); key; free(key), plist_dict_next_item(seen, it, &key, &value))
        if (!plist_dict_get_item(now, key) && !atomic_load(&w->stop)) w->report(key, value, NULL, w->callback, w->user_data);
    free(it);
    it = NULL;
    plist_dict_new_iter(now, &it);
    for (plist_dict_next_item(now, it, &key, &value); key; free(key), plist_dict_next_item(now, it, &key, &value))
        if (!atomic_load(&w->stop)) w->report(key, plist_dict_get_item(seen, key), value, w->callback, w->user_data);
    free(it);
}

static void *watch(void *argument)
{
    watcher *w = argument;
    plist_t seen = plist_new_dict();
    plist_t now = w->first;
    while (!atomic_load(&w->stop)) {
        report_changes(w, seen, now);
        plist_free(seen);
        seen = now;
        usleep(100 * 1000);
        now = w->snapshot();
    }
    plist_free(seen);
    plist_free(now);
    free(w);
    return NULL;
}

watcher *watcher_start(plist_t (*snapshot)(void), watcher_report report, watcher_callback callback, void *user_data)
{
    watcher *w = calloc(1, sizeof *w);
    w->snapshot = snapshot;
    w->report = report;
    w->callback = callback;
    w->user_data = user_data;
    w->first = snapshot();
    if (pthread_create(&w->thread, NULL, watch, w) != 0) {
        plist_free(w->first);
        free(w);
        return NULL;
    }
    pthread_detach(w->thread);
    return w;
}

void watcher_stop(watcher *w)
{
    atomic_store(&w->stop, 1);
}

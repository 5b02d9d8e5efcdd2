/* Stand-in for Windows' advapi32.dll, the three calls that RegistryWatcher makes, over Mono's registry
   folders: HKEY_LOCAL_MACHINE is $MONO_REGISTRY_PATH/LocalMachine (else /etc/mono/registry/LocalMachine),
   a key the folder of its lower-cased path. A change is a file written, created, moved or deleted in
   the key's folder (with watchSubtree, in its subfolders too). The build makes libadvapi32.so of it. */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

#define HKEY_LOCAL_MACHINE ((intptr_t)(int32_t)0x80000002)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOTIFY_FAILED 1

/* The handle of an open key is the path of its folder. */
int RegOpenKeyEx(intptr_t hKey, const char *subKey, uint32_t options, uint32_t samDesired, char **hkResult)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    struct stat status;
    char *path;
    int start;

    if (hKey != HKEY_LOCAL_MACHINE)
        return ERROR_INVALID_HANDLE;
    path = malloc(PATH_MAX);
    start = snprintf(path, PATH_MAX, "%s/LocalMachine/", root ? root : "/etc/mono/registry");
    snprintf(path + start, PATH_MAX - start, "%s", subKey);
    for (char *c = path + start; *c; c++)
        *c = *c == '\\' ? '/' : tolower((unsigned char)*c);
    if (stat(path, &status) != 0 || !S_ISDIR(status.st_mode))
    {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    *hkResult = path;
    return 0;
}

static void watch(int fd, const char *path, int subtree)
{
    char child[PATH_MAX];
    struct dirent *entry;
    DIR *folder;

    inotify_add_watch(fd, path, IN_CLOSE_WRITE | IN_MODIFY | IN_CREATE | IN_MOVED_FROM | IN_MOVED_TO | IN_DELETE);
    if (!subtree || (folder = opendir(path)) == NULL)
        return;
    while ((entry = readdir(folder)) != NULL)
    {
        if (entry->d_type != DT_DIR || entry->d_name[0] == '.')
            continue;
        snprintf(child, sizeof child, "%s/%s", path, entry->d_name);
        watch(fd, child, subtree);
    }
    closedir(folder);
}

/* Synchronous only: blocks until the next change. */
int RegNotifyChangeKeyValue(char *hKey, int watchSubtree, uint32_t notifyFilter, intptr_t hEvent, int isAsynchronous)
{
    char events[4096];
    ssize_t length;
    int fd = inotify_init1(IN_CLOEXEC);

    if (fd < 0)
        return ERROR_NOTIFY_FAILED;
    watch(fd, hKey, watchSubtree);
    length = read(fd, events, sizeof events);
    close(fd);
    return length > 0 ? 0 : ERROR_NOTIFY_FAILED;
}

int RegCloseKey(char *hKey)
{
    free(hKey);
    return 0;
}

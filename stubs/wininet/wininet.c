/* Stand-in for WinINet's URL cache (wininet.dll), built as libwininet.so: the seven entry points
 * that SPVSExtension's DeleteIECache declares. The cache is the folder that the WININET_CACHE
 * environment variable names; each file in it is one cache entry, and its first line is the URL
 * the entry was fetched from. The cache holds no groups, so no group handle is ever handed out
 * and each one passed in is invalid. As WinINet does, a call that fails
 * returns FALSE or NULL and leaves the error in the last error, which under Mono is errno. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

typedef uint32_t DWORD;

typedef struct {
    DWORD dwLowDateTime;
    DWORD dwHighDateTime;
} FILETIME;

typedef struct {
    DWORD dwStructSize;
    char *lpszSourceUrlName;
    char *lpszLocalFileName;
    DWORD CacheEntryType;
    DWORD dwUseCount;
    DWORD dwHitRate;
    DWORD dwSizeLow;
    DWORD dwSizeHigh;
    FILETIME LastModifiedTime;
    FILETIME ExpireTime;
    FILETIME LastAccessTime;
    FILETIME LastSyncTime;
    char *lpHeaderInfo;
    DWORD dwHeaderInfoSize;
    char *lpszFileExtension;
    union {
        DWORD dwReserved;
        DWORD dwExemptDelta;
    };
} INTERNET_CACHE_ENTRY_INFOA;

/* An enumeration of the cache: the paths of the entries when it began, and the next one. */
typedef struct {
    char **paths;
    size_t count;
    size_t next;
} Find;

static int compare(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static Find *list_entries(void)
{
    Find *find = calloc(1, sizeof *find);
    const char *folder = getenv("WININET_CACHE");
    DIR *dir = folder ? opendir(folder) : NULL;
    struct dirent *file;
    while (dir && (file = readdir(dir)) != NULL) {
        if (file->d_type != DT_REG)
            continue;
        find->paths = realloc(find->paths, (find->count + 1) * sizeof *find->paths);
        find->paths[find->count] = malloc(strlen(folder) + strlen(file->d_name) + 2);
        sprintf(find->paths[find->count++], "%s/%s", folder, file->d_name);
    }
    if (dir)
        closedir(dir);
    qsort(find->paths, find->count, sizeof *find->paths, compare);
    return find;
}

static void free_entries(Find *find)
{
    for (size_t i = 0; i < find->count; i++)
        free(find->paths[i]);
    free(find->paths);
    free(find);
}

static void read_url(const char *path, char *url, size_t size)
{
    FILE *entry = fopen(path, "r");
    url[0] = '\0';
    if (entry) {
        if (fgets(url, (int)size, entry))
            url[strcspn(url, "\r\n")] = '\0';
        fclose(entry);
    }
}

/* Copies the next entry into the caller's buffer: the structure, then its two strings. A buffer
 * too small gets the size it needs, and the same entry comes on the next call. */
static int next_entry(Find *find, INTERNET_CACHE_ENTRY_INFOA *info, DWORD *size)
{
    char url[4096];
    const char *path = find->paths[find->next];
    read_url(path, url, sizeof url);
    size_t needed = sizeof *info + strlen(url) + 1 + strlen(path) + 1;
    if (info == NULL || *size < needed) {
        *size = (DWORD)needed;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(info, 0, sizeof *info);
    info->dwStructSize = sizeof *info;
    info->lpszSourceUrlName = strcpy((char *)(info + 1), url);
    info->lpszLocalFileName = strcpy(info->lpszSourceUrlName + strlen(url) + 1, path);
    find->next++;
    return 1;
}

void *FindFirstUrlCacheEntryA(const char *pattern, INTERNET_CACHE_ENTRY_INFOA *info, DWORD *size)
{
    Find *find = list_entries();
    if (find->count == 0) {
        free_entries(find);
        errno = ERROR_NO_MORE_ITEMS;
        return NULL;
    }
    if (!next_entry(find, info, size)) {
        free_entries(find);
        return NULL;
    }
    return find;
}

int FindNextUrlCacheEntryA(void *handle, INTERNET_CACHE_ENTRY_INFOA *info, DWORD *size)
{
    Find *find = handle;
    if (find->next == find->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    return next_entry(find, info, size);
}

/* Ends an enumeration of the cache entries. */
int FindCloseUrlCache(void *handle)
{
    if (handle == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free_entries(handle);
    return 1;
}

int DeleteUrlCacheEntryA(const char *url)
{
    char entry_url[4096];
    int deleted = 0;
    Find *find = list_entries();
    for (size_t i = 0; i < find->count && !deleted; i++) {
        read_url(find->paths[i], entry_url, sizeof entry_url);
        deleted = strcmp(url, entry_url) == 0 && remove(find->paths[i]) == 0;
    }
    free_entries(find);
    if (!deleted)
        errno = ERROR_FILE_NOT_FOUND;
    return deleted;
}

void *FindFirstUrlCacheGroup(DWORD flags, DWORD filter, void *search_condition, DWORD search_condition_size,
                             int64_t *group_id, void *reserved)
{
    errno = ERROR_NO_MORE_ITEMS;
    return NULL;
}

int FindNextUrlCacheGroup(void *handle, int64_t *group_id, void *reserved)
{
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int DeleteUrlCacheGroup(int64_t group_id, DWORD flags, void *reserved)
{
    errno = ERROR_FILE_NOT_FOUND;
    return 0;
}

/* Stand-in for Windows' kernel32 on Linux, not the real one: only the calls that
   src/subversion.cs makes, done over dlopen/dlsym/dlclose/dlerror. The build compiles
   it to libkernel32.so beside the programs that run the library. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_MR_MID_NOT_FOUND 317

static __thread uint32_t last_error;
static __thread char last_text[1024]; /* what the failing call said, for last_error */
static char dll_directory[4096];

static void fail(uint32_t code, const char *text) {
    last_error = code;
    strncpy(last_text, text ? text : "", sizeof last_text - 1);
}

static int to_utf8(const uint16_t *s, char *out, size_t size) {
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        int k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        if (n + k + 2 > size) return 0;
        out[n++] = k ? (0xFF << (7 - k) & 0xFF) | c >> 6 * k : c;
        while (k--) out[n++] = 0x80 | (c >> 6 * k & 0x3F);
    }
    out[n] = 0;
    return 1;
}

static size_t to_utf16(const unsigned char *s, uint16_t *out) {
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= k ? 0x3F >> k : 0x7F;
        while (k-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            out[n++] = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = c;
    }
    out[n] = 0;
    return n;
}

int SetDllDirectoryW(const uint16_t *path) {
    if (path == NULL) {
        dll_directory[0] = 0;
    } else if (!to_utf8(path, dll_directory, sizeof dll_directory)) {
        dll_directory[0] = 0;
        fail(ERROR_FILENAME_EXCED_RANGE, strerror(ENAMETOOLONG));
        return 0;
    }
    return 1;
}

void *LoadLibraryW(const uint16_t *name) {
    char file[4096], path[8192];
    if (!to_utf8(name, file, sizeof file)) {
        fail(ERROR_FILENAME_EXCED_RANGE, strerror(ENAMETOOLONG));
        return NULL;
    }
    int in_directory = dll_directory[0] && strchr(file, '/') == NULL;
    if (in_directory) snprintf(path, sizeof path, "%s/%s", dll_directory, file);
    void *handle = dlopen(in_directory ? path : file, RTLD_NOW | RTLD_LOCAL);
    if (handle == NULL) fail(ERROR_MOD_NOT_FOUND, dlerror());
    return handle;
}

void *GetProcAddress(void *module, const char *name) {
    dlerror();
    void *address = dlsym(module, name);
    if (address == NULL) fail(ERROR_PROC_NOT_FOUND, dlerror());
    return address;
}

int FreeLibrary(void *module) {
    if (dlclose(module) != 0) {
        fail(ERROR_INVALID_HANDLE, dlerror());
        return 0;
    }
    return 1;
}

uint32_t GetLastError(void) {
    return last_error;
}

/* Always allocates the buffer: FORMAT_MESSAGE_ALLOCATE_BUFFER is the library's only use. */
uint32_t FormatMessageW(uint32_t flags, const void *source, uint32_t id, uint32_t language,
                        uint16_t **buffer, uint32_t size, void *arguments) {
    size_t length = strlen(last_text);
    if (id != last_error || length == 0) {
        fail(ERROR_MR_MID_NOT_FOUND, NULL);
        return 0;
    }
    *buffer = malloc((length + 1) * sizeof(uint16_t));
    return to_utf16((const unsigned char *)last_text, *buffer);
}

void *LocalFree(void *memory) {
    free(memory);
    return NULL;
}

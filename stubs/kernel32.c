/* Stand-in for kernel32's LoadLibrary and GetProcAddress, which src/Codec/OozNative.cs calls to
 * load its embedded decoder: dlopen and dlsym. LoadLibrary receives its path as UTF-16, as
 * CharSet.Unicode marshals it. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibrary(const uint16_t *path)
{
    if (path == NULL) { errno = EINVAL; return NULL; }
    size_t length = 0;
    while (path[length]) length++;
    char *utf8 = malloc(length * 3 + 1), *out = utf8;
    if (utf8 == NULL) { errno = ENOMEM; return NULL; }
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | (c >> 6)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *out++ = (char)(0xE0 | (c >> 12)); *out++ = (char)(0x80 | ((c >> 6) & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xF0 | (c >> 18)); *out++ = (char)(0x80 | ((c >> 12) & 0x3F)); *out++ = (char)(0x80 | ((c >> 6) & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
    void *module = dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
    free(utf8);
    if (module == NULL) errno = ENOENT;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    if (module == NULL || name == NULL) { errno = EINVAL; return NULL; }
    void *address = dlsym(module, name);
    if (address == NULL) errno = ENOENT;
    return address;
}

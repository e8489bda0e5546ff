/* Stand-in for kernel32's LoadLibraryEx on Linux: WakeDecoder loads libvosk.dll from its speech
 * bundle through it. Whatever path is asked for, this loads the libvosk stand-in (libvosk.so, found
 * on LD_LIBRARY_PATH) and returns its handle, or NULL when it can't be loaded. */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags) {
    (void)path; (void)file; (void)flags;
    return dlopen("libvosk.so", RTLD_NOW | RTLD_GLOBAL);
}

void *LoadLibraryEx(const uint16_t *path, void *file, uint32_t flags) {
    return LoadLibraryExW(path, file, flags);
}

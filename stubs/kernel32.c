/* Stand-in for Windows' kernel32: LoadLibrary and FreeLibrary over dlopen and dlclose, for
   AssetUnpacker's P/Invoke. Backslashes in the path are turned into slashes. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibraryA(const char *path)
{
    char *unixPath = strdup(path);
    for (char *c = unixPath; *c; c++)
        if (*c == '\\')
            *c = '/';
    void *handle = dlopen(unixPath, RTLD_NOW | RTLD_GLOBAL);
    free(unixPath);
    return handle;
}

int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}

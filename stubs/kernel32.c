/*
 * Stand-in for Windows' kernel32.dll, which is not on Linux: LoadLibrary, which
 * Utility.LoadProductLibraryDlls calls when the engine is not beside the process's executable,
 * loads the library through dlopen.
 */
#include <dlfcn.h>

__attribute__((visibility("default"))) void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW | RTLD_GLOBAL);
}

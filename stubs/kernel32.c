/* Stand-in for kernel32.dll's library loading off Windows: LoadLibraryA, GetProcAddress and
   FreeLibrary over dlopen, dlsym and dlclose. */
#include <dlfcn.h>
#include <stddef.h>

void *LoadLibraryA(const char *file)
{
	return dlopen(file, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
	return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
	return dlclose(module) == 0;
}

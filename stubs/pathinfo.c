/* Stand-in for the driver's helper DLL, built as SMCSMicroReceipt.dll in a folder of its own.
   PathInfo gives a printer's folder, the helper's folder plus the printer's name: it sets *needed
   to that length plus the terminator, and fills path when size allows. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

unsigned PathInfo(const char *printer, char *path, unsigned size, unsigned *needed)
{
	Dl_info self;
	if (!dladdr((void *)PathInfo, &self))
		return 0;
	const char *slash = strrchr(self.dli_fname, '/');
	int folder = slash ? (int)(slash - self.dli_fname + 1) : 0;
	*needed = folder + strlen(printer) + 1;
	if (path == NULL || size < *needed)
		return 0;
	snprintf(path, size, "%.*s%s", folder, self.dli_fname, printer);
	return 1;
}

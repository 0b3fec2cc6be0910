/* Stand-in for winspool.drv off Windows: OpenPrinterW, GetPrinterW at level 2 and ClosePrinter
   over libcups. Strings are UTF-8, as Mono marshals CharSet.Auto off Windows. The handle is the
   printer's CUPS destination. */
#include <cups/cups.h>
#include <string.h>

/* PRINTER_INFO_2, laid out as the library's struct. */
typedef struct {
	char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
	void *pDevMode;
	char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
	void *pSecurityDescriptor;
	unsigned Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

int OpenPrinterW(const char *name, void **handle, void *defaults)
{
	*handle = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
	return *handle != NULL;
}

/* pDriverName is the queue's printer-make-and-model; the other strings are left empty. */
int GetPrinterW(void *handle, int level, unsigned char *buffer, int size, int *needed)
{
	cups_dest_t *dest = handle;
	const char *model = cupsGetOption("printer-make-and-model", dest->num_options, dest->options);
	if (model == NULL)
		model = "";
	size_t name = strlen(dest->name) + 1, driver = strlen(model) + 1;
	*needed = (int)(sizeof(PRINTER_INFO_2) + name + driver);
	if (level != 2 || buffer == NULL || size < *needed)
		return 0;
	PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)buffer;
	memset(info, 0, sizeof *info);
	info->pPrinterName = memcpy(buffer + sizeof *info, dest->name, name);
	info->pDriverName = memcpy(info->pPrinterName + name, model, driver);
	return 1;
}

int ClosePrinter(void *handle)
{
	cupsFreeDests(1, handle);
	return 1;
}

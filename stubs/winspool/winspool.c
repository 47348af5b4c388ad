/* Stand-in for Windows' winspool.drv under Mono: the calls DriverPrint.Raw makes (OpenPrinterW,
 * StartDocPrinterW, StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter, ClosePrinter),
 * submitting the bytes as one raw job to the CUPS queue of that name. */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { char name[512]; int job; } printer;
typedef struct { const uint16_t *doc_name, *output_file, *datatype; } doc_info_1;

/* Mono hands CharSet.Unicode strings over as UTF-16; CUPS takes UTF-8. */
static void utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        unsigned c = *w;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, printer **handle, void *defaults)
{
    (void)defaults;
    printer *p = calloc(1, sizeof *p);
    utf8(name, p->name, sizeof p->name);
    cups_dest_t *dests;
    int count = cupsGetDests(&dests);
    int found = cupsGetDest(p->name, NULL, count, dests) != NULL;
    cupsFreeDests(count, dests);
    if (!found) { free(p); *handle = NULL; errno = 1801; return 0; }   /* ERROR_INVALID_PRINTER_NAME */
    *handle = p;
    return 1;
}

int StartDocPrinterW(printer *p, int level, const doc_info_1 *doc)
{
    (void)level;
    char title[512];
    utf8(doc->doc_name, title, sizeof title);
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job == 0 || cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
        { errno = 5; return 0; }   /* ERROR_ACCESS_DENIED */
    return p->job;
}

int StartPagePrinter(printer *p) { (void)p; return 1; }
int EndPagePrinter(printer *p) { (void)p; return 1; }

int WritePrinter(printer *p, const char *data, int count, int *written)
{
    (void)p;
    *written = cupsWriteRequestData(CUPS_HTTP_DEFAULT, data, (size_t)count) == HTTP_STATUS_CONTINUE ? count : 0;
    return *written == count;
}

int EndDocPrinter(printer *p) { return cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK; }

int ClosePrinter(printer *p) { free(p); return 1; }

/*
 * Stand-in for the Windows spooler (winspool.drv) and printer driver (gdi32.dll): only
 * the functions that VelbeTia's Printing class imports, reached through the dllmaps of
 * VelbeTia.exe.config. A printer is a CUPS queue and its driver the queue's PPD. A device
 * context is a libgdiplus memory bitmap, whose GpGraphics* is the HDC; each page goes into
 * a PDF (cairo), handed to the queue at the end or written to the file asked for.
 * Strings come as UTF-16.
 */
#include <cups/cups.h>
#include <cups/ppd.h>
#include <cairo.h>
#include <cairo-pdf.h>
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* libgdiplus, the GDI+ under Mono's System.Drawing */
typedef struct { uint32_t version; void *callback; int suppressThread, suppressCodecs; } GdiplusStartupInput;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipGraphicsClear(void *graphics, uint32_t argb);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);
#define PixelFormat32bppRGB 0x22009

#define IDOK 1
#define DM_OUT_BUFFER 2
#define DM_IN_BUFFER 8
#define DM_ORIENTATION 0x0001
#define DM_PAPERSIZE 0x0002
#define DM_PAPERLENGTH 0x0004
#define DM_PAPERWIDTH 0x0008
#define DM_COPIES 0x0100
#define DM_PRINTQUALITY 0x0400
#define DM_COLOR 0x0800
#define DM_FORMNAME 0x10000
#define DM_MEDIATYPE 0x02000000
#define DMPAPER_LETTER 1
#define DMPAPER_USER 256
#define DC_MEDIATYPENAMES 34
#define DC_MEDIATYPES 35
#define LOGPIXELSX 88
#define LOGPIXELSY 90
#define PHYSICALWIDTH 110
#define PHYSICALHEIGHT 111
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct {
    WCHAR deviceName[32];
    uint16_t specVersion, driverVersion, size, driverExtra;
    uint32_t fields;
    int16_t orientation, paperSize, paperLength, paperWidth, scale, copies, defaultSource, printQuality;
    int16_t color, duplex, yResolution, ttOption, collate;
    WCHAR formName[32];
    uint16_t logPixels;
    uint32_t bitsPerPel, pelsWidth, pelsHeight, nup, displayFrequency, icmMethod, icmIntent;
    uint32_t mediaType, ditherType, reserved1, reserved2, panningWidth, panningHeight;
} DEVMODEW;
_Static_assert(sizeof(DEVMODEW) == 220, "public DEVMODEW");

typedef struct { int cbSize; const WCHAR *docName, *output, *datatype; int fwType; } DOCINFOW;

typedef struct { char *name; ppd_file_t *ppd; } printer_t;

typedef struct dc {
    struct dc *next;
    void *graphics, *bitmap;
    unsigned char *pixels;
    int width, height, dpi;
    double widthPt, heightPt;
    char *queue, *title, *file;
    int temp;
    cairo_surface_t *pdf;
} dc_t;

static dc_t *dcs;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static char *utf8(const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *r = malloc(3 * n + 1), *o = r;
    for (size_t i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return r;
}

/* UTF-8 into at most max - 1 UTF-16 units and a terminating zero; returns the units written. */
static size_t utf16(const char *s, WCHAR *out, size_t max)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 1 < max) {
        unsigned c = *p++;
        if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        out[n++] = c;
    }
    out[n] = 0;
    return n;
}

/* The queue's PPD, its defaults marked; NULL for a name CUPS does not know. */
static ppd_file_t *load(const char *queue)
{
    const char *file = queue ? cupsGetPPD(queue) : NULL;
    if (!file) return NULL;
    ppd_file_t *ppd = ppdOpenFile(file);
    unlink(file);
    if (ppd) ppdMarkDefaults(ppd);
    return ppd;
}

static int16_t tenths(double points) { return (int16_t)lround(points * 254 / 72); }

/* The sheet the driver prints for the devmode's paper code, as a driver does: a user size
 * held to the PPD's custom limits, Letter, or else the queue's default size. */
static void fit(ppd_file_t *ppd, DEVMODEW *dm)
{
    if (dm->paperSize == DMPAPER_USER && ppd->variable_sizes) {
        int16_t w = dm->paperWidth, l = dm->paperLength;
        int16_t wmin = tenths(ppd->custom_min[0]), wmax = tenths(ppd->custom_max[0]);
        int16_t lmin = tenths(ppd->custom_min[1]), lmax = tenths(ppd->custom_max[1]);
        dm->paperWidth = w < wmin ? wmin : w > wmax ? wmax : w;
        dm->paperLength = l < lmin ? lmin : l > lmax ? lmax : l;
    } else if (dm->paperSize == DMPAPER_LETTER) {
        dm->paperWidth = 2159;
        dm->paperLength = 2794;
    } else {
        ppd_size_t *size = ppdPageSize(ppd, NULL);
        dm->paperSize = size && !strcmp(size->name, "Letter") ? DMPAPER_LETTER : DMPAPER_USER;
        dm->paperWidth = size ? tenths(size->width) : 2159;
        dm->paperLength = size ? tenths(size->length) : 2794;
    }
    dm->fields |= DM_PAPERSIZE | DM_PAPERLENGTH | DM_PAPERWIDTH;
}

static void defaults(const char *queue, ppd_file_t *ppd, DEVMODEW *dm)
{
    memset(dm, 0, sizeof *dm);
    utf16(queue, dm->deviceName, 32);
    dm->specVersion = 0x401;
    dm->size = sizeof *dm;
    dm->fields = DM_ORIENTATION | DM_COPIES | DM_PRINTQUALITY | DM_COLOR;
    dm->orientation = 1;
    dm->copies = 1;
    dm->printQuality = 300;
    dm->color = ppd->color_device ? 2 : 1;
    dm->paperSize = 0;
    fit(ppd, dm);
    ppd_option_t *media = ppdFindOption(ppd, "MediaType");
    for (int i = 0; media && i < media->num_choices; i++)
        if (!strcmp(media->choices[i].choice, media->defchoice)) {
            dm->mediaType = DMPAPER_USER + i;
            dm->fields |= DM_MEDIATYPE;
        }
}

static void merge(DEVMODEW *dm, const DEVMODEW *in)
{
    uint32_t f = in->fields;
    if (f & DM_ORIENTATION) dm->orientation = in->orientation;
    if (f & DM_PAPERSIZE) dm->paperSize = in->paperSize;
    if (f & DM_PAPERLENGTH) dm->paperLength = in->paperLength;
    if (f & DM_PAPERWIDTH) dm->paperWidth = in->paperWidth;
    if (f & DM_COPIES) dm->copies = in->copies;
    if (f & DM_PRINTQUALITY) dm->printQuality = in->printQuality;
    if (f & DM_COLOR) dm->color = in->color;
    if (f & DM_FORMNAME) memcpy(dm->formName, in->formName, sizeof dm->formName);
    if (f & DM_MEDIATYPE) dm->mediaType = in->mediaType;
    dm->fields |= f & (DM_ORIENTATION | DM_PAPERSIZE | DM_PAPERLENGTH | DM_PAPERWIDTH | DM_COPIES
                       | DM_PRINTQUALITY | DM_COLOR | DM_FORMNAME | DM_MEDIATYPE);
}

/* ------------------------------------------------------------------ winspool.drv */

int OpenPrinter(const WCHAR *name, printer_t **printer, void *defaults)
{
    char *queue = utf8(name);
    ppd_file_t *ppd = load(queue);
    if (!ppd) {
        free(queue);
        *printer = NULL;
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *printer = malloc(sizeof **printer);
    (*printer)->name = queue;
    (*printer)->ppd = ppd;
    return 1;
}

int ClosePrinter(printer_t *printer)
{
    if (!printer) return 0;
    ppdClose(printer->ppd);
    free(printer->name);
    free(printer);
    return 1;
}

/* Mode 0 gives the size; DM_IN_PROMPT, the driver's window, answers OK with no window. */
int DocumentProperties(void *hwnd, printer_t *printer, const WCHAR *device,
                       DEVMODEW *out, const DEVMODEW *in, int mode)
{
    if (mode == 0) return sizeof(DEVMODEW);
    if (!printer) { errno = ERROR_INVALID_HANDLE; return -1; }
    DEVMODEW dm;
    defaults(printer->name, printer->ppd, &dm);
    if ((mode & DM_IN_BUFFER) && in) {
        merge(&dm, in);
        fit(printer->ppd, &dm);
    }
    if ((mode & DM_OUT_BUFFER) && out) memcpy(out, &dm, sizeof dm);
    return IDOK;
}

/* The PPD's MediaType choices: codes from 256, names in 64-WCHAR slots. */
int DeviceCapabilities(const WCHAR *device, const WCHAR *port, int capability, void *output, const DEVMODEW *dm)
{
    char *queue = utf8(device);
    ppd_file_t *ppd = load(queue);
    free(queue);
    if (!ppd) { errno = ERROR_INVALID_PRINTER_NAME; return -1; }
    int n = -1;
    if (capability == DC_MEDIATYPES || capability == DC_MEDIATYPENAMES) {
        ppd_option_t *media = ppdFindOption(ppd, "MediaType");
        n = media ? media->num_choices : 0;
        for (int i = 0; output && i < n; i++) {
            if (capability == DC_MEDIATYPES) ((uint32_t *)output)[i] = DMPAPER_USER + i;
            else {
                WCHAR *slot = (WCHAR *)output + 64 * i;
                memset(slot, 0, 64 * sizeof(WCHAR));
                utf16(media->choices[i].text, slot, 64);
            }
        }
    }
    ppdClose(ppd);
    return n;
}

/* Level 5: the queue's name, and its device URI as the port. */
int GetPrinter(printer_t *printer, int level, unsigned char *buffer, int size, int *needed)
{
    struct { WCHAR *printerName, *portName; uint32_t attributes, notSelectedTimeout, retryTimeout; } info = { 0 };
    if (!printer || level != 5) { errno = ERROR_INVALID_LEVEL; return 0; }
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, printer->name, NULL);
    const char *uri = dest ? cupsGetOption("device-uri", dest->num_options, dest->options) : NULL;
    if (!uri) uri = "";
    size_t name = strlen(printer->name) + 1, port = strlen(uri) + 1;
    *needed = sizeof info + (name + port) * sizeof(WCHAR);
    int ok = buffer && size >= *needed;
    if (ok) {
        info.printerName = (WCHAR *)(buffer + sizeof info);
        info.portName = info.printerName + name;
        utf16(printer->name, info.printerName, name);
        utf16(uri, info.portName, port);
        memcpy(buffer, &info, sizeof info);
    } else errno = ERROR_INSUFFICIENT_BUFFER;
    cupsFreeDests(dest ? 1 : 0, dest);
    return ok;
}

/* ------------------------------------------------------------------ gdi32.dll */

static dc_t *find(void *hdc)
{
    pthread_mutex_lock(&lock);
    dc_t *d = dcs;
    while (d && d->graphics != hdc) d = d->next;
    pthread_mutex_unlock(&lock);
    if (!d) errno = ERROR_INVALID_HANDLE;
    return d;
}

/* The page, from the devmode, as a memory bitmap; the HDC is its GpGraphics*. */
void *CreateDC(const WCHAR *driver, const WCHAR *device, const WCHAR *output, const DEVMODEW *init)
{
    static uintptr_t token;
    char *queue = utf8(device);
    ppd_file_t *ppd = load(queue);
    if (!ppd) { free(queue); errno = ERROR_INVALID_PRINTER_NAME; return NULL; }
    DEVMODEW dm;
    defaults(queue, ppd, &dm);
    if (init) merge(&dm, init);
    fit(ppd, &dm);
    ppdClose(ppd);

    dc_t *d = calloc(1, sizeof *d);
    double w = dm.paperWidth, l = dm.paperLength;
    if (dm.orientation == 2) { w = dm.paperLength; l = dm.paperWidth; }
    d->queue = queue;
    d->dpi = dm.printQuality > 0 ? dm.printQuality : 300;
    d->widthPt = w * 72 / 254;
    d->heightPt = l * 72 / 254;
    d->width = lround(w * d->dpi / 254);
    d->height = lround(l * d->dpi / 254);
    d->pixels = calloc((size_t)d->width * 4, d->height);
    GdiplusStartupInput input = { 1, NULL, 0, 0 };
    if (!token) GdiplusStartup(&token, &input, NULL);
    GdipCreateBitmapFromScan0(d->width, d->height, d->width * 4, PixelFormat32bppRGB, d->pixels, &d->bitmap);
    GdipGetImageGraphicsContext(d->bitmap, &d->graphics);
    pthread_mutex_lock(&lock);
    d->next = dcs;
    dcs = d;
    pthread_mutex_unlock(&lock);
    return d->graphics;
}

static void drop(dc_t *d)
{
    if (!d->pdf) return;
    cairo_surface_destroy(d->pdf);
    d->pdf = NULL;
    unlink(d->file);
}

int DeleteDC(void *hdc)
{
    dc_t *d = find(hdc);
    if (!d) return 0;
    pthread_mutex_lock(&lock);
    dc_t **p = &dcs;
    while (*p != d) p = &(*p)->next;
    *p = d->next;
    pthread_mutex_unlock(&lock);
    drop(d);
    GdipDeleteGraphics(d->graphics);
    GdipDisposeImage(d->bitmap);
    free(d->pixels);
    free(d->queue);
    free(d->title);
    free(d->file);
    free(d);
    return 1;
}

int GetDeviceCaps(void *hdc, int index)
{
    dc_t *d = find(hdc);
    if (!d) return 0;
    switch (index) {
    case LOGPIXELSX: case LOGPIXELSY: return d->dpi;
    case PHYSICALWIDTH: return d->width;
    case PHYSICALHEIGHT: return d->height;
    default: return 0;   /* PHYSICALOFFSETX/Y: borderless */
    }
}

/* A PDF at the output asked for, else in a temporary file for the queue. */
int StartDoc(void *hdc, const DOCINFOW *info)
{
    dc_t *d = find(hdc);
    if (!d) return 0;
    free(d->title);
    free(d->file);
    d->title = utf8(info->docName);
    d->temp = !info->output;
    if (d->temp) {
        char name[] = "/tmp/velbetia-XXXXXX";
        int fd = mkstemp(name);
        if (fd < 0) return 0;
        close(fd);
        d->file = strdup(name);
    } else d->file = utf8(info->output);
    d->pdf = cairo_pdf_surface_create(d->file, d->widthPt, d->heightPt);
    if (cairo_surface_status(d->pdf) != CAIRO_STATUS_SUCCESS) {
        drop(d);
        errno = EACCES;
        return 0;
    }
    return 1;
}

int StartPage(void *hdc)
{
    dc_t *d = find(hdc);
    return d && d->pdf && GdipGraphicsClear(d->graphics, 0xFFFFFFFF) == 0;
}

/* The page's pixels into the PDF, at the sheet's physical size. */
int EndPage(void *hdc)
{
    dc_t *d = find(hdc);
    if (!d || !d->pdf) return 0;
    cairo_surface_t *page = cairo_image_surface_create_for_data(d->pixels, CAIRO_FORMAT_RGB24,
                                                                d->width, d->height, d->width * 4);
    cairo_t *cr = cairo_create(d->pdf);
    cairo_scale(cr, d->widthPt / d->width, d->heightPt / d->height);
    cairo_set_source_surface(cr, page, 0, 0);
    cairo_paint(cr);
    cairo_show_page(cr);
    cairo_destroy(cr);
    cairo_surface_destroy(page);
    return cairo_surface_status(d->pdf) == CAIRO_STATUS_SUCCESS;
}

/* Closes the PDF; without an output file it goes to the queue, and the job's id comes back. */
int EndDoc(void *hdc)
{
    dc_t *d = find(hdc);
    if (!d || !d->pdf) return 0;
    cairo_surface_finish(d->pdf);
    int ok = cairo_surface_status(d->pdf) == CAIRO_STATUS_SUCCESS;
    cairo_surface_destroy(d->pdf);
    d->pdf = NULL;
    if (!d->temp) return ok;
    int job = ok ? cupsPrintFile(d->queue, d->file, d->title, 0, NULL) : 0;
    unlink(d->file);
    return job;
}

int AbortDoc(void *hdc)
{
    dc_t *d = find(hdc);
    if (!d) return 0;
    drop(d);
    return 1;
}

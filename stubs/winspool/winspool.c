/*
 * Stand-in for winspool.drv, the Windows print spooler, so that PrinterTransport's printer listing
 * and RAW printing run on Linux. Built as libwinspool.drv.so beside the test assembly, where .NET
 * looks for "winspool.drv". It exports the nine functions PrinterTransport declares, with their
 * marshalled signatures: UTF-16 strings, Win32 BOOL as int, and errno as the last error.
 *
 * The spool is the folder named by WINSPOOL_DIR. Each subfolder is a printer queue; in it, the
 * optional files "port" and "driver" hold the port and driver names, a file "no-raw" makes the
 * queue refuse the RAW datatype, and each print job is written to "job<N>". The file "default" at
 * the top names the default printer.
 */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804

typedef struct {
    char16_t *pDocName, *pOutputFile, *pDatatype;
} DOC_INFO_1;

/* PrinterTransport.PRINTER_INFO_2: thirteen pointers, then eight 32-bit fields. */
typedef struct {
    char16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment,
        *pLocation;
    void *pDevMode;
    char16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct {
    char queue[PATH_MAX];
    FILE *job;
} HANDLE_T;

static int fail(int code) { errno = code; return 0; }

static const char *spool(void) { return getenv("WINSPOOL_DIR"); }

/* UTF-16 to UTF-8; false when it does not fit. */
static int to_utf8(const char16_t *s, char *out, size_t size) {
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        char b[4];
        int len;
        if (c < 0x80) { b[0] = (char)c; len = 1; }
        else if (c < 0x800) { b[0] = (char)(0xC0 | c >> 6); b[1] = (char)(0x80 | (c & 0x3F)); len = 2; }
        else if (c < 0x10000) {
            b[0] = (char)(0xE0 | c >> 12); b[1] = (char)(0x80 | (c >> 6 & 0x3F));
            b[2] = (char)(0x80 | (c & 0x3F)); len = 3;
        } else {
            b[0] = (char)(0xF0 | c >> 18); b[1] = (char)(0x80 | (c >> 12 & 0x3F));
            b[2] = (char)(0x80 | (c >> 6 & 0x3F)); b[3] = (char)(0x80 | (c & 0x3F)); len = 4;
        }
        if (n + len >= size) return 0;
        memcpy(out + n, b, len);
        n += len;
    }
    out[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16 into out (when not NULL); returns the count of char16_t with the terminator. */
static size_t to_utf16(const char *s, char16_t *out) {
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = (char16_t)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (char16_t)(0xDC00 + (c & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (char16_t)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* The queue folder of a printer name; false when the name cannot be a queue or none exists. */
static int queue_path(const char16_t *name, char *path) {
    char utf8[1024];
    struct stat st;
    if (!spool() || !name || !to_utf8(name, utf8, sizeof utf8) || !*utf8 || strchr(utf8, '/')
        || !strcmp(utf8, ".") || !strcmp(utf8, ".."))
        return 0;
    snprintf(path, PATH_MAX, "%s/%s", spool(), utf8);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* First line of a small text file, or "" when there is none. */
static void read_line(const char *path, char *out, size_t size) {
    FILE *f = fopen(path, "r");
    out[0] = 0;
    if (!f) return;
    if (fgets(out, (int)size, f)) out[strcspn(out, "\r\n")] = 0;
    fclose(f);
}

int OpenPrinter(const char16_t *pPrinterName, void **phPrinter, void *pDefault) {
    (void)pDefault;
    char path[PATH_MAX];
    if (!queue_path(pPrinterName, path)) return fail(ERROR_INVALID_PRINTER_NAME);
    HANDLE_T *h = calloc(1, sizeof *h);
    strcpy(h->queue, path);
    *phPrinter = h;
    return 1;
}

int ClosePrinter(HANDLE_T *h) {
    if (!h) return fail(ERROR_INVALID_HANDLE);
    if (h->job) fclose(h->job);
    free(h);
    return 1;
}

int StartDocPrinter(HANDLE_T *h, int level, const DOC_INFO_1 *di) {
    char path[PATH_MAX + 16], type[16];
    struct stat st;
    if (!h || h->job) return fail(ERROR_INVALID_HANDLE);
    if (level != 1) return fail(ERROR_INVALID_LEVEL);
    snprintf(path, sizeof path, "%s/no-raw", h->queue);
    if (!di->pDatatype || !to_utf8(di->pDatatype, type, sizeof type) || strcmp(type, "RAW")
        || stat(path, &st) == 0)
        return fail(ERROR_INVALID_DATATYPE);
    for (int id = 1; id < 1000000; id++) {
        snprintf(path, sizeof path, "%s/job%d", h->queue, id);
        if (stat(path, &st) == 0) continue;
        if (!(h->job = fopen(path, "wb"))) return fail(errno);
        return id;
    }
    return fail(ERROR_INSUFFICIENT_BUFFER);
}

int StartPagePrinter(HANDLE_T *h) { return h && h->job ? 1 : fail(ERROR_INVALID_HANDLE); }

int EndPagePrinter(HANDLE_T *h) { return h && h->job ? 1 : fail(ERROR_INVALID_HANDLE); }

int WritePrinter(HANDLE_T *h, const void *pBytes, int dwCount, int *dwWritten) {
    *dwWritten = 0;
    if (!h || !h->job) return fail(ERROR_INVALID_HANDLE);
    *dwWritten = (int)fwrite(pBytes, 1, (size_t)dwCount, h->job);
    return *dwWritten == dwCount ? 1 : fail(errno);
}

int EndDocPrinter(HANDLE_T *h) {
    if (!h || !h->job) return fail(ERROR_INVALID_HANDLE);
    int ok = fclose(h->job) == 0;
    h->job = NULL;
    return ok ? 1 : fail(errno);
}

int GetDefaultPrinter(char16_t *pszBuffer, int *pcchBuffer) {
    char path[PATH_MAX], name[1024];
    if (!spool()) return fail(ERROR_FILE_NOT_FOUND);
    snprintf(path, sizeof path, "%s/default", spool());
    read_line(path, name, sizeof name);
    if (!*name) return fail(ERROR_FILE_NOT_FOUND);
    int needed = (int)to_utf16(name, NULL);
    if (!pszBuffer || *pcchBuffer < needed) {
        *pcchBuffer = needed;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    to_utf16(name, pszBuffer);
    *pcchBuffer = needed;
    return 1;
}

static int is_queue(const struct dirent *e) {
    char path[PATH_MAX];
    struct stat st;
    if (e->d_name[0] == '.') return 0;
    snprintf(path, sizeof path, "%s/%s", spool(), e->d_name);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

int EnumPrinters(int flags, const char16_t *name, int level, unsigned char *pPrinterEnum, int cbBuf,
                 int *pcbNeeded, int *pcReturned) {
    (void)flags; (void)name;
    struct dirent **queues = NULL;
    char path[PATH_MAX + 16], port[256], driver[256];
    *pcbNeeded = *pcReturned = 0;
    if (level != 2) return fail(ERROR_INVALID_LEVEL);
    int n = spool() ? scandir(spool(), &queues, is_queue, alphasort) : 0;
    if (n < 0) n = 0;

    /* Entries first, back to back, then their strings in the same buffer. */
    size_t needed = 0;
    for (int pass = 0; pass < 2; pass++) {
        size_t at = (size_t)n * sizeof(PRINTER_INFO_2);
        for (int i = 0; i < n; i++) {
            snprintf(path, sizeof path, "%s/%s/port", spool(), queues[i]->d_name);
            read_line(path, port, sizeof port);
            snprintf(path, sizeof path, "%s/%s/driver", spool(), queues[i]->d_name);
            read_line(path, driver, sizeof driver);
            const char *texts[3] = { queues[i]->d_name, port, driver };
            char16_t *at_text[3];
            for (int t = 0; t < 3; t++) {
                at_text[t] = pass ? (char16_t *)(pPrinterEnum + at) : NULL;
                at += to_utf16(texts[t], at_text[t]) * sizeof(char16_t);
            }
            if (pass) {
                PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)pPrinterEnum + i;
                memset(info, 0, sizeof *info);
                info->pPrinterName = at_text[0];
                info->pPortName = at_text[1];
                info->pDriverName = at_text[2];
            }
        }
        needed = at;
        if (!pass && (n == 0 || !pPrinterEnum || (size_t)cbBuf < needed)) break;
        if (pass) *pcReturned = n;
    }
    for (int i = 0; i < n; i++) free(queues[i]);
    free(queues);
    *pcbNeeded = (int)needed;
    if (n > 0 && *pcReturned == 0) return fail(ERROR_INSUFFICIENT_BUFFER);
    return 1;
}

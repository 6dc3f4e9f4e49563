/* Stand-in for Windows Installer (msi.dll), the host that loads the custom actions: only what the
 * installer API calls for them and the example. Handle 1 is the session; strings are UTF-16.
 * stubs/msi.targets builds it into libmsi.so, which Mono loads for "msi.dll". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define MAX_HANDLES 1024

typedef uint16_t wchar;
typedef struct { unsigned count; wchar **fields; } Record;
typedef struct Property { wchar *name, *value; struct Property *next; } Property;

static Record *records[MAX_HANDLES];
static Property *properties;
static unsigned modes;
static char *logFile;

static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wchar *wdup(const wchar *s)
{
    size_t n = wlen(s);
    wchar *d = calloc(n + 1, sizeof(wchar));
    if (n) memcpy(d, s, n * sizeof(wchar));
    return d;
}

/* Writes UTF-16 as UTF-8. */
static void wputs(const wchar *s, FILE *f)
{
    for (size_t i = 0; s && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        fputc(more ? (0xFF80 >> more) | c >> 6 * more : c, f);
        while (more--) fputc(0x80 | (c >> 6 * more & 0x3F), f);
    }
}

static Record *record(int32_t h) { return h > 1 && h < MAX_HANDLES ? records[h] : NULL; }

static Property *property(const wchar *name)
{
    Property *p = properties;
    while (p && (wlen(p->name) != wlen(name) || memcmp(p->name, name, wlen(name) * sizeof(wchar)))) p = p->next;
    return p;
}

int32_t MsiCreateRecord(uint32_t cParams)
{
    for (int h = 2; h < MAX_HANDLES; h++)
        if (!records[h]) {
            records[h] = malloc(sizeof(Record));
            records[h]->count = cParams;
            records[h]->fields = calloc(cParams + 1, sizeof(wchar *));
            return h;
        }
    return 0;
}

uint32_t MsiRecordGetFieldCount(int32_t hRecord)
{
    return record(hRecord) ? record(hRecord)->count : (uint32_t)-1;
}

uint32_t MsiRecordSetString(int32_t hRecord, uint32_t iField, const wchar *szValue)
{
    Record *r = record(hRecord);
    if (!r) return ERROR_INVALID_HANDLE;
    if (iField > r->count) return ERROR_INVALID_PARAMETER;
    free(r->fields[iField]);
    r->fields[iField] = wdup(szValue);
    return 0;
}

uint32_t MsiCloseHandle(int32_t hAny)
{
    Record *r = record(hAny);
    if (r) {
        for (unsigned i = 0; i <= r->count; i++) free(r->fields[i]);
        free(r->fields);
        free(r);
        records[hAny] = NULL;
    }
    return 0;
}

/* Writes the record's text as one line of the log: the file given to MsiEnableLog, else standard output. */
int32_t MsiProcessMessage(int32_t hInstall, uint32_t eMessageType, int32_t hRecord)
{
    FILE *f = !record(hRecord) ? NULL : logFile ? fopen(logFile, "a") : stdout;
    if (!f) return -1;
    wputs(record(hRecord)->fields[0], f);
    fputc('\n', f);
    if (f == stdout) fflush(f); else fclose(f);
    return 0;
}

uint32_t MsiEnableLog(uint32_t dwLogMode, const wchar *szLogFile, uint32_t dwLogAttributes)
{
    char *name = NULL;
    size_t size;
    if (wlen(szLogFile)) {
        FILE *f = open_memstream(&name, &size);
        wputs(szLogFile, f);
        fclose(f);
        /* A new log starts empty unless INSTALLLOGATTRIBUTES_APPEND (1) is set. */
        if (!(dwLogAttributes & 1) && (f = fopen(name, "w"))) fclose(f);
    }
    free(logFile);
    logFile = name;
    return 0;
}

uint32_t MsiSetProperty(int32_t hInstall, const wchar *szName, const wchar *szValue)
{
    Property *p = property(szName);
    if (!p) {
        p = calloc(1, sizeof(Property));
        p->name = wdup(szName);
        p->next = properties;
        properties = p;
    }
    free(p->value);
    p->value = wdup(szValue);
    return 0;
}

/* A buffer too short for the value and its terminator gets ERROR_MORE_DATA and the length needed. */
uint32_t MsiGetProperty(int32_t hInstall, const wchar *szName, wchar *szValueBuf, uint32_t *pcchValueBuf)
{
    Property *p = property(szName);
    uint32_t n = p ? wlen(p->value) : 0, room = *pcchValueBuf;
    *pcchValueBuf = n;
    if (!szValueBuf) return 0;
    if (room <= n) return ERROR_MORE_DATA;
    if (n) memcpy(szValueBuf, p->value, n * sizeof(wchar));
    szValueBuf[n] = 0;
    return 0;
}

uint32_t MsiSetMode(int32_t hInstall, uint32_t iRunMode, int32_t fState)
{
    modes = fState ? modes | 1u << iRunMode : modes & ~(1u << iRunMode);
    return 0;
}

int32_t MsiGetMode(int32_t hInstall, uint32_t iRunMode)
{
    return modes >> iRunMode & 1;
}

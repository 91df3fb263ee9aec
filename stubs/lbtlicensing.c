/*
 * Stand-in for the native licensing client library that Launcher imports (lbtlicensing),
 * and for the licence server behind it. The real library and server cannot be had here.
 *
 * - The trusted storage of borrowed licences is a plain text file named by the environment
 *   variable LBT_TRUSTED_STORAGE: one licence a line, LicenseStruct's fields in their order,
 *   separated by tabs. With no variable set the storage is empty.
 * - As a licence server it always refuses: BorrowLicense and ReturnLicense never succeed.
 *
 * Build: cc -shared -fPIC -o liblbtlicensing.so lbtlicensing.c   (Windows: lbtlicensing.dll,
 * linked with ole32).
 */
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <objbase.h>
#define EXPORT __declspec(dllexport)
/* The caller frees the strings of a LicenseStruct with CoTaskMemFree. */
#define ALLOC_STRING CoTaskMemAlloc
#else
#define EXPORT
#define ALLOC_STRING malloc
#endif

#define STORAGE_VARIABLE "LBT_TRUSTED_STORAGE"
#define FIELD_COUNT 14
#define LINE_SIZE 8192

#define RESULT_OK 0
#define RESULT_STORAGE_UNREADABLE 1
#define RESULT_LINE_UNREADABLE 2
#define RESULT_SERVER_REFUSED 3
#define RESULT_END_OF_LIST 106

/* Laid out as the managed LicenseStruct. */
typedef struct
{
    int Hybrid;
    int DeductionCount;
    int IsDisabled;
    char *ActivationId;
    char *ProductId;
    char *FulfillmentId;
    char *ExpirationDate;
    int ValidDeductionCount;
    int TrustFlags;
    char *Server;
    char *DeductionInfo;
    char *OrderId;
    char *FeatureLines;
    char *Type;
} LicenseStruct;

static char last_error[1024];
static char *statuses;

static void set_error(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof(last_error), format, args);
    va_end(args);
}

static const char *storage_path(void)
{
    const char *path = getenv(STORAGE_VARIABLE);
    return (path != NULL && *path != '\0') ? path : NULL;
}

/* Opens the storage; NULL with the last error set when it cannot be read. */
static FILE *open_storage(const char *path)
{
    FILE *file = fopen(path, "r");
    if (file == NULL)
        set_error("Cannot read the trusted storage %s: %s", path, strerror(errno));
    return file;
}

/* Reads the next licence line into line, without its line end; 0 at the end of the file.
   Blank lines are passed over. */
static int next_line(FILE *file, char *line)
{
    while (fgets(line, LINE_SIZE, file) != NULL)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] != '\0')
            return 1;
    }
    return 0;
}

/* Cuts line at its tabs into fields; returns the number of fields. */
static int split_fields(char *line, char *fields[FIELD_COUNT + 1])
{
    int count = 0;
    char *field = line;
    while (count <= FIELD_COUNT)
    {
        char *tab = strchr(field, '\t');
        fields[count++] = field;
        if (tab == NULL)
            break;
        *tab = '\0';
        field = tab + 1;
    }
    return count;
}

static int parse_int(const char *text, int *value)
{
    char *end;
    long number = strtol(text, &end, 10);
    if (*text == '\0' || *end != '\0')
        return 0;
    *value = (int)number;
    return 1;
}

static char *copy_string(const char *text)
{
    size_t size = strlen(text) + 1;
    char *copy = (char *)ALLOC_STRING(size);
    if (copy != NULL)
        memcpy(copy, text, size);
    return copy;
}

EXPORT int LibraryInit(void)
{
    const char *path = storage_path();
    last_error[0] = '\0';
    if (path != NULL)
    {
        FILE *file = open_storage(path);
        if (file == NULL)
            return RESULT_STORAGE_UNREADABLE;
        fclose(file);
    }
    return RESULT_OK;
}

EXPORT void LibraryCleanup(void)
{
    free(statuses);
    statuses = NULL;
}

EXPORT const char *GetLastErrorText(void)
{
    return last_error;
}

/* Fills license with entry index of the storage: 0 when read, 106 past the last entry. */
EXPORT int ReadBorrowedLicense(int index, LicenseStruct *license)
{
    char line[LINE_SIZE];
    char *fields[FIELD_COUNT + 1];
    const char *path = storage_path();
    FILE *file;
    int entry = 0, found = 0;

    memset(license, 0, sizeof(*license));
    if (path == NULL)
        return RESULT_END_OF_LIST;
    file = open_storage(path);
    if (file == NULL)
        return RESULT_STORAGE_UNREADABLE;
    while (!found && next_line(file, line))
        found = entry++ == index;
    fclose(file);
    if (!found)
        return RESULT_END_OF_LIST;

    if (split_fields(line, fields) != FIELD_COUNT ||
        !parse_int(fields[0], &license->Hybrid) ||
        !parse_int(fields[1], &license->DeductionCount) ||
        !parse_int(fields[2], &license->IsDisabled) ||
        !parse_int(fields[7], &license->ValidDeductionCount) ||
        !parse_int(fields[8], &license->TrustFlags))
    {
        set_error("Cannot read entry %d of the trusted storage %s: it needs %d tab-separated fields with numbers in fields 1, 2, 3, 8 and 9",
                  index + 1, path, FIELD_COUNT);
        memset(license, 0, sizeof(*license));
        return RESULT_LINE_UNREADABLE;
    }
    license->ActivationId = copy_string(fields[3]);
    license->ProductId = copy_string(fields[4]);
    license->FulfillmentId = copy_string(fields[5]);
    license->ExpirationDate = copy_string(fields[6]);
    license->Server = copy_string(fields[9]);
    license->DeductionInfo = copy_string(fields[10]);
    license->OrderId = copy_string(fields[11]);
    license->FeatureLines = copy_string(fields[12]);
    license->Type = copy_string(fields[13]);
    return RESULT_OK;
}

EXPORT int BorrowLicense(const char *server, const char *productId, const char *activationId, const char *borrowUntil)
{
    (void)activationId;
    set_error("The licence server %s refused to lend %s until %s: this stand-in lends no licences",
              server ? server : "(none)", productId ? productId : "(none)", borrowUntil ? borrowUntil : "(none)");
    return RESULT_SERVER_REFUSED;
}

EXPORT int ReturnLicense(const char *server, const char *productId, const char *fulfillmentId)
{
    (void)productId;
    set_error("The licence server %s refused the return of %s: this stand-in takes no licences back",
              server ? server : "(none)", fulfillmentId ? fulfillmentId : "(none)");
    return RESULT_SERVER_REFUSED;
}

/* Appends text to statuses. */
static void append_status(const char *text)
{
    size_t used = statuses ? strlen(statuses) : 0;
    char *grown = (char *)realloc(statuses, used + strlen(text) + 1);
    if (grown == NULL)
        return;
    strcpy(grown + used, text);
    statuses = grown;
}

/* A text of the licence file and of each borrowed licence in the storage. */
EXPORT const char *GetLicenseStatuses(const char *licFile)
{
    char line[LINE_SIZE];
    char *fields[FIELD_COUNT + 1];
    const char *path = storage_path();
    FILE *file;

    free(statuses);
    statuses = NULL;
    append_status("License file: ");
    append_status(licFile ? licFile : "none set");
    append_status("\nBorrowed licenses in trusted storage:\n");
    file = path ? fopen(path, "r") : NULL;
    if (file != NULL)
    {
        while (next_line(file, line))
        {
            if (split_fields(line, fields) != FIELD_COUNT)
            {
                append_status("  (unreadable entry)\n");
                continue;
            }
            append_status("  ");
            append_status(fields[4]);
            append_status("  fulfillment ");
            append_status(fields[5]);
            append_status("  expires ");
            append_status(fields[6]);
            append_status("\n");
        }
        fclose(file);
    }
    else
    {
        append_status("  (none)\n");
    }
    return statuses ? statuses : "";
}

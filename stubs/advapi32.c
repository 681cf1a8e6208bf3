/*
 * Stand-in for Windows Credential Manager (advapi32.dll) on Linux: CredReadW, CredWriteW and
 * CredFree for the CREDENTIALW structure with UTF-16 strings, as .NET marshals them.
 * Credentials of the current user are kept in "$XDG_DATA_HOME/advapi32-credentials" (else
 * "$HOME/.local/share/advapi32-credentials"), readable by that user alone. Each record is:
 * type, persist, then target, user name and blob, each as a byte count and its bytes.
 * The build places it as advapi32.dll.so beside ReleasePublisher.Services.dll.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;

typedef struct {
    uint32_t dwLowDateTime;
    uint32_t dwHighDateTime;
} FILETIME;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

typedef struct {
    uint32_t type, persist, target_size, user_size, blob_size;
    uint8_t *target, *user, *blob;
} Record;

static size_t wide_bytes(const WCHAR *text)
{
    size_t length = 0;
    if (text)
        while (text[length])
            length++;
    return length * sizeof(WCHAR);
}

static void store_path(char *path, size_t size, const char *suffix)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data)
        snprintf(path, size, "%s/advapi32-credentials%s", data, suffix);
    else
        snprintf(path, size, "%s/.local/share/advapi32-credentials%s", getenv("HOME") ? getenv("HOME") : ".", suffix);
}

static int read_field(FILE *file, uint32_t *size, uint8_t **bytes)
{
    if (fread(size, sizeof *size, 1, file) != 1 || *size > (1u << 24))
        return 0;
    *bytes = malloc(*size + 1);
    return *bytes && fread(*bytes, 1, *size, file) == *size;
}

static void free_records(Record *records, size_t count)
{
    for (size_t i = 0; i < count; i++) {
        free(records[i].target);
        free(records[i].user);
        free(records[i].blob);
    }
    free(records);
}

/* Loads every record; a missing file is an empty store. */
static Record *load(size_t *count)
{
    char path[4096];
    store_path(path, sizeof path, "");
    *count = 0;
    Record *records = NULL;
    FILE *file = fopen(path, "rb");
    if (!file)
        return NULL;
    for (;;) {
        Record record = {0};
        if (fread(&record.type, sizeof record.type, 1, file) != 1
            || fread(&record.persist, sizeof record.persist, 1, file) != 1
            || !read_field(file, &record.target_size, &record.target)
            || !read_field(file, &record.user_size, &record.user)
            || !read_field(file, &record.blob_size, &record.blob)) {
            free(record.target);
            free(record.user);
            free(record.blob);
            break;
        }
        Record *grown = realloc(records, (*count + 1) * sizeof *records);
        if (!grown)
            break;
        records = grown;
        records[(*count)++] = record;
    }
    fclose(file);
    return records;
}

static Record *find(Record *records, size_t count, uint32_t type, const WCHAR *target)
{
    size_t size = wide_bytes(target);
    for (size_t i = 0; i < count; i++)
        if (records[i].type == type && records[i].target_size == size && memcmp(records[i].target, target, size) == 0)
            return &records[i];
    return NULL;
}

int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    size_t count;
    Record *records = load(&count);
    Record *found = find(records, count, type, target);
    if (!found) {
        free_records(records, count);
        errno = ENOENT;
        return 0;
    }
    /* One block holds the structure, its strings and the blob, so CredFree is a single free. */
    size_t size = sizeof(CREDENTIALW) + found->target_size + found->user_size + 2 * sizeof(WCHAR) + found->blob_size;
    CREDENTIALW *result = calloc(1, size);
    if (!result) {
        free_records(records, count);
        errno = ENOMEM;
        return 0;
    }
    uint8_t *cursor = (uint8_t *)(result + 1);
    result->Type = found->type;
    result->Persist = found->persist;
    result->TargetName = (WCHAR *)cursor;
    memcpy(cursor, found->target, found->target_size);
    cursor += found->target_size + sizeof(WCHAR);
    result->UserName = (WCHAR *)cursor;
    memcpy(cursor, found->user, found->user_size);
    cursor += found->user_size + sizeof(WCHAR);
    result->CredentialBlobSize = found->blob_size;
    result->CredentialBlob = found->blob_size ? cursor : NULL;
    memcpy(cursor, found->blob, found->blob_size);
    free_records(records, count);
    *credential = result;
    return 1;
}

static int write_field(FILE *file, uint32_t size, const void *bytes)
{
    return fwrite(&size, sizeof size, 1, file) == 1 && (size == 0 || fwrite(bytes, 1, size, file) == size);
}

static int write_record(FILE *file, const Record *record)
{
    return fwrite(&record->type, sizeof record->type, 1, file) == 1
        && fwrite(&record->persist, sizeof record->persist, 1, file) == 1
        && write_field(file, record->target_size, record->target)
        && write_field(file, record->user_size, record->user)
        && write_field(file, record->blob_size, record->blob);
}

/* Replaces the record of the same type and target, or adds one; the store is rewritten whole. */
int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    (void)flags;
    if (!credential || !credential->TargetName) {
        errno = EINVAL;
        return 0;
    }
    size_t count;
    Record *records = load(&count);
    Record *existing = find(records, count, credential->Type, credential->TargetName);
    Record incoming = {
        credential->Type, credential->Persist, (uint32_t)wide_bytes(credential->TargetName),
        (uint32_t)wide_bytes(credential->UserName), credential->CredentialBlobSize,
        (uint8_t *)credential->TargetName, (uint8_t *)credential->UserName, credential->CredentialBlob,
    };

    char path[4096], temp[4096];
    store_path(path, sizeof path, "");
    store_path(temp, sizeof temp, ".tmp");
    int ok = 0;
    mode_t previous = umask(077);
    FILE *file = fopen(temp, "wb");
    umask(previous);
    if (file) {
        ok = 1;
        for (size_t i = 0; i < count && ok; i++)
            if (&records[i] != existing)
                ok = write_record(file, &records[i]);
        ok = ok && write_record(file, &incoming);
        ok = (fclose(file) == 0) && ok && rename(temp, path) == 0;
        if (!ok)
            remove(temp);
    }
    int saved = errno;
    free_records(records, count);
    errno = saved;
    return ok;
}

void CredFree(void *buffer)
{
    free(buffer);
}

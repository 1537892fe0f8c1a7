/* Stand-in for the Windows Credential Manager part of advapi32 (CredReadW, CredWriteW, CredDeleteW, CredFree)
 * for generic credentials: target name, user name and credential blob are kept in the file
 * $HOME/.advapi32-credentials, one credential a line, each field as hex of its bytes.
 * Mono loads it for DllImport("advapi32.dll") as libadvapi32.so from LD_LIBRARY_PATH. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87

typedef uint16_t WCHAR;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    unsigned char *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

typedef struct { unsigned char *data; size_t size; } field;
typedef struct { field target, user, blob; } entry;

static size_t wlen(const WCHAR *s) { size_t n = 0; if (s) while (s[n]) n++; return n * 2; }

static void store_path(char *path, size_t size) {
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.advapi32-credentials", home ? home : ".");
}

static int parse_hex(const char *hex, size_t len, field *out) {
    out->size = len / 2;
    out->data = malloc(out->size + 2);
    for (size_t i = 0; i < out->size; i++) {
        unsigned int byte;
        if (sscanf(hex + 2 * i, "%2x", &byte) != 1) return 0;
        out->data[i] = (unsigned char)byte;
    }
    out->data[out->size] = out->data[out->size + 1] = 0;
    return 1;
}

/* Reads all entries; returns their count, -1 when the store cannot be read. */
static int load(entry **entries) {
    char path[4096], line[65536];
    int count = 0;
    *entries = NULL;
    store_path(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        char *t = strtok(line, "\t\n"), *u = strtok(NULL, "\t\n"), *b = strtok(NULL, "\t\n");
        if (!t || !u) continue;
        *entries = realloc(*entries, sizeof(entry) * (count + 1));
        entry *e = &(*entries)[count];
        if (!parse_hex(t, strlen(t), &e->target) || !parse_hex(u, strlen(u), &e->user)
            || !parse_hex(b ? b : "", b ? strlen(b) : 0, &e->blob)) break;
        count++;
    }
    fclose(f);
    return count;
}

static void write_hex(FILE *f, const field *v) {
    for (size_t i = 0; i < v->size; i++) fprintf(f, "%02x", v->data[i]);
}

static int save(entry *entries, int count) {
    char path[4096];
    store_path(path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    for (int i = 0; i < count; i++) {
        write_hex(f, &entries[i].target); fputc('\t', f);
        write_hex(f, &entries[i].user); fputc('\t', f);
        write_hex(f, &entries[i].blob); fputc('\n', f);
    }
    return fclose(f) == 0;
}

static void release(entry *entries, int count) {
    for (int i = 0; i < count; i++) {
        free(entries[i].target.data); free(entries[i].user.data); free(entries[i].blob.data);
    }
    free(entries);
}

static int find(entry *entries, int count, const WCHAR *target) {
    size_t size = wlen(target);
    for (int i = 0; i < count; i++)
        if (entries[i].target.size == size && memcmp(entries[i].target.data, target, size) == 0) return i;
    return -1;
}

int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential) {
    entry *entries;
    int count = load(&entries), i = target ? find(entries, count, target) : -1;
    if (i < 0 || type != 1) { release(entries, count); errno = ERROR_NOT_FOUND; return 0; }
    entry *e = &entries[i];
    /* one block: the structure, then target, user name (each with a closing 0) and the blob */
    CREDENTIALW *c = calloc(1, sizeof(CREDENTIALW) + e->target.size + e->user.size + e->blob.size + 4);
    unsigned char *p = (unsigned char *)(c + 1);
    c->Type = 1;
    c->Persist = 2;
    c->TargetName = (WCHAR *)p; memcpy(p, e->target.data, e->target.size); p += e->target.size + 2;
    c->UserName = (WCHAR *)p; memcpy(p, e->user.data, e->user.size); p += e->user.size + 2;
    c->CredentialBlob = p; memcpy(p, e->blob.data, e->blob.size);
    c->CredentialBlobSize = (uint32_t)e->blob.size;
    *credential = c;
    release(entries, count);
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags) {
    if (!credential || !credential->TargetName || credential->Type != 1) { errno = ERROR_INVALID_PARAMETER; return 0; }
    entry *entries;
    int count = load(&entries), i = find(entries, count, credential->TargetName);
    if (i < 0) {
        entries = realloc(entries, sizeof(entry) * (count + 1));
        i = count++;
    } else {
        free(entries[i].target.data); free(entries[i].user.data); free(entries[i].blob.data);
    }
    field *fields[] = { &entries[i].target, &entries[i].user, &entries[i].blob };
    const void *sources[] = { credential->TargetName, credential->UserName, credential->CredentialBlob };
    size_t sizes[] = { wlen(credential->TargetName), wlen(credential->UserName), credential->CredentialBlobSize };
    for (int k = 0; k < 3; k++) {
        fields[k]->size = sizes[k];
        fields[k]->data = malloc(sizes[k] + 2);
        if (sizes[k]) memcpy(fields[k]->data, sources[k], sizes[k]);
    }
    int ok = save(entries, count);
    release(entries, count);
    return ok;
}

int CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags) {
    entry *entries;
    int count = load(&entries), i = target ? find(entries, count, target) : -1;
    if (i < 0 || type != 1) { release(entries, count); errno = ERROR_NOT_FOUND; return 0; }
    free(entries[i].target.data); free(entries[i].user.data); free(entries[i].blob.data);
    entries[i] = entries[count - 1];
    int ok = save(entries, count - 1);
    release(entries, count - 1);
    return ok;
}

void CredFree(void *buffer) {
    free(buffer);
}

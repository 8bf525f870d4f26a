/* Stand-in for the credential functions of Windows advapi32 (CredReadW, CredWriteW, CredDeleteW,
 * CredFree), which KkmTokenVault calls; off Windows there is no credential store. Credentials are
 * kept in one file under the user's folder: $XDG_CONFIG_HOME/advapi32/credentials, or
 * $HOME/.config/advapi32/credentials. The CREDENTIALW layout is the one the C# struct marshals
 * (sequential, natural alignment); strings are UTF-16 (uint16_t), as .NET marshals CharSet.Unicode.
 * Errors are reported through errno, which .NET reads for SetLastError=true (ERROR_NOT_FOUND 1168).
 * File line: type persist written target comment username alias blob, each string/blob "-" for
 * NULL or "+" followed by hex (4 digits a UTF-16 unit, 2 a blob byte). */
#define _GNU_SOURCE
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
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

_Static_assert(sizeof(void *) != 8 || (offsetof(CREDENTIALW, CredentialBlob) == 40 && offsetof(CREDENTIALW, UserName) == 72
               && sizeof(CREDENTIALW) == 80), "CREDENTIALW layout");

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168
#define EXPORT __attribute__((visibility("default")))

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

static WCHAR lower(WCHAR c) { return c >= 'A' && c <= 'Z' ? (WCHAR)(c + 32) : c; }

/* "-" for NULL, else "+" and the hex of n units of the given width (2 or 4 hex digits). */
static char *to_hex(const void *p, size_t n, int unit)
{
    if (!p) return strdup("-");
    char *s = malloc(2 + n * unit * 2), *o = s;
    if (!s) return NULL;
    *o++ = '+';
    for (size_t i = 0; i < n; i++)
        o += sprintf(o, unit == 2 ? "%04x" : "%02x", unit == 2 ? ((const WCHAR *)p)[i] : ((const uint8_t *)p)[i]);
    *o = 0;
    return s;
}

/* Units in a field ("-" gives -1); with out, also decodes them. */
static long from_hex(const char *f, int unit, void *out)
{
    if (f[0] != '+') return -1;
    size_t digits = unit * 2, n = strlen(f + 1) / digits;
    for (size_t i = 0; out && i < n; i++) {
        char buf[5] = {0};
        memcpy(buf, f + 1 + i * digits, digits);
        unsigned v = (unsigned)strtoul(buf, NULL, 16);
        if (unit == 2) ((WCHAR *)out)[i] = (WCHAR)v; else ((uint8_t *)out)[i] = (uint8_t)v;
    }
    return (long)n;
}

typedef struct { char *line; char *f[8]; } Entry; /* f: type persist written target comment user alias blob */

static int parse(char *line, Entry *e)
{
    e->line = line;
    char *save = NULL, *t = strtok_r(line, " \n", &save);
    for (int i = 0; i < 8; i++, t = strtok_r(NULL, " \n", &save)) {
        if (!t) return 0;
        e->f[i] = t;
    }
    return 1;
}

static int matches(const Entry *e, const WCHAR *target, uint32_t type)
{
    if (strtoul(e->f[0], NULL, 10) != type) return 0;
    long n = from_hex(e->f[3], 2, NULL);
    if (n < 0 || (size_t)n != wlen(target)) return 0;
    WCHAR *t = malloc((n + 1) * sizeof(WCHAR));
    if (!t) return 0;
    from_hex(e->f[3], 2, t);
    int same = 1;
    for (long i = 0; i < n && same; i++) same = lower(t[i]) == lower(target[i]);
    free(t);
    return same;
}

static char g_path[4096];

/* Opens (creating the folder) the lock file of the store and locks it; returns the fd or -1. */
static int lock_store(int op)
{
    const char *xdg = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    char dir[4096];
    if (xdg && *xdg) snprintf(dir, sizeof dir, "%s", xdg);
    else if (home && *home) snprintf(dir, sizeof dir, "%s/.config", home);
    else { errno = ENOENT; return -1; }
    mkdir(dir, 0700);
    strncat(dir, "/advapi32", sizeof dir - strlen(dir) - 1);
    if (mkdir(dir, 0700) != 0 && errno != EEXIST) return -1;
    snprintf(g_path, sizeof g_path, "%s/credentials", dir);
    char lock[4200];
    snprintf(lock, sizeof lock, "%s.lock", g_path);
    int fd = open(lock, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    if (fd < 0) return -1;
    if (flock(fd, op) != 0) { int e = errno; close(fd); errno = e; return -1; }
    return fd;
}

static void unlock_store(int fd) { int e = errno; close(fd); errno = e; }

static void free_lines(char **lines, size_t count)
{
    for (size_t i = 0; i < count; i++) free(lines[i]);
    free(lines);
}

/* All lines of the store (missing file: none). Returns 0 on a read failure, with nothing kept. */
static int read_lines(char ***lines, size_t *count)
{
    *lines = NULL; *count = 0;
    FILE *fp = fopen(g_path, "r");
    if (!fp) return errno == ENOENT;
    char *line = NULL; size_t cap = 0;
    while (getline(&line, &cap, fp) > 0) {
        char **grown = realloc(*lines, (*count + 1) * sizeof(char *));
        if (!grown) { free(line); fclose(fp); free_lines(*lines, *count); *lines = NULL; *count = 0; errno = ENOMEM; return 0; }
        *lines = grown;
        (*lines)[(*count)++] = line;
        line = NULL; cap = 0;
    }
    free(line);
    fclose(fp);
    return 1;
}

/* Writes every line except those matching (target, type), plus extra; through a temporary file.
 * Sets *found when a line matched. Returns 0 on failure (errno set). */
static int rewrite(char **lines, size_t count, const WCHAR *target, uint32_t type, const char *extra, int *found)
{
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.tmp", g_path);
    FILE *fp = fopen(tmp, "w");
    if (!fp) return 0;
    *found = 0;
    for (size_t i = 0; i < count; i++) {
        char *copy = strdup(lines[i]);
        Entry e;
        int skip = copy && parse(copy, &e) && matches(&e, target, type);
        free(copy);
        if (skip) { *found = 1; continue; }
        fputs(lines[i], fp);
    }
    if (extra) fputs(extra, fp);
    if (fflush(fp) != 0 || fsync(fileno(fp)) != 0) { int e = errno; fclose(fp); unlink(tmp); errno = e; return 0; }
    if (fclose(fp) != 0 || rename(tmp, g_path) != 0) { int e = errno; unlink(tmp); errno = e; return 0; }
    return 1;
}

EXPORT int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    if (!target || !credential) { errno = ERROR_INVALID_PARAMETER; return 0; }
    *credential = NULL;
    int fd = lock_store(LOCK_SH);
    if (fd < 0) return 0;
    char **lines; size_t count;
    if (!read_lines(&lines, &count)) { unlock_store(fd); return 0; }
    unlock_store(fd);
    int result = 0, err = ERROR_NOT_FOUND;
    for (size_t i = 0; i < count; i++) {
        Entry e;
        if (!parse(lines[i], &e) || !matches(&e, target, type)) continue;
        /* One block: the struct, then the strings, then the blob, so CredFree frees it at once. */
        long n[4], blob = from_hex(e.f[7], 1, NULL);
        size_t size = sizeof(CREDENTIALW) + (blob > 0 ? blob : 0);
        for (int k = 0; k < 4; k++) { n[k] = from_hex(e.f[3 + k], 2, NULL); if (n[k] >= 0) size += (n[k] + 1) * sizeof(WCHAR); }
        CREDENTIALW *c = calloc(1, size);
        if (!c) { err = ENOMEM; break; }
        char *p = (char *)(c + 1);
        WCHAR **slots[4] = { &c->TargetName, &c->Comment, &c->UserName, &c->TargetAlias };
        for (int k = 0; k < 4; k++) {
            if (n[k] < 0) continue;
            *slots[k] = (WCHAR *)p;
            from_hex(e.f[3 + k], 2, p);
            p += (n[k] + 1) * sizeof(WCHAR);
        }
        if (blob > 0) { c->CredentialBlob = (uint8_t *)p; from_hex(e.f[7], 1, p); c->CredentialBlobSize = (uint32_t)blob; }
        c->Type = type;
        c->Persist = (uint32_t)strtoul(e.f[1], NULL, 10);
        uint64_t written = strtoull(e.f[2], NULL, 10);
        c->LastWritten.dwLowDateTime = (uint32_t)written;
        c->LastWritten.dwHighDateTime = (uint32_t)(written >> 32);
        *credential = c;
        result = 1;
        break;
    }
    free_lines(lines, count);
    if (!result) errno = err;
    return result;
}

EXPORT int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    (void)flags;
    if (!credential || !credential->TargetName) { errno = ERROR_INVALID_PARAMETER; return 0; }
    const CREDENTIALW *c = credential;
    /* FILETIME: 100 ns since 1601-01-01. */
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    uint64_t written = ((uint64_t)ts.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)ts.tv_nsec / 100;
    char *f[5] = {
        to_hex(c->TargetName, wlen(c->TargetName), 2),
        to_hex(c->Comment, c->Comment ? wlen(c->Comment) : 0, 2),
        to_hex(c->UserName, c->UserName ? wlen(c->UserName) : 0, 2),
        to_hex(c->TargetAlias, c->TargetAlias ? wlen(c->TargetAlias) : 0, 2),
        to_hex(c->CredentialBlobSize ? c->CredentialBlob : NULL, c->CredentialBlobSize, 1),
    };
    char *line = NULL;
    int ok = 0;
    if (f[0] && f[1] && f[2] && f[3] && f[4]
        && asprintf(&line, "%u %u %llu %s %s %s %s %s\n", c->Type, c->Persist, (unsigned long long)written,
                    f[0], f[1], f[2], f[3], f[4]) >= 0) {
        int fd = lock_store(LOCK_EX);
        if (fd >= 0) {
            char **lines; size_t count; int found;
            ok = read_lines(&lines, &count) && rewrite(lines, count, c->TargetName, c->Type, line, &found);
            free_lines(lines, count);
            unlock_store(fd);
        }
    } else errno = ENOMEM;
    int e = errno;
    for (int k = 0; k < 5; k++) free(f[k]);
    free(line);
    errno = e;
    return ok;
}

EXPORT int CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    if (!target) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int fd = lock_store(LOCK_EX);
    if (fd < 0) return 0;
    char **lines; size_t count; int found = 0, ok;
    ok = read_lines(&lines, &count) && rewrite(lines, count, target, type, NULL, &found);
    free_lines(lines, count);
    unlock_store(fd);
    if (ok && !found) { errno = ERROR_NOT_FOUND; return 0; }
    return ok;
}

EXPORT void CredFree(void *buffer) { free(buffer); }

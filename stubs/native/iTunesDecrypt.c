/* Stand-in for the maker's native library "iTunesDecrypt" (libiTunesDecrypt.so), imported by
 * src/ZALRELIN/Device/IOS/iTunesBackup/iTunesEncryptTask.cs. It encrypts and decrypts a backup
 * folder with a password in the scheme of backupcrypt.h (the one the FakeIPhone stand-in uses), not
 * in iTunes' own format.
 * Return codes: 0 done, 1 empty password, 2 wrong password, 3 cancelled, 4 not a backup folder,
 * 5 read/write error, 6 encrypting a backup that already is encrypted. */
#include <dirent.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#include "backupcrypt.h"

#define RC_OK 0
#define RC_NO_PASSWORD 1
#define RC_WRONG_PASSWORD 2
#define RC_CANCELLED 3
#define RC_NOT_BACKUP 4
#define RC_IO 5
#define RC_ALREADY_ENCRYPTED 6

typedef void (*progress_cb_t)(double progress);

typedef struct
{
    char **names;
    size_t count, cap;
} pathlist;

static volatile int encrypt_cancelled, decode_cancelled;
static char *encrypt_log, *decode_log;

static void log_line(const char *logpath, const char *fmt, ...)
{
    char stamp[32];
    time_t now = time(NULL);
    va_list ap;
    FILE *f;

    if (!logpath)
        return;
    bc_mkparent(logpath);
    f = fopen(logpath, "a");
    if (!f)
        return;
    strftime(stamp, sizeof(stamp), "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(f, "%s ", stamp);
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static void set_log_path(char **slot, const char *path)
{
    free(*slot);
    *slot = path && *path ? strdup(path) : NULL;
}

static int add_path(pathlist *list, char *name)
{
    if (list->count == list->cap)
    {
        char **n = realloc(list->names, (list->cap = list->cap ? list->cap * 2 : 64) * sizeof(char *));
        if (!n)
        {
            free(name);
            return -1;
        }
        list->names = n;
    }
    list->names[list->count++] = name;
    return 0;
}

/* Collects the regular files under root/rel, relative to root, and creates the folders under out. */
static int collect(const char *root, const char *rel, const char *out, pathlist *list)
{
    char *dir = *rel ? bc_join(root, rel) : strdup(root);
    struct dirent **names = NULL;
    int n, i, rc = 0;

    n = dir ? scandir(dir, &names, NULL, alphasort) : -1;
    for (i = 0; i < n; i++)
    {
        const char *name = names[i]->d_name;
        char *crel, *full;
        struct stat st;

        if (rc == 0 && strcmp(name, ".") != 0 && strcmp(name, "..") != 0)
        {
            crel = *rel ? bc_join(rel, name) : strdup(name);
            full = crel ? bc_join(root, crel) : NULL;
            if (!full || lstat(full, &st) != 0)
            {
                rc = -1;
                free(crel);
            }
            else if (S_ISDIR(st.st_mode))
            {
                char *cout = bc_join(out, crel);
                rc = (cout && bc_mkdirs(cout) == BC_OK) ? collect(root, crel, out, list) : -1;
                free(cout);
                free(crel);
            }
            else if (S_ISREG(st.st_mode))
            {
                rc = add_path(list, crel);
            }
            else
            {
                free(crel);
            }
            free(full);
        }
        free(names[i]);
    }
    free(names);
    free(dir);
    return n < 0 ? -1 : rc;
}

static int convert(const char *password, const char *src, const char *out, progress_cb_t progress, int encrypt)
{
    const char *logpath = encrypt ? encrypt_log : decode_log;
    volatile int *cancelled = encrypt ? &encrypt_cancelled : &decode_cancelled;
    pathlist list = { NULL, 0, 0 };
    struct stat st;
    char *manifest = NULL;
    int rc = RC_OK;
    size_t i;

    __atomic_store_n(cancelled, 0, __ATOMIC_SEQ_CST);
    if (!password || !*password)
    {
        log_line(logpath, "%s: no password", encrypt ? "encrypt" : "decrypt");
        return RC_NO_PASSWORD;
    }
    if (!src || !out || stat(src, &st) != 0 || !S_ISDIR(st.st_mode)
        || !(manifest = bc_join(src, "Manifest.plist")) || access(manifest, R_OK) != 0)
    {
        log_line(logpath, "%s: %s is not a backup folder", encrypt ? "encrypt" : "decrypt", src ? src : "(null)");
        free(manifest);
        return RC_NOT_BACKUP;
    }
    if (encrypt && bc_plist_get_encrypted(manifest) == 1)
    {
        log_line(logpath, "encrypt: %s is already encrypted", src);
        free(manifest);
        return RC_ALREADY_ENCRYPTED;
    }
    free(manifest);
    log_line(logpath, "%s %s -> %s", encrypt ? "encrypt" : "decrypt", src, out);
    if (bc_mkdirs(out) != BC_OK || collect(src, "", out, &list) != 0)
    {
        log_line(logpath, "cannot list %s or create %s: %s", src, out, strerror(errno));
        rc = RC_IO;
    }
    for (i = 0; rc == RC_OK && i < list.count; i++)
    {
        char *from = bc_join(src, list.names[i]);
        char *to = bc_join(out, list.names[i]);
        int r;

        if (__atomic_load_n(cancelled, __ATOMIC_SEQ_CST))
        {
            log_line(logpath, "cancelled after %zu of %zu files", i, list.count);
            rc = RC_CANCELLED;
        }
        else
        {
            if (!from || !to)
                r = BC_IOERR;
            else if (bc_is_plain_name(list.names[i]))
                r = bc_store_file(from, to, NULL, NULL);
            else if (encrypt)
                r = bc_store_file(from, to, password, NULL);
            else
                r = bc_decrypt_file(from, to, password);
            if (r == BC_BADPW)
            {
                log_line(logpath, "wrong password for %s", list.names[i]);
                rc = RC_WRONG_PASSWORD;
            }
            else if (r != BC_OK)
            {
                log_line(logpath, "cannot write %s: %s", list.names[i], strerror(errno));
                rc = RC_IO;
            }
            else if (progress)
            {
                progress((i + 1) * 100.0 / list.count);
            }
        }
        free(from);
        free(to);
    }
    if (rc == RC_OK)
    {
        manifest = bc_join(out, "Manifest.plist");
        if (!manifest || bc_plist_set_encrypted(manifest, encrypt) != BC_OK)
        {
            log_line(logpath, "cannot mark IsEncrypted in %s: %s", manifest ? manifest : out, strerror(errno));
            rc = RC_IO;
        }
        free(manifest);
    }
    log_line(logpath, "%s finished with %d", encrypt ? "encrypt" : "decrypt", rc);
    for (i = 0; i < list.count; i++)
        free(list.names[i]);
    free(list.names);
    return rc;
}

EXPORT int encrypt_files_main(const char *password, const char *backupPath, const char *outPath, progress_cb_t progress)
{
    return convert(password, backupPath, outPath, progress, 1);
}

EXPORT void encrypt_cancel(void)
{
    __atomic_store_n(&encrypt_cancelled, 1, __ATOMIC_SEQ_CST);
}

EXPORT void encrypt_set_log_path(const char *filePath)
{
    set_log_path(&encrypt_log, filePath);
}

EXPORT int decode_file_main(const char *password, const char *backupPath, const char *outPath, progress_cb_t progress)
{
    return convert(password, backupPath, outPath, progress, 0);
}

EXPORT void decode_cancel(void)
{
    __atomic_store_n(&decode_cancelled, 1, __ATOMIC_SEQ_CST);
}

EXPORT void decode_set_log_path(const char *filePath)
{
    set_log_path(&decode_log, filePath);
}

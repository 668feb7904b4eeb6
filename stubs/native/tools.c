/* Stand-in for the maker's native library "tools" (libtools.so), imported by
 * src/ZALRELIN/Device/IOS/Protocols/ThirdTools.cs (BackupToolTask, RestoreToolTask). Instead of talking to a
 * device it backs up and restores the FakeIPhone stand-in's data folder, whose path is in the
 * environment variable FAKEIPHONE_DATA (identity in Device.plist, backup password in State.plist,
 * content in Domains/<Domain>/<relative path>). A backup is an iOS 9 style folder: Info.plist,
 * Status.plist, Manifest.plist, Manifest.mbdb and the files named by their file ids, encrypted in the
 * scheme of backupcrypt.h when the device has a backup password.
 * The filter callback gets (file id, "<Domain>/<relative path>") and returns non-zero to back the file up. */
#include <dirent.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#include "backupcrypt.h"

/* BackupErrorCode values (src/ZALRELIN/Device/IOS/Protocols/BackupErrorCode.cs) */
#define RESULT_SUCCESS 0
#define RESULT_CANCEL 1
#define RESULT_NOT_ENOUGH_SPACE 2
#define RESULT_ERROR (-1)

#define CMD_FLAG_RESTORE_REMOVE_ITEMS (1 << 5)

typedef int (*filter_cb)(const char *backuphashname, const char *devpath);
typedef void (*progress_cb)(double progress);

typedef struct
{
    char *domain;
    char *path;   /* relative to the domain folder; "" for the domain folder itself */
    char *link;
    struct stat st;
    char fileid[41];
    unsigned char hash[20];
    int skip;
} entry;

typedef struct
{
    entry *items;
    size_t count, cap;
} entries;

typedef struct
{
    char *domain;
    char *path;
    char *link;
    unsigned mode;
} record;

typedef struct
{
    char *data;
    size_t len, cap;
} strbuf;

typedef struct
{
    char *folder;
    char *plist;
} device;

static volatile int backup_cancelled, restore_cancelled;

static int fail(char **errortext, int code, const char *fmt, ...)
{
    char msg[2048];
    va_list ap;

    va_start(ap, fmt);
    vsnprintf(msg, sizeof(msg), fmt, ap);
    va_end(ap);
    if (errortext)
    {
        /* .NET passed a CoTaskMemAlloc'd (malloc) string and frees the one it gets back */
        free(*errortext);
        *errortext = strdup(msg);
    }
    return code;
}

static void sb_put(strbuf *b, const void *p, size_t n)
{
    if (b->len + n + 1 > b->cap)
    {
        size_t cap = (b->len + n + 1) * 2;
        char *d = realloc(b->data, cap);
        if (!d)
        {
            perror("tools");
            abort();
        }
        b->data = d;
        b->cap = cap;
    }
    memcpy(b->data + b->len, p, n);
    b->len += n;
    b->data[b->len] = 0;
}

static void sb_printf(strbuf *b, const char *fmt, ...)
{
    char tmp[512];
    va_list ap;
    int n;

    va_start(ap, fmt);
    n = vsnprintf(tmp, sizeof(tmp), fmt, ap);
    va_end(ap);
    sb_put(b, tmp, n < (int)sizeof(tmp) ? (size_t)n : sizeof(tmp) - 1);
}

static void sb_be(strbuf *b, uint64_t v, int size)
{
    unsigned char bytes[8];
    int i;

    for (i = size - 1; i >= 0; i--, v >>= 8)
        bytes[i] = (unsigned char)v;
    sb_put(b, bytes, size);
}

/* mbdb string or data: 16-bit big-endian length, 0xFFFF for none */
static void sb_mbdb_field(strbuf *b, const void *p, size_t n)
{
    if (!p)
    {
        sb_be(b, 0xFFFF, 2);
        return;
    }
    if (n > 0xFFFE)
        n = 0xFFFE;
    sb_be(b, n, 2);
    sb_put(b, p, n);
}

static void sb_xml_text(strbuf *b, const char *s)
{
    for (; *s; s++)
    {
        if (*s == '&')
            sb_put(b, "&amp;", 5);
        else if (*s == '<')
            sb_put(b, "&lt;", 4);
        else if (*s == '>')
            sb_put(b, "&gt;", 4);
        else
            sb_put(b, s, 1);
    }
}

static void sb_xml_string(strbuf *b, const char *indent, const char *key, const char *value)
{
    if (!value)
        return;
    sb_printf(b, "%s<key>", indent);
    sb_xml_text(b, key);
    sb_printf(b, "</key>\n%s<string>", indent);
    sb_xml_text(b, value);
    sb_printf(b, "</string>\n");
}

static void sb_xml_bool(strbuf *b, const char *key, int value)
{
    sb_printf(b, "\t<key>%s</key>\n\t<%s/>\n", key, value ? "true" : "false");
}

static void sb_xml_date(strbuf *b, const char *key, time_t when)
{
    char text[32];

    strftime(text, sizeof(text), "%Y-%m-%dT%H:%M:%SZ", gmtime(&when));
    sb_printf(b, "\t<key>%s</key>\n\t<date>%s</date>\n", key, text);
}

static void sb_xml_begin(strbuf *b)
{
    sb_printf(b, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                 "<!DOCTYPE plist PUBLIC \"-//Apple//DTD PLIST 1.0//EN\" \"http://www.apple.com/DTDs/PropertyList-1.0.dtd\">\n"
                 "<plist version=\"1.0\">\n<dict>\n");
}

static void sb_xml_end(strbuf *b)
{
    sb_printf(b, "</dict>\n</plist>\n");
}

/* The string value of the first <key>key</key> in an XML plist (entities and CDATA sections as
 * plist-cil writes them), or NULL. */
static char *xml_string(const char *text, const char *key)
{
    static const char *ents[] = { "&amp;", "&", "&lt;", "<", "&gt;", ">", "&quot;", "\"", "&apos;", "'" };
    const char *p;
    char *out, *o;
    size_t i;

    if (!text || !(p = bc_xml_key_value(text, key)))
        return NULL;
    if (strncmp(p, "<string/>", 9) == 0)
        return strdup("");
    if (strncmp(p, "<string>", 8) != 0)
        return NULL;
    p += 8;
    o = out = malloc(strlen(p) + 1);
    while (out && strncmp(p, "</string>", 9) != 0)
    {
        if (!*p)
        {
            free(out);
            return NULL;
        }
        if (strncmp(p, "<![CDATA[", 9) == 0)
        {
            const char *end = strstr(p + 9, "]]>");
            if (!end)
                end = p + strlen(p);
            memcpy(o, p + 9, (size_t)(end - p - 9));
            o += end - p - 9;
            p = *end ? end + 3 : end;
            continue;
        }
        for (i = 0; i < sizeof(ents) / sizeof(ents[0]); i += 2)
        {
            if (strncmp(p, ents[i], strlen(ents[i])) == 0)
                break;
        }
        if (i < sizeof(ents) / sizeof(ents[0]))
        {
            *o++ = ents[i + 1][0];
            p += strlen(ents[i]);
        }
        else
        {
            *o++ = *p++;
        }
    }
    if (out)
        *o = 0;
    return out;
}

static char *read_text(const char *dir, const char *name)
{
    char *path = bc_join(dir, name), *data = NULL;
    size_t len;

    if (!path || bc_read_file(path, &data, &len) != BC_OK)
        data = NULL;
    free(path);
    return data;
}

static int load_device(const char *uuid, device *dev, char **errortext)
{
    const char *folder = getenv("FAKEIPHONE_DATA");
    char *udid;
    int match;

    dev->folder = NULL;
    dev->plist = NULL;
    if (!folder || !*folder)
        return fail(errortext, RESULT_ERROR, "FAKEIPHONE_DATA is not set: no device data folder");
    dev->plist = read_text(folder, "Device.plist");
    if (!dev->plist)
        return fail(errortext, RESULT_ERROR, "No device: cannot read %s/Device.plist: %s", folder, strerror(errno));
    udid = xml_string(dev->plist, "UniqueDeviceID");
    match = udid && uuid && strcasecmp(udid, uuid) == 0;
    free(udid);
    if (!match)
    {
        free(dev->plist);
        dev->plist = NULL;
        return fail(errortext, RESULT_ERROR, "No device with UDID %s", uuid ? uuid : "(null)");
    }
    dev->folder = strdup(folder);
    return RESULT_SUCCESS;
}

static void file_id(const char *domain, const char *path, char *out)
{
    static const char hex[] = "0123456789abcdef";
    unsigned char md[20];
    unsigned int n = 0, i;
    strbuf s = { NULL, 0, 0 };

    sb_printf(&s, "%s-", domain);
    sb_put(&s, path, strlen(path));
    EVP_Digest(s.data, s.len, md, &n, EVP_sha1(), NULL);
    for (i = 0; i < 20; i++)
    {
        out[2 * i] = hex[md[i] >> 4];
        out[2 * i + 1] = hex[md[i] & 15];
    }
    out[40] = 0;
    free(s.data);
}

static int add_entry(entries *list, const char *domain, char *path, const struct stat *st, char *link)
{
    entry *e;

    if (list->count == list->cap)
    {
        entry *n = realloc(list->items, (list->cap = list->cap ? list->cap * 2 : 64) * sizeof(entry));
        if (!n)
            return -1;
        list->items = n;
    }
    e = &list->items[list->count++];
    memset(e, 0, sizeof(*e));
    e->domain = strdup(domain);
    e->path = path;
    e->link = link;
    e->st = *st;
    file_id(domain, path, e->fileid);
    return 0;
}

/* Adds the folders, files and links under full (the domain's folder rel) in name order. */
static int collect(entries *list, const char *domain, const char *rel, const char *full)
{
    struct dirent **names = NULL;
    int n = scandir(full, &names, NULL, alphasort), i, rc = 0;

    for (i = 0; i < n; i++)
    {
        const char *name = names[i]->d_name;
        if (rc == 0 && strcmp(name, ".") != 0 && strcmp(name, "..") != 0)
        {
            char *cfull = bc_join(full, name);
            char *crel = *rel ? bc_join(rel, name) : strdup(name);
            struct stat st;

            if (!cfull || !crel || lstat(cfull, &st) != 0)
            {
                rc = -1;
                free(crel);
            }
            else if (S_ISDIR(st.st_mode))
            {
                rc = add_entry(list, domain, crel, &st, NULL);
                if (rc == 0)
                    rc = collect(list, domain, crel, cfull);
            }
            else if (S_ISREG(st.st_mode))
            {
                rc = add_entry(list, domain, crel, &st, NULL);
            }
            else if (S_ISLNK(st.st_mode))
            {
                char target[4096];
                ssize_t len = readlink(cfull, target, sizeof(target) - 1);
                if (len < 0)
                {
                    rc = -1;
                    free(crel);
                }
                else
                {
                    target[len] = 0;
                    rc = add_entry(list, domain, crel, &st, strdup(target));
                }
            }
            else
            {
                free(crel);
            }
            free(cfull);
        }
        free(names[i]);
    }
    free(names);
    return n < 0 ? -1 : rc;
}

static void free_entries(entries *list)
{
    size_t i;

    for (i = 0; i < list->count; i++)
    {
        free(list->items[i].domain);
        free(list->items[i].path);
        free(list->items[i].link);
    }
    free(list->items);
}

static void uuid_text(char *out)
{
    unsigned char r[16];

    RAND_bytes(r, 16);
    r[6] = (r[6] & 0x0F) | 0x40;
    r[8] = (r[8] & 0x3F) | 0x80;
    sprintf(out, "%02X%02X%02X%02X-%02X%02X-%02X%02X-%02X%02X-%02X%02X%02X%02X%02X%02X",
            r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
}

static int save(const char *dir, const char *name, strbuf *b)
{
    char *path = bc_join(dir, name);
    int rc = path ? bc_write_file(path, b->data, b->len) : BC_IOERR;

    free(path);
    free(b->data);
    b->data = NULL;
    b->len = b->cap = 0;
    return rc;
}

static int write_mbdb(const char *dir, const entries *list)
{
    strbuf b = { NULL, 0, 0 };
    uint32_t inode = 0;
    size_t i;

    sb_put(&b, "mbdb\x05\x00", 6);
    for (i = 0; i < list->count; i++)
    {
        const entry *e = &list->items[i];
        int isfile = S_ISREG(e->st.st_mode);
        if (e->skip)
            continue;
        sb_mbdb_field(&b, e->domain, strlen(e->domain));
        sb_mbdb_field(&b, e->path, strlen(e->path));
        sb_mbdb_field(&b, e->link, e->link ? strlen(e->link) : 0);
        sb_mbdb_field(&b, isfile ? e->hash : NULL, 20);
        sb_mbdb_field(&b, NULL, 0);                       /* encryption key */
        sb_be(&b, e->st.st_mode & 0xFFFF, 2);
        sb_be(&b, ++inode, 8);
        sb_be(&b, 501, 4);                                /* mobile user and group */
        sb_be(&b, 501, 4);
        sb_be(&b, (uint32_t)e->st.st_mtime, 4);
        sb_be(&b, (uint32_t)e->st.st_atime, 4);
        sb_be(&b, (uint32_t)e->st.st_ctime, 4);
        sb_be(&b, isfile ? (uint64_t)e->st.st_size : 0, 8);
        sb_be(&b, S_ISDIR(e->st.st_mode) ? 4 : isfile ? 3 : 0, 1);   /* protection class */
        sb_be(&b, 0, 1);                                  /* properties */
    }
    return save(dir, "Manifest.mbdb", &b);
}

static int write_plists(const char *dir, const char *plist, int encrypted, time_t now)
{
    static const char *lockdown[] = { "BuildVersion", "DeviceName", "ProductType", "ProductVersion", "SerialNumber", "UniqueDeviceID" };
    static const char *info[] = { "Build Version", "BuildVersion", "Device Name", "DeviceName", "Display Name", "DeviceName",
                                  "Product Type", "ProductType", "Product Version", "ProductVersion", "Serial Number", "SerialNumber",
                                  "Target Identifier", "UniqueDeviceID" };
    strbuf b = { NULL, 0, 0 };
    char uuid[40], guid[40], *v, *p, *q;
    size_t i;
    int rc;

    sb_xml_begin(&b);
    sb_xml_date(&b, "Date", now);
    sb_xml_bool(&b, "IsEncrypted", encrypted);
    sb_printf(&b, "\t<key>Lockdown</key>\n\t<dict>\n");
    for (i = 0; i < sizeof(lockdown) / sizeof(lockdown[0]); i++)
    {
        v = xml_string(plist, lockdown[i]);
        sb_xml_string(&b, "\t\t", lockdown[i], v);
        free(v);
    }
    sb_printf(&b, "\t</dict>\n");
    sb_xml_string(&b, "\t", "Version", "9.0");
    sb_xml_bool(&b, "WasPasscodeSet", 0);
    sb_xml_end(&b);
    rc = save(dir, "Manifest.plist", &b);

    sb_xml_begin(&b);
    for (i = 0; i < sizeof(info) / sizeof(info[0]); i += 2)
    {
        v = xml_string(plist, info[i + 1]);
        sb_xml_string(&b, "\t", info[i], v);
        free(v);
    }
    uuid_text(guid);
    for (p = q = guid; *p; p++)
    {
        if (*p != '-')
            *q++ = *p;
    }
    *q = 0;
    sb_xml_string(&b, "\t", "GUID", guid);
    sb_xml_date(&b, "Last Backup Date", now);
    sb_xml_string(&b, "\t", "Target Type", "Device");
    v = xml_string(plist, "UniqueDeviceID");
    for (p = v; p && *p; p++)
    {
        if (*p >= 'a' && *p <= 'z')
            *p -= 'a' - 'A';
    }
    sb_xml_string(&b, "\t", "Unique Identifier", v);
    free(v);
    sb_xml_end(&b);
    if (save(dir, "Info.plist", &b) != BC_OK)
        rc = BC_IOERR;

    /* Status.plist last: it marks the backup complete */
    sb_xml_begin(&b);
    sb_xml_string(&b, "\t", "BackupState", "new");
    sb_xml_date(&b, "Date", now);
    sb_xml_bool(&b, "IsFullBackup", 1);
    sb_xml_string(&b, "\t", "SnapshotState", "finished");
    uuid_text(uuid);
    sb_xml_string(&b, "\t", "UUID", uuid);
    sb_xml_string(&b, "\t", "Version", "2.4");
    sb_xml_end(&b);
    if (rc == BC_OK && save(dir, "Status.plist", &b) != BC_OK)
        rc = BC_IOERR;
    free(b.data);
    return rc;
}

static int compare_str(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static int is_file_id(const char *name)
{
    int i;

    for (i = 0; i < 40; i++)
    {
        if (!((name[i] >= '0' && name[i] <= '9') || (name[i] >= 'a' && name[i] <= 'f')))
            return 0;
    }
    return name[40] == 0;
}

/* Removes the files of an earlier backup in dir that this one does not hold, and its Manifest.db. */
static void remove_stale(const char *dir, const entries *list)
{
    const char **ids = malloc((list->count + 1) * sizeof(char *));
    struct dirent **names = NULL;
    size_t nids = 0, i;
    int n, j;

    if (!ids)
        return;
    for (i = 0; i < list->count; i++)
    {
        if (!list->items[i].skip && S_ISREG(list->items[i].st.st_mode))
            ids[nids++] = list->items[i].fileid;
    }
    qsort(ids, nids, sizeof(char *), compare_str);
    n = scandir(dir, &names, NULL, NULL);
    for (j = 0; j < n; j++)
    {
        const char *name = names[j]->d_name;
        if (strcmp(name, "Manifest.db") == 0 || (is_file_id(name) && !bsearch(&name, ids, nids, sizeof(char *), compare_str)))
        {
            char *path = bc_join(dir, name);
            if (path)
                unlink(path);
            free(path);
        }
        free(names[j]);
    }
    free(names);
    free(ids);
}

EXPORT int doBackup(const char *backup_dir, const char *uuid, int mode, filter_cb filter, progress_cb progress_cb, char **errortext)
{
    device dev;
    entries list = { NULL, 0, 0 };
    struct dirent **domains = NULL;
    char *dir = NULL, *root = NULL, *state, *password = NULL, *status;
    int rc, ndomains = 0, i;
    size_t k, files = 0, done = 0;
    time_t now = time(NULL);

    (void)mode;
    __atomic_store_n(&backup_cancelled, 0, __ATOMIC_SEQ_CST);
    rc = load_device(uuid, &dev, errortext);
    if (rc != RESULT_SUCCESS)
        return rc;
    if (!backup_dir || !*backup_dir)
    {
        rc = fail(errortext, RESULT_ERROR, "No backup folder given");
        goto out;
    }
    dir = bc_join(backup_dir, uuid);
    if (!dir || bc_mkdirs(dir) != BC_OK)
    {
        rc = fail(errortext, errno == ENOSPC ? RESULT_NOT_ENOUGH_SPACE : RESULT_ERROR, "Cannot create %s: %s", dir, strerror(errno));
        goto out;
    }
    status = bc_join(dir, "Status.plist");
    if (status)
        unlink(status);
    free(status);

    root = bc_join(dev.folder, "Domains");
    ndomains = scandir(root, &domains, NULL, alphasort);
    if (ndomains < 0 && errno != ENOENT)
    {
        rc = fail(errortext, RESULT_ERROR, "Cannot read %s: %s", root, strerror(errno));
        goto out;
    }
    for (i = 0; i < ndomains; i++)
    {
        const char *name = domains[i]->d_name;
        char *full = bc_join(root, name);
        struct stat st;
        if (strcmp(name, ".") != 0 && strcmp(name, "..") != 0 && full && lstat(full, &st) == 0 && S_ISDIR(st.st_mode))
        {
            if (add_entry(&list, name, strdup(""), &st, NULL) != 0 || collect(&list, name, "", full) != 0)
            {
                rc = fail(errortext, RESULT_ERROR, "Cannot read %s: %s", full, strerror(errno));
                free(full);
                goto out;
            }
        }
        free(full);
    }

    state = read_text(dev.folder, "State.plist");
    password = xml_string(state, "BackupPassword");
    free(state);
    if (password && !*password)
    {
        free(password);
        password = NULL;
    }

    for (k = 0; k < list.count; k++)
    {
        if (S_ISREG(list.items[k].st.st_mode))
            files++;
    }
    for (k = 0; k < list.count; k++)
    {
        entry *e = &list.items[k];
        if (__atomic_load_n(&backup_cancelled, __ATOMIC_SEQ_CST))
        {
            rc = fail(errortext, RESULT_CANCEL, "Backup cancelled");
            goto out;
        }
        if (S_ISDIR(e->st.st_mode))
            continue;
        if (filter)
        {
            char *devpath = bc_join(e->domain, e->path);
            e->skip = devpath && !filter(e->fileid, devpath);
            free(devpath);
        }
        if (S_ISREG(e->st.st_mode))
        {
            if (!e->skip)
            {
                char *src = bc_join(root, e->domain), *from = src ? bc_join(src, e->path) : NULL;
                char *to = bc_join(dir, e->fileid);
                int r = from && to ? bc_store_file(from, to, password, e->hash) : BC_IOERR;
                int err = errno;
                free(src);
                free(from);
                free(to);
                if (r != BC_OK)
                {
                    rc = fail(errortext, err == ENOSPC ? RESULT_NOT_ENOUGH_SPACE : RESULT_ERROR,
                              "Cannot back up %s/%s: %s", e->domain, e->path, strerror(err));
                    goto out;
                }
            }
            done++;
            if (progress_cb)
                progress_cb(done * 100.0 / files);
        }
    }

    if (write_mbdb(dir, &list) != BC_OK || write_plists(dir, dev.plist, password != NULL, now) != BC_OK)
    {
        rc = fail(errortext, errno == ENOSPC ? RESULT_NOT_ENOUGH_SPACE : RESULT_ERROR, "Cannot write the manifest in %s: %s", dir, strerror(errno));
        goto out;
    }
    remove_stale(dir, &list);
    if (progress_cb)
        progress_cb(100.0);
    rc = RESULT_SUCCESS;
out:
    for (i = 0; i < ndomains; i++)
        free(domains[i]);
    free(domains);
    free_entries(&list);
    free(password);
    free(root);
    free(dir);
    free(dev.folder);
    free(dev.plist);
    return rc;
}

EXPORT void cancelBackUp(void)
{
    __atomic_store_n(&backup_cancelled, 1, __ATOMIC_SEQ_CST);
}

static char *mbdb_field(const unsigned char *d, size_t n, size_t *pos, int *bad)
{
    size_t len;
    char *s;

    if (*pos + 2 > n)
    {
        *bad = 1;
        return NULL;
    }
    len = ((size_t)d[*pos] << 8) | d[*pos + 1];
    *pos += 2;
    if (len == 0xFFFF)
        return NULL;
    if (*pos + len > n || !(s = malloc(len + 1)))
    {
        *bad = 1;
        return NULL;
    }
    memcpy(s, d + *pos, len);
    s[len] = 0;
    *pos += len;
    return s;
}

/* Reads Manifest.mbdb as BackupManifestMBDB (src/ZALRELIN/Device/IOS/Protocols/BackupManifestMBDB.cs) writes it. */
static int parse_mbdb(const unsigned char *d, size_t n, record **out, size_t *count)
{
    record *items = NULL;
    size_t cap = 0, cnt = 0, pos = 6;
    int bad = n < 6 || memcmp(d, "mbdb\x05\x00", 6) != 0;

    while (!bad && pos < n)
    {
        record r;
        int props, i;
        if (cnt == cap)
        {
            record *nr = realloc(items, (cap = cap ? cap * 2 : 64) * sizeof(record));
            if (!nr)
            {
                bad = 1;
                break;
            }
            items = nr;
        }
        r.domain = mbdb_field(d, n, &pos, &bad);
        r.path = mbdb_field(d, n, &pos, &bad);
        r.link = mbdb_field(d, n, &pos, &bad);
        free(mbdb_field(d, n, &pos, &bad));   /* digest */
        free(mbdb_field(d, n, &pos, &bad));   /* encryption key */
        if (bad || pos + 40 > n)
        {
            bad = 1;
        }
        else
        {
            r.mode = ((unsigned)d[pos] << 8) | d[pos + 1];
            props = d[pos + 39];
            pos += 40;
            for (i = 0; i < props; i++)
            {
                free(mbdb_field(d, n, &pos, &bad));
                free(mbdb_field(d, n, &pos, &bad));
            }
        }
        if (!r.path && !bad)
            r.path = strdup("");
        items[cnt++] = r;
    }
    *out = items;
    *count = cnt;
    return bad ? -1 : 0;
}

static void free_records(record *items, size_t count)
{
    size_t i;

    for (i = 0; i < count; i++)
    {
        free(items[i].domain);
        free(items[i].path);
        free(items[i].link);
    }
    free(items);
}

/* A domain is one folder name; a path has no "..", "." or empty parts and does not start with '/'. */
static int safe_record(const record *r)
{
    const char *p;

    if (!r->domain || !*r->domain || strchr(r->domain, '/') || strcmp(r->domain, ".") == 0 || strcmp(r->domain, "..") == 0)
        return 0;
    if (!*r->path)
        return 1;
    for (p = r->path;;)
    {
        const char *end = strchr(p, '/');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        if (len == 0 || (len == 1 && p[0] == '.') || (len == 2 && p[0] == '.' && p[1] == '.'))
            return 0;
        if (!end)
            return 1;
        p = end + 1;
    }
}

static char *record_key(const char *domain, const char *path)
{
    char *key = malloc(strlen(domain) + strlen(path) + 2);

    if (key)
        sprintf(key, "%s/%s", domain, path);
    return key;
}

/* Removes what is under full (whose keys start with prefix) and is not in keys. */
static void prune(const char *full, const char *prefix, char **keys, size_t nkeys)
{
    struct dirent **names = NULL;
    int n = scandir(full, &names, NULL, NULL), i;

    for (i = 0; i < n; i++)
    {
        const char *name = names[i]->d_name;
        if (strcmp(name, ".") != 0 && strcmp(name, "..") != 0)
        {
            char *cfull = bc_join(full, name);
            char *ckey = malloc(strlen(prefix) + strlen(name) + 2);
            struct stat st;
            if (cfull && ckey && lstat(cfull, &st) == 0)
            {
                int listed;
                sprintf(ckey, "%s%s", prefix, name);
                listed = bsearch(&ckey, keys, nkeys, sizeof(char *), compare_str) != NULL;
                if (S_ISDIR(st.st_mode))
                {
                    strcat(ckey, "/");
                    prune(cfull, ckey, keys, nkeys);
                    if (!listed)
                        rmdir(cfull);
                }
                else if (!listed)
                {
                    unlink(cfull);
                }
            }
            free(cfull);
            free(ckey);
        }
        free(names[i]);
    }
    free(names);
}

static void remove_unlisted(const char *root, const record *items, size_t count)
{
    char **keys = malloc((count + 1) * sizeof(char *));
    struct dirent **domains = NULL;
    size_t i;
    int n, j;

    if (!keys)
        return;
    for (i = 0; i < count; i++)
        keys[i] = record_key(items[i].domain, items[i].path);
    qsort(keys, count, sizeof(char *), compare_str);
    n = scandir(root, &domains, NULL, NULL);
    for (j = 0; j < n; j++)
    {
        const char *name = domains[j]->d_name;
        char *full = bc_join(root, name), *key = record_key(name, "");
        struct stat st;
        if (strcmp(name, ".") != 0 && strcmp(name, "..") != 0 && full && key && lstat(full, &st) == 0 && S_ISDIR(st.st_mode))
        {
            prune(full, key, keys, count);
            if (!bsearch(&key, keys, count, sizeof(char *), compare_str))
                rmdir(full);
        }
        free(full);
        free(key);
        free(domains[j]);
    }
    free(domains);
    for (i = 0; i < count; i++)
        free(keys[i]);
    free(keys);
}

EXPORT int doRestore(const char *src_dir, const char *uuid, int flag, const char *password, progress_cb progress_cb, char **errortext)
{
    device dev;
    record *items = NULL;
    size_t count = 0, i, len;
    char *dir = NULL, *mbdb = NULL, *data = NULL, *manifest = NULL, *root = NULL;
    int rc, encrypted;

    __atomic_store_n(&restore_cancelled, 0, __ATOMIC_SEQ_CST);
    rc = load_device(uuid, &dev, errortext);
    if (rc != RESULT_SUCCESS)
        return rc;
    if (!src_dir || !*src_dir)
    {
        rc = fail(errortext, RESULT_ERROR, "No backup folder given");
        goto out;
    }
    /* the backup folder itself, or the folder that holds <uuid>/ */
    dir = strdup(src_dir);
    mbdb = bc_join(dir, "Manifest.mbdb");
    if (mbdb && access(mbdb, F_OK) != 0)
    {
        char *sub = bc_join(src_dir, uuid), *alt = sub ? bc_join(sub, "Manifest.mbdb") : NULL;
        if (alt && access(alt, F_OK) == 0)
        {
            free(dir);
            free(mbdb);
            dir = sub;
            mbdb = alt;
        }
        else
        {
            free(sub);
            free(alt);
        }
    }
    if (!mbdb || bc_read_file(mbdb, &data, &len) != BC_OK)
    {
        rc = fail(errortext, RESULT_ERROR, "%s is not a backup: cannot read Manifest.mbdb: %s", src_dir, strerror(errno));
        goto out;
    }
    if (parse_mbdb((unsigned char *)data, len, &items, &count) != 0)
    {
        rc = fail(errortext, RESULT_ERROR, "%s is damaged", mbdb);
        goto out;
    }
    for (i = 0; i < count; i++)
    {
        if (!safe_record(&items[i]))
        {
            rc = fail(errortext, RESULT_ERROR, "Manifest.mbdb names a path outside its domain: %s %s",
                      items[i].domain ? items[i].domain : "(null)", items[i].path);
            goto out;
        }
    }
    manifest = bc_join(dir, "Manifest.plist");
    encrypted = manifest && bc_plist_get_encrypted(manifest) == 1;
    if (encrypted && (!password || !*password))
    {
        rc = fail(errortext, RESULT_ERROR, "The backup is encrypted and no password was given");
        goto out;
    }

    root = bc_join(dev.folder, "Domains");
    for (i = 0; i < count; i++)
    {
        const record *r = &items[i];
        char *domain = bc_join(root, r->domain), *target = domain && *r->path ? bc_join(domain, r->path) : strdup(domain ? domain : "");
        unsigned type = r->mode & 0xF000;
        int ok = 1, err = 0;

        if (__atomic_load_n(&restore_cancelled, __ATOMIC_SEQ_CST))
        {
            free(domain);
            free(target);
            rc = fail(errortext, RESULT_CANCEL, "Restore cancelled");
            goto out;
        }
        if (type == 0x4000)
        {
            ok = bc_mkdirs(target) == BC_OK;
        }
        else if (type == 0xA000 && r->link)
        {
            unlink(target);
            ok = bc_mkparent(target) == BC_OK && symlink(r->link, target) == 0;
        }
        else if (type == 0x8000)
        {
            char id[41], *from, sub[44];
            int res;
            file_id(r->domain, r->path, id);
            from = bc_join(dir, id);
            if (from && access(from, F_OK) != 0)
            {
                free(from);
                snprintf(sub, sizeof(sub), "%.2s/%s", id, id);
                from = bc_join(dir, sub);
            }
            if (!from || access(from, F_OK) != 0)
            {
                free(from);
                free(domain);
                free(target);
                rc = fail(errortext, RESULT_ERROR, "The backup lacks the file %s of %s/%s", id, r->domain, r->path);
                goto out;
            }
            res = encrypted ? bc_decrypt_file(from, target, password) : bc_store_file(from, target, NULL, NULL);
            err = errno;
            free(from);
            if (res == BC_BADPW)
            {
                free(domain);
                free(target);
                rc = fail(errortext, RESULT_ERROR, "Wrong backup password");
                goto out;
            }
            ok = res == BC_OK;
        }
        if (!ok)
        {
            if (!err)
                err = errno;
            rc = fail(errortext, err == ENOSPC ? RESULT_NOT_ENOUGH_SPACE : RESULT_ERROR,
                      "Cannot restore %s/%s: %s", r->domain, r->path, strerror(err));
            free(domain);
            free(target);
            goto out;
        }
        free(domain);
        free(target);
        if (progress_cb)
            progress_cb((i + 1) * 100.0 / count);
    }
    if (flag & CMD_FLAG_RESTORE_REMOVE_ITEMS)
        remove_unlisted(root, items, count);
    if (progress_cb)
        progress_cb(100.0);
    rc = RESULT_SUCCESS;
out:
    free_records(items, count);
    free(root);
    free(manifest);
    free(data);
    free(mbdb);
    free(dir);
    free(dev.folder);
    free(dev.plist);
    return rc;
}

EXPORT void cancelRestore(void)
{
    __atomic_store_n(&restore_cancelled, 1, __ATOMIC_SEQ_CST);
}

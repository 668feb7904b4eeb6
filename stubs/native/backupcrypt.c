/* Stand-in support code for libtools.so and libiTunesDecrypt.so (the maker's native "tools" and
 * "iTunesDecrypt" libraries): the encrypted-backup scheme described in backupcrypt.h and file helpers. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#include "backupcrypt.h"

#define CHUNK 65536
#define PBKDF2_ROUNDS 10000

typedef struct
{
    FILE *f;
    char *tmp;
    const char *dst;
    int err;
} outfile;

int bc_mkdirs(const char *path)
{
    char *p = strdup(path);
    char *s;
    int rc = BC_OK;

    if (!p)
        return BC_IOERR;
    for (s = p + 1; *s && rc == BC_OK; s++)
    {
        if (*s == '/')
        {
            *s = 0;
            if (mkdir(p, 0755) != 0 && errno != EEXIST)
                rc = BC_IOERR;
            *s = '/';
        }
    }
    if (rc == BC_OK && mkdir(p, 0755) != 0 && errno != EEXIST)
        rc = BC_IOERR;
    free(p);
    return rc;
}

int bc_mkparent(const char *path)
{
    char *p = strdup(path);
    char *slash;
    int rc = BC_OK;

    if (!p)
        return BC_IOERR;
    slash = strrchr(p, '/');
    if (slash && slash != p)
    {
        *slash = 0;
        rc = bc_mkdirs(p);
    }
    free(p);
    return rc;
}

char *bc_join(const char *dir, const char *name)
{
    size_t dl = strlen(dir);
    char *p = malloc(dl + strlen(name) + 2);

    if (p)
        sprintf(p, "%s%s%s", dir, (dl > 0 && dir[dl - 1] == '/') ? "" : "/", name);
    return p;
}

int bc_read_file(const char *path, char **data, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    size_t cap = 0, n = 0, got;

    if (!f)
        return BC_IOERR;
    do
    {
        if (n + CHUNK + 1 > cap)
        {
            char *nb = realloc(buf, cap = n + CHUNK + 1);
            if (!nb)
            {
                free(buf);
                fclose(f);
                errno = ENOMEM;
                return BC_IOERR;
            }
            buf = nb;
        }
        got = fread(buf + n, 1, CHUNK, f);
        n += got;
    } while (got > 0);
    if (ferror(f))
    {
        free(buf);
        fclose(f);
        errno = EIO;
        return BC_IOERR;
    }
    fclose(f);
    buf[n] = 0;
    *data = buf;
    *len = n;
    return BC_OK;
}

static int out_open(outfile *o, const char *dst)
{
    o->f = NULL;
    o->dst = dst;
    o->err = 0;
    if (bc_mkparent(dst) != BC_OK)
        return BC_IOERR;
    o->tmp = malloc(strlen(dst) + 6);
    if (!o->tmp)
        return BC_IOERR;
    sprintf(o->tmp, "%s.part", dst);
    o->f = fopen(o->tmp, "wb");
    if (!o->f)
    {
        int e = errno;
        free(o->tmp);
        errno = e;
        return BC_IOERR;
    }
    return BC_OK;
}

static void out_write(outfile *o, const void *p, size_t n)
{
    if (!o->err && n > 0 && fwrite(p, 1, n, o->f) != n)
        o->err = errno ? errno : EIO;
}

/* keep: rename the .part file onto dst; otherwise drop it. */
static int out_close(outfile *o, int keep)
{
    if (fclose(o->f) != 0 && !o->err)
        o->err = errno ? errno : EIO;
    if (keep && !o->err && rename(o->tmp, o->dst) != 0)
        o->err = errno;
    if (!keep || o->err)
        unlink(o->tmp);
    free(o->tmp);
    if (o->err)
    {
        errno = o->err;
        return BC_IOERR;
    }
    return BC_OK;
}

int bc_write_file(const char *path, const void *data, size_t len)
{
    outfile o;

    if (out_open(&o, path) != BC_OK)
        return BC_IOERR;
    out_write(&o, data, len);
    return out_close(&o, 1);
}

int bc_is_plain_name(const char *relpath)
{
    static const char *plain[] = { "Info.plist", "Status.plist", "Manifest.plist", "Manifest.db", "Manifest.mbdb" };
    size_t i;

    for (i = 0; i < sizeof(plain) / sizeof(plain[0]); i++)
    {
        if (strcmp(relpath, plain[i]) == 0)
            return 1;
    }
    return 0;
}

static int derive_key(const char *password, const unsigned char *salt, unsigned char *key)
{
    return PKCS5_PBKDF2_HMAC(password, (int)strlen(password), salt, 16, PBKDF2_ROUNDS, EVP_sha1(), 32, key);
}

int bc_store_file(const char *src, const char *dst, const char *password, unsigned char *sha1)
{
    unsigned char *buf = malloc(CHUNK), *cbuf = malloc(CHUNK + 32);
    unsigned char salt[16], iv[16], key[32];
    EVP_CIPHER_CTX *cx = NULL;
    EVP_MD_CTX *md = NULL;
    FILE *in = NULL;
    outfile o;
    int opened = 0, ok = 0, err = EIO, len;
    size_t got;

    if (!buf || !cbuf || !(in = fopen(src, "rb")))
        goto fail;
    if (out_open(&o, dst) != BC_OK)
        goto fail;
    opened = 1;
    if (sha1 && (!(md = EVP_MD_CTX_new()) || EVP_DigestInit_ex(md, EVP_sha1(), NULL) != 1))
        goto fail;
    if (password)
    {
        if (RAND_bytes(salt, 16) != 1 || RAND_bytes(iv, 16) != 1 || derive_key(password, salt, key) != 1)
            goto fail;
        if (!(cx = EVP_CIPHER_CTX_new()) || EVP_EncryptInit_ex(cx, EVP_aes_256_cbc(), NULL, key, iv) != 1)
            goto fail;
        out_write(&o, "ZENC", 4);
        out_write(&o, salt, 16);
        out_write(&o, iv, 16);
        if (EVP_EncryptUpdate(cx, cbuf, &len, (const unsigned char *)"ZPLN", 4) != 1)
            goto fail;
        out_write(&o, cbuf, len);
    }
    while (!o.err && (got = fread(buf, 1, CHUNK, in)) > 0)
    {
        if (md)
            EVP_DigestUpdate(md, buf, got);
        if (cx)
        {
            if (EVP_EncryptUpdate(cx, cbuf, &len, buf, (int)got) != 1)
                goto fail;
            out_write(&o, cbuf, len);
        }
        else
        {
            out_write(&o, buf, got);
        }
    }
    if (ferror(in))
        goto fail;
    if (cx)
    {
        if (EVP_EncryptFinal_ex(cx, cbuf, &len) != 1)
            goto fail;
        out_write(&o, cbuf, len);
    }
    if (md)
        EVP_DigestFinal_ex(md, sha1, NULL);
    ok = 1;
    goto done;
fail:
    err = errno ? errno : EIO;
done:
    if (in)
        fclose(in);
    if (opened && out_close(&o, ok) != BC_OK)
    {
        ok = 0;
        err = errno;
    }
    EVP_CIPHER_CTX_free(cx);
    EVP_MD_CTX_free(md);
    OPENSSL_cleanse(key, sizeof(key));
    free(buf);
    free(cbuf);
    if (!ok)
    {
        errno = err;
        return BC_IOERR;
    }
    return BC_OK;
}

int bc_decrypt_file(const char *src, const char *dst, const char *password)
{
    unsigned char head[32], magic[4], plainhead[4];
    unsigned char key[32];
    unsigned char *buf = NULL, *pbuf = NULL;
    EVP_CIPHER_CTX *cx = NULL;
    FILE *in = fopen(src, "rb");
    outfile o;
    int opened = 0, bad = 0, ioerr = 0, err = EIO, len, i;
    size_t got, headlen = 0;

    if (!in)
        return BC_IOERR;
    if (fread(magic, 1, 4, in) != 4 || memcmp(magic, "ZENC", 4) != 0)
    {
        fclose(in);
        return bc_store_file(src, dst, NULL, NULL);
    }
    if (fread(head, 1, 32, in) != 32)
    {
        fclose(in);
        return BC_BADPW;
    }
    buf = malloc(CHUNK);
    pbuf = malloc(CHUNK + 32);
    if (!buf || !pbuf || derive_key(password, head, key) != 1
        || !(cx = EVP_CIPHER_CTX_new()) || EVP_DecryptInit_ex(cx, EVP_aes_256_cbc(), NULL, key, head + 16) != 1
        || out_open(&o, dst) != BC_OK)
    {
        ioerr = 1;
        err = errno ? errno : EIO;
        goto done;
    }
    opened = 1;
    for (;;)
    {
        got = fread(buf, 1, CHUNK, in);
        if (got > 0)
        {
            if (EVP_DecryptUpdate(cx, pbuf, &len, buf, (int)got) != 1)
            {
                bad = 1;
                break;
            }
        }
        else
        {
            if (ferror(in))
            {
                ioerr = 1;
                break;
            }
            if (EVP_DecryptFinal_ex(cx, pbuf, &len) != 1)
            {
                bad = 1;
                break;
            }
        }
        for (i = 0; headlen < 4 && i < len; i++)
            plainhead[headlen++] = pbuf[i];
        if (headlen == 4 && memcmp(plainhead, "ZPLN", 4) != 0)
        {
            bad = 1;
            break;
        }
        out_write(&o, pbuf + i, (size_t)(len - i));
        if (o.err || got == 0)
            break;
    }
    if (headlen < 4)
        bad = 1;
done:
    fclose(in);
    if (opened && out_close(&o, !bad && !ioerr) != BC_OK)
    {
        ioerr = 1;
        err = errno;
    }
    EVP_CIPHER_CTX_free(cx);
    OPENSSL_cleanse(key, sizeof(key));
    free(buf);
    free(pbuf);
    if (ioerr)
    {
        errno = err;
        return BC_IOERR;
    }
    return bad ? BC_BADPW : BC_OK;
}

static uint64_t be_uint(const unsigned char *p, int size)
{
    uint64_t v = 0;

    while (size-- > 0)
        v = (v << 8) | *p++;
    return v;
}

/* Offset of the value object of `key` in the top dictionary of a binary plist, or -1. */
static long bplist_value_offset(const unsigned char *d, size_t n, const char *key)
{
    const unsigned char *t;
    uint64_t nobj, top, otab, pos, cnt, i;
    int osz, rsz;
    size_t klen = strlen(key);

    if (n < 40 || memcmp(d, "bplist00", 8) != 0)
        return -1;
    t = d + n - 32;
    osz = t[6];
    rsz = t[7];
    nobj = be_uint(t + 8, 8);
    top = be_uint(t + 16, 8);
    otab = be_uint(t + 24, 8);
    if (osz < 1 || osz > 8 || rsz < 1 || rsz > 8 || top >= nobj || otab > n || nobj > (n - otab) / osz)
        return -1;
#define OBJ_OFFSET(ix) be_uint(d + otab + (ix) * osz, osz)
    pos = OBJ_OFFSET(top);
    if (pos >= n || (d[pos] & 0xF0) != 0xD0)
        return -1;
    cnt = d[pos++] & 0x0F;
    if (cnt == 0x0F)
    {
        int size;
        if (pos >= n || (d[pos] & 0xF0) != 0x10)
            return -1;
        size = 1 << (d[pos] & 0x0F);
        if (size > 8 || pos + 1 + size > n)
            return -1;
        cnt = be_uint(d + pos + 1, size);
        pos += 1 + size;
    }
    if (cnt > n || pos + 2 * cnt * rsz > n)
        return -1;
    for (i = 0; i < cnt; i++)
    {
        uint64_t kref = be_uint(d + pos + i * rsz, rsz), kp, vref;
        if (kref >= nobj || (kp = OBJ_OFFSET(kref)) >= n - 1)
            continue;
        if (d[kp] == (0x50 | klen) && klen < 15 && kp + 1 + klen <= n && memcmp(d + kp + 1, key, klen) == 0)
        {
            vref = be_uint(d + pos + (cnt + i) * rsz, rsz);
            return vref < nobj && OBJ_OFFSET(vref) < n ? (long)OBJ_OFFSET(vref) : -1;
        }
    }
#undef OBJ_OFFSET
    return -1;
}

const char *bc_xml_key_value(const char *text, const char *key)
{
    char tag[128];
    const char *p;

    snprintf(tag, sizeof(tag), "<key>%s</key>", key);
    p = strstr(text, tag);
    if (!p)
        return NULL;
    p += strlen(tag);
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')
        p++;
    return p;
}

int bc_plist_get_encrypted(const char *path)
{
    char *d;
    size_t n;
    int rc = 0;

    if (bc_read_file(path, &d, &n) != BC_OK)
        return -1;
    if (n >= 8 && memcmp(d, "bplist00", 8) == 0)
    {
        long off = bplist_value_offset((unsigned char *)d, n, "IsEncrypted");
        rc = off >= 0 && (unsigned char)d[off] == 0x09;
    }
    else
    {
        const char *v = bc_xml_key_value(d, "IsEncrypted");
        rc = v && strncmp(v, "<true", 5) == 0;
    }
    free(d);
    return rc;
}

int bc_plist_set_encrypted(const char *path, int on)
{
    char *d, *out = NULL;
    size_t n;
    int rc = BC_IOERR;

    if (bc_read_file(path, &d, &n) != BC_OK)
        return BC_IOERR;
    if (n >= 8 && memcmp(d, "bplist00", 8) == 0)
    {
        /* a bool object is one byte, so it flips in place */
        long off = bplist_value_offset((unsigned char *)d, n, "IsEncrypted");
        if (off >= 0 && ((unsigned char)d[off] == 0x08 || (unsigned char)d[off] == 0x09))
        {
            d[off] = on ? 0x09 : 0x08;
            rc = bc_write_file(path, d, n);
        }
        else
        {
            errno = EINVAL;
        }
    }
    else
    {
        const char *value = on ? "<true/>" : "<false/>";
        const char *v = bc_xml_key_value(d, "IsEncrypted");
        const char *end = NULL;
        size_t head;

        if (v && (strncmp(v, "<true/>", 7) == 0 || strncmp(v, "<false/>", 8) == 0))
        {
            head = (size_t)(v - d);
            end = strchr(v, '>') + 1;
        }
        else if (!v)
        {
            /* no IsEncrypted yet: add it to the end of the root dict */
            char *last = NULL, *p = d;
            while ((p = strstr(p, "</dict>")) != NULL)
                last = p++;
            if (last)
            {
                head = (size_t)(last - d);
                end = last;
                value = on ? "\t<key>IsEncrypted</key>\n\t<true/>\n" : "\t<key>IsEncrypted</key>\n\t<false/>\n";
            }
        }
        if (end && (out = malloc(n + 64)) != NULL)
        {
            size_t len = head;
            memcpy(out, d, head);
            memcpy(out + len, value, strlen(value));
            len += strlen(value);
            memcpy(out + len, end, n - (size_t)(end - d));
            len += n - (size_t)(end - d);
            rc = bc_write_file(path, out, len);
        }
        else if (!end)
        {
            errno = EINVAL;
        }
    }
    free(out);
    free(d);
    return rc;
}

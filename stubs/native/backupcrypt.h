/* Stand-in support code shared by libtools.so (tools.c) and libiTunesDecrypt.so (iTunesDecrypt.c),
 * which stand in for the maker's native "tools" and "iTunesDecrypt" libraries. It implements the
 * encrypted-backup scheme the FakeIPhone stand-in also writes:
 *   "ZENC" | salt[16] | iv[16] | AES-256-CBC/PKCS#7( "ZPLN" + content ),
 *   key = PBKDF2-HMAC-SHA1(UTF-8 password, salt, 10000 iterations, 32 bytes);
 * Info.plist, Status.plist, Manifest.plist, Manifest.db and Manifest.mbdb stay plain, and
 * Manifest.plist says IsEncrypted. */
#ifndef BACKUPCRYPT_H
#define BACKUPCRYPT_H

#include <stddef.h>

#define BC_OK 0
#define BC_IOERR (-1)   /* errno tells why */
#define BC_BADPW (-2)   /* bad padding or no "ZPLN": wrong password */

#define EXPORT __attribute__((visibility("default")))

int bc_mkdirs(const char *path);
int bc_mkparent(const char *path);
char *bc_join(const char *dir, const char *name);
int bc_read_file(const char *path, char **data, size_t *len);
int bc_write_file(const char *path, const void *data, size_t len);
int bc_is_plain_name(const char *relpath);
/* Copies src to dst (through dst.part), encrypting when password is not NULL; sha1 gets the digest of the plain content when not NULL. */
int bc_store_file(const char *src, const char *dst, const char *password, unsigned char *sha1);
/* Decrypts src to dst; a file that does not start with "ZENC" is copied as is. */
int bc_decrypt_file(const char *src, const char *dst, const char *password);
/* Manifest.plist (XML or binary): 1 or 0 for IsEncrypted, -1 when it cannot be read. */
/* The text right after <key>key</key> and its whitespace, or NULL. */
const char *bc_xml_key_value(const char *text, const char *key);
int bc_plist_get_encrypted(const char *path);
int bc_plist_set_encrypted(const char *path, int on);

#endif

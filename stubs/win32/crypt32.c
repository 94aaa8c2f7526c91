/* Stand-in for crypt32.dll's data protection (DPAPI), the only crypt32 calls the code makes
 * (Utilities/LocalDataProtector: the account's session token kept in settings.json). A blob is sealed
 * for the user with AES-256-GCM (OpenSSL's libcrypto) under a key of the user's own, made once from
 * /dev/urandom in $XDG_CONFIG_HOME/stubs-win32/dpapi.key (default ~/.config), readable by the user
 * alone: a blob sealed under another key, or changed, does not open. Layout: 12-byte nonce, the
 * ciphertext, the 16-byte tag. The description is not kept (CryptUnprotectData answers none). Output
 * blocks are malloc'd, as kernel32's LocalFree frees them. */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include "win32.h"

#define KEY_BYTES 32
#define NONCE_BYTES 12
#define TAG_BYTES 16

typedef struct
{
    DWORD cbData;
    unsigned char *pbData;
} DATA_BLOB;

static int read_all(const char *path, unsigned char *key)
{
    int fd = open(path, O_RDONLY);
    if (fd < 0)
    {
        return 0;
    }
    ssize_t got = read(fd, key, KEY_BYTES);
    close(fd);
    return got == KEY_BYTES;
}

/* The user's key: read, or made on first use (a second process racing to make it reads the winner's). */
static int user_key(unsigned char *key)
{
    char folder[PATH_MAX], path[PATH_MAX + 16];
    const char *config = getenv("XDG_CONFIG_HOME");
    const char *home = getenv("HOME");
    if (config != NULL && config[0] != '\0')
    {
        snprintf(folder, sizeof folder, "%s/stubs-win32", config);
    }
    else if (home != NULL && home[0] != '\0')
    {
        snprintf(folder, sizeof folder, "%s/.config/stubs-win32", home);
    }
    else
    {
        return 0;
    }
    snprintf(path, sizeof path, "%s/dpapi.key", folder);
    if (read_all(path, key))
    {
        return 1;
    }
    char parent[PATH_MAX];
    snprintf(parent, sizeof parent, "%s", folder);
    char *slash = strrchr(parent, '/');
    if (slash != NULL)
    {
        *slash = '\0';
        mkdir(parent, 0700);
    }
    mkdir(folder, 0700);
    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd < 0)
    {
        return errno == EEXIST && read_all(path, key);
    }
    int made = RAND_bytes(key, KEY_BYTES) == 1 && write(fd, key, KEY_BYTES) == KEY_BYTES;
    close(fd);
    if (!made)
    {
        unlink(path);
    }
    return made;
}

/* Seals (encrypt != 0) or opens a blob into a malloc'd output; FALSE for a blob that does not open. */
static BOOL transform(const DATA_BLOB *in, DATA_BLOB *out, int encrypt)
{
    unsigned char key[KEY_BYTES];
    if (in == NULL || out == NULL || !user_key(key))
    {
        return FALSE;
    }
    if (!encrypt && in->cbData < NONCE_BYTES + TAG_BYTES)
    {
        return FALSE;
    }
    int text = encrypt ? (int)in->cbData : (int)in->cbData - NONCE_BYTES - TAG_BYTES;
    unsigned char *buffer = malloc((size_t)text + NONCE_BYTES + TAG_BYTES + 1);
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    const unsigned char *nonce = encrypt ? buffer : in->pbData;
    const unsigned char *source = encrypt ? in->pbData : in->pbData + NONCE_BYTES;
    unsigned char *target = encrypt ? buffer + NONCE_BYTES : buffer;
    int length = 0, final = 0;
    int ok = buffer != NULL && context != NULL
        && (!encrypt || RAND_bytes(buffer, NONCE_BYTES) == 1)
        && EVP_CipherInit_ex(context, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && EVP_CipherUpdate(context, target, &length, source, text) == 1
        && (encrypt || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_TAG, TAG_BYTES, (void *)(source + text)) == 1)
        && EVP_CipherFinal_ex(context, target + length, &final) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, TAG_BYTES, target + text) == 1);
    EVP_CIPHER_CTX_free(context);
    if (!ok)
    {
        free(buffer);
        return FALSE;
    }
    out->pbData = buffer;
    out->cbData = encrypt ? (DWORD)(text + NONCE_BYTES + TAG_BYTES) : (DWORD)text;
    return TRUE;
}

BOOL CryptProtectData(DATA_BLOB *dataIn, const WCHAR *description, void *entropy, void *reserved,
    void *prompt, DWORD flags, DATA_BLOB *dataOut)
{
    return transform(dataIn, dataOut, 1);
}

BOOL CryptUnprotectData(DATA_BLOB *dataIn, WCHAR **description, void *entropy, void *reserved,
    void *prompt, DWORD flags, DATA_BLOB *dataOut)
{
    if (description != NULL)
    {
        *description = NULL;
    }
    return transform(dataIn, dataOut, 0);
}

/*
 * Stand-in for the Windows calls Mono lacks: crypt32 CryptProtectData/CryptUnprotectData (a plain
 * copy of the bytes, no encryption), kernel32 LocalFree, and user32 ReleaseCapture/SendMessageW,
 * which do nothing. Built as libcrypt32.so, libkernel32.so and libuser32.so so that Mono's library
 * lookup finds them for the launcher's DllImport names.
 */
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned int cbData; unsigned char *pbData; } DATA_BLOB;

static int copy_blob(const DATA_BLOB *in, DATA_BLOB *out)
{
    out->cbData = in->cbData;
    out->pbData = malloc(in->cbData ? in->cbData : 1);
    memcpy(out->pbData, in->pbData, in->cbData);
    return 1;
}

int CryptProtectData(const DATA_BLOB *in, const void *descr, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

int CryptUnprotectData(const DATA_BLOB *in, void *descr, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

int ReleaseCapture(void) { return 1; }

void *SendMessage(void *hwnd, int msg, int wparam, int lparam) { return NULL; }

/* Stand-in for Windows CNG (bcrypt.dll): the seven functions that src/Codec/WindowsGcm.cs calls,
 * for AES in GCM mode only, handing the cipher to OpenSSL's libcrypto. Statuses follow CNG: 0 on
 * success, nonzero on failure; a tag that does not match gives STATUS_AUTH_TAG_MISMATCH and no
 * plaintext. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define STATUS_NOT_SUPPORTED ((int32_t)0xC00000BB)
#define STATUS_NO_MEMORY ((int32_t)0xC0000017)
#define STATUS_AUTH_TAG_MISMATCH ((int32_t)0xC000A002)

typedef struct { int gcm; } Algorithm;
typedef struct { unsigned char secret[32]; int size; } Key;

/* The layout of BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO, as WindowsGcm declares it. */
typedef struct {
    uint32_t size, version;
    unsigned char *nonce; uint32_t nonceSize;
    unsigned char *associatedData; uint32_t associatedDataSize;
    unsigned char *tag; uint32_t tagSize;
    unsigned char *macContext; uint32_t macContextSize;
    uint32_t associatedDataCount; uint64_t dataCount; uint32_t flags;
} AuthenticatedMode;

/* CNG strings are UTF-16; this compares one with an ASCII string. */
static int wide_equals(const uint16_t *wide, const char *ascii)
{
    if (wide == NULL) return 0;
    while (*ascii && *wide == (unsigned char)*ascii) { wide++; ascii++; }
    return *ascii == 0 && *wide == 0;
}

int32_t BCryptOpenAlgorithmProvider(void **handle, const uint16_t *algorithm, const uint16_t *provider, uint32_t flags)
{
    (void)provider; (void)flags;
    if (handle == NULL) return STATUS_INVALID_PARAMETER;
    if (!wide_equals(algorithm, "AES")) return STATUS_NOT_SUPPORTED;
    *handle = calloc(1, sizeof(Algorithm));
    return *handle ? STATUS_SUCCESS : STATUS_NO_MEMORY;
}

int32_t BCryptSetProperty(void *handle, const uint16_t *property, const unsigned char *value, uint32_t size, uint32_t flags)
{
    (void)flags;
    if (handle == NULL || !wide_equals(property, "ChainingMode") || value == NULL || size < 2 || value[size - 1] != 0 || value[size - 2] != 0)
        return STATUS_INVALID_PARAMETER;
    if (!wide_equals((const uint16_t *)value, "ChainingModeGCM")) return STATUS_NOT_SUPPORTED;
    ((Algorithm *)handle)->gcm = 1;
    return STATUS_SUCCESS;
}

int32_t BCryptGenerateSymmetricKey(void *algorithm, void **key, void *keyObject, uint32_t keyObjectSize, const unsigned char *secret, uint32_t secretSize, uint32_t flags)
{
    (void)keyObject; (void)keyObjectSize; (void)flags;
    if (algorithm == NULL || key == NULL || secret == NULL || (secretSize != 16 && secretSize != 24 && secretSize != 32)) return STATUS_INVALID_PARAMETER;
    if (!((Algorithm *)algorithm)->gcm) return STATUS_NOT_SUPPORTED;
    Key *result = calloc(1, sizeof(Key));
    if (result == NULL) return STATUS_NO_MEMORY;
    memcpy(result->secret, secret, secretSize);
    result->size = (int)secretSize;
    *key = result;
    return STATUS_SUCCESS;
}

static const EVP_CIPHER *cipher_for(const Key *key)
{
    return key->size == 16 ? EVP_aes_128_gcm() : key->size == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
}

/* One whole message per call: encrypting writes the tag through mode, decrypting checks it and
 * writes output only when it matches. */
static int32_t transform(void *handle, const unsigned char *input, uint32_t inputSize, AuthenticatedMode *mode, unsigned char *output, uint32_t outputSize, uint32_t *written, int encrypt)
{
    Key *key = handle;
    if (key == NULL || mode == NULL || mode->nonce == NULL || mode->tag == NULL || mode->tagSize < 12 || mode->tagSize > 16 || written == NULL || outputSize < inputSize || (inputSize > 0 && (input == NULL || output == NULL)))
        return STATUS_INVALID_PARAMETER;
    unsigned char *buffer = malloc(inputSize ? inputSize : 1);
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    int length = 0, ok = buffer != NULL && context != NULL;
    ok = ok && EVP_CipherInit_ex(context, cipher_for(key), NULL, NULL, NULL, encrypt);
    ok = ok && EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_IVLEN, (int)mode->nonceSize, NULL);
    ok = ok && EVP_CipherInit_ex(context, NULL, NULL, key->secret, mode->nonce, encrypt);
    if (ok && mode->associatedDataSize > 0) ok = EVP_CipherUpdate(context, NULL, &length, mode->associatedData, (int)mode->associatedDataSize);
    if (ok && inputSize > 0) ok = EVP_CipherUpdate(context, buffer, &length, input, (int)inputSize);
    int32_t status = ok ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
    if (ok && !encrypt)
    {
        EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_TAG, (int)mode->tagSize, mode->tag);
        if (EVP_CipherFinal_ex(context, buffer + length, &length) <= 0) status = STATUS_AUTH_TAG_MISMATCH;
    }
    else if (ok)
    {
        if (EVP_CipherFinal_ex(context, buffer + length, &length) <= 0 || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, (int)mode->tagSize, mode->tag) <= 0)
            status = STATUS_INVALID_PARAMETER;
    }
    if (status == STATUS_SUCCESS)
    {
        if (inputSize > 0) memcpy(output, buffer, inputSize);
        *written = inputSize;
    }
    EVP_CIPHER_CTX_free(context);
    free(buffer);
    return status;
}

int32_t BCryptEncrypt(void *key, const unsigned char *input, uint32_t inputSize, AuthenticatedMode *mode, void *iv, uint32_t ivSize, unsigned char *output, uint32_t outputSize, uint32_t *written, uint32_t flags)
{
    (void)iv; (void)ivSize; (void)flags;
    return transform(key, input, inputSize, mode, output, outputSize, written, 1);
}

int32_t BCryptDecrypt(void *key, const unsigned char *input, uint32_t inputSize, AuthenticatedMode *mode, void *iv, uint32_t ivSize, unsigned char *output, uint32_t outputSize, uint32_t *written, uint32_t flags)
{
    (void)iv; (void)ivSize; (void)flags;
    return transform(key, input, inputSize, mode, output, outputSize, written, 0);
}

int32_t BCryptDestroyKey(void *key)
{
    if (key == NULL) return STATUS_INVALID_PARAMETER;
    memset(key, 0, sizeof(Key));
    free(key);
    return STATUS_SUCCESS;
}

int32_t BCryptCloseAlgorithmProvider(void *algorithm, uint32_t flags)
{
    (void)flags;
    if (algorithm == NULL) return STATUS_INVALID_PARAMETER;
    free(algorithm);
    return STATUS_SUCCESS;
}

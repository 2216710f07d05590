/* Stand-in for the game, the host of this tool. "PBZ write OUT.sav NAME=FILE ..." writes a save in
 * the format that src/Codec/PBZSave.cs reads, each record holding its file's bytes in the stored
 * block form and sealed with AES-256-GCM under the stand-in key. "PBZ" alone keeps running until
 * it is ended, as the running game does. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

/* The stand-in key, as the same two XORed parts as in src/Codec/PBZSave.cs. */
static const char *KeyPartA = "ff04b8b02bfac33d3d8a653552095e813fce8938b004d5ab2533d300d5f3435b";
static const char *KeyPartB = "72d3b175c8579f0409587413a06697371d8d3897d4cd1eeb58ad3b2953d5565c";

typedef struct { unsigned char *data; size_t length, capacity; } Buffer;

static void fail(const char *message) { fprintf(stderr, "PBZ: %s\n", message); exit(1); }

static void append(Buffer *buffer, const void *data, size_t length)
{
    if (buffer->length + length > buffer->capacity)
    {
        buffer->capacity = (buffer->length + length) * 2;
        buffer->data = realloc(buffer->data, buffer->capacity);
        if (buffer->data == NULL) fail("out of memory");
    }
    memcpy(buffer->data + buffer->length, data, length);
    buffer->length += length;
}
static void append_u16(Buffer *buffer, uint32_t value) { unsigned char b[2] = { value & 0xFF, (value >> 8) & 0xFF }; append(buffer, b, 2); }
static void append_i32(Buffer *buffer, uint32_t value) { unsigned char b[4] = { value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF, value >> 24 }; append(buffer, b, 4); }

static void key_bytes(unsigned char key[32])
{
    for (int i = 0; i < 32; i++)
    {
        unsigned int a, b;
        sscanf(KeyPartA + i * 2, "%2x", &a);
        sscanf(KeyPartB + i * 2, "%2x", &b);
        key[i] = (unsigned char)(a ^ b);
    }
}

/* "PBZS",1,1,0,0, a random 12-byte nonce, the 16-byte tag, then the ciphertext. */
static void seal(Buffer *out, const unsigned char *plain, size_t length)
{
    unsigned char key[32], nonce[12], tag[16], header[8] = { 'P', 'B', 'Z', 'S', 1, 1, 0, 0 };
    unsigned char *cipher = malloc(length + 16);
    int written = 0, final = 0;
    key_bytes(key);
    if (cipher == NULL || RAND_bytes(nonce, sizeof nonce) != 1) fail("no random nonce");
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    if (context == NULL || EVP_EncryptInit_ex(context, EVP_aes_256_gcm(), NULL, key, nonce) != 1
        || EVP_EncryptUpdate(context, cipher, &written, plain, (int)length) != 1
        || EVP_EncryptFinal_ex(context, cipher + written, &final) != 1
        || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, 16, tag) != 1) fail("encryption failed");
    EVP_CIPHER_CTX_free(context);
    append(out, header, 8);
    append(out, nonce, 12);
    append(out, tag, 16);
    append(out, cipher, (size_t)written + (size_t)final);
    free(cipher);
}

static Buffer read_file(const char *path)
{
    Buffer buffer = { 0 };
    unsigned char chunk[65536];
    size_t n;
    FILE *file = fopen(path, "rb");
    if (file == NULL) { fprintf(stderr, "PBZ: cannot read %s\n", path); exit(1); }
    while ((n = fread(chunk, 1, sizeof chunk, file)) > 0) append(&buffer, chunk, n);
    fclose(file);
    return buffer;
}

static int write_save(const char *outPath, int count, char **records)
{
    Buffer index = { 0 }, data = { 0 }, output = { 0 };
    unsigned char header[12] = { 'P', 'B', 'Z', 'S', 3, 1 };
    if (count < 1 || count > 1024) fail("between 1 and 1024 records");
    size_t indexLength = 12;
    for (int i = 0; i < count; i++)
    {
        char *equals = strchr(records[i], '=');
        if (equals == NULL || equals == records[i]) fail("records are given as NAME=FILE");
        indexLength += 2 + (size_t)(equals - records[i]) + 14;
    }
    /* The index begins with the outer header, whose last field is the sealed index's size. */
    header[6] = count & 0xFF; header[7] = (count >> 8) & 0xFF;
    uint32_t sealedIndexSize = (uint32_t)indexLength + 36;
    for (int i = 0; i < 4; i++) header[8 + i] = (sealedIndexSize >> (i * 8)) & 0xFF;
    append(&index, header, 12);
    for (int i = 0; i < count; i++)
    {
        char *equals = strchr(records[i], '=');
        size_t nameLength = (size_t)(equals - records[i]);
        Buffer plain = read_file(equals + 1), stored = { 0 };
        if (plain.length < 1) fail("a record must not be empty");
        /* The stored block form of OozNative.Store: 0xCC 0x0A before each block of 0x40000 bytes. */
        for (size_t at = 0; at < plain.length; at += 0x40000)
        {
            unsigned char marker[2] = { 0xCC, 0x0A };
            append(&stored, marker, 2);
            append(&stored, plain.data + at, plain.length - at < 0x40000 ? plain.length - at : 0x40000);
        }
        size_t offset = data.length;
        seal(&data, stored.data, stored.length);
        append_u16(&index, (uint32_t)nameLength);
        append(&index, records[i], nameLength);
        unsigned char versions[2] = { 2, 1 };
        append(&index, versions, 2);
        append_i32(&index, (uint32_t)plain.length);
        append_i32(&index, (uint32_t)offset);
        append_i32(&index, (uint32_t)(data.length - offset));
        free(plain.data);
        free(stored.data);
    }
    append(&output, header, 12);
    seal(&output, index.data, index.length);
    append(&output, data.data, data.length);
    FILE *file = fopen(outPath, "wb");
    if (file == NULL || fwrite(output.data, 1, output.length, file) != output.length || fclose(file) != 0) fail("cannot write the save");
    return 0;
}

int main(int argc, char **argv)
{
    if (argc >= 4 && strcmp(argv[1], "write") == 0) return write_save(argv[2], argc - 3, argv + 3);
    if (argc == 1)
    {
        for (;;) pause();
    }
    fprintf(stderr, "usage: PBZ write OUT.sav NAME=FILE ...\n       PBZ    (runs as the game until it is ended)\n");
    return 2;
}

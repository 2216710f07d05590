/* Stand-in for the native decoder that OozNative embeds as PBZSaveTool.OozDecode.dll. It decodes
 * only the stored block form that OozNative.Store writes: 0xCC 0x0A before each block of up to
 * 0x40000 bytes. Any compressed block gives a negative result. */
#include <stddef.h>
#include <stdint.h>
#include <string.h>

#define BLOCK_SIZE 0x40000

uint32_t pbz_ooz_abi_version(void) { return 1; }

int64_t pbz_ooz_decode(const unsigned char *input, size_t inputSize, unsigned char *output, size_t outputSize)
{
    size_t read = 0, written = 0;
    if (input == NULL || output == NULL) return -1;
    while (written < outputSize)
    {
        size_t block = outputSize - written < BLOCK_SIZE ? outputSize - written : BLOCK_SIZE;
        if (inputSize - read < 2) return -2;
        if (input[read] != 0xCC || input[read + 1] != 0x0A) return -3;
        read += 2;
        if (inputSize - read < block) return -2;
        memcpy(output + written, input + read, block);
        read += block;
        written += block;
    }
    if (read != inputSize) return -4;
    return (int64_t)written;
}

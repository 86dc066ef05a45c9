/* Stand-in for the Win32 functions the project imports (crypt32's CryptProtectData and
   CryptUnprotectData, kernel32's LocalFree, user32's SendMessageTimeoutW), built with
   cc -shared into crypt32.dll.so, kernel32.dll.so and user32.dll.so off Windows.
   The "protection" is a keystream bound to the Unix user, with the description kept. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

static const uint8_t Magic[4] = { 'R', 'V', 'D', 'P' };

static void apply_keystream(uint8_t *data, uint32_t length)
{
    uint64_t state = 0x9E3779B97F4A7C15ull ^ (uint64_t)getuid();
    for (uint32_t index = 0; index < length; index++) {
        state ^= state << 13; state ^= state >> 7; state ^= state << 17;
        data[index] ^= (uint8_t)state;
    }
}

int CryptProtectData(DATA_BLOB *in, const uint16_t *description, void *entropy, void *reserved,
                     void *prompt, uint32_t flags, DATA_BLOB *out)
{
    uint32_t units = 0;
    while (description && description[units]) units++;
    uint32_t size = 8 + units * 2 + in->cbData;
    uint8_t *blob = malloc(size ? size : 1);
    if (!blob) return 0;
    memcpy(blob, Magic, 4);
    memcpy(blob + 4, &units, 4);
    if (units) memcpy(blob + 8, description, units * 2);
    memcpy(blob + 8 + units * 2, in->pbData, in->cbData);
    apply_keystream(blob + 8 + units * 2, in->cbData);
    out->cbData = size;
    out->pbData = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, uint16_t **description, void *entropy, void *reserved,
                       void *prompt, uint32_t flags, DATA_BLOB *out)
{
    uint32_t units;
    if (in->cbData < 8 || memcmp(in->pbData, Magic, 4) != 0) return 0;
    memcpy(&units, in->pbData + 4, 4);
    if (units > (in->cbData - 8) / 2) return 0;
    uint32_t length = in->cbData - 8 - units * 2;
    uint8_t *data = malloc(length ? length : 1);
    if (!data) return 0;
    memcpy(data, in->pbData + 8 + units * 2, length);
    apply_keystream(data, length);
    if (description) {
        *description = calloc(units + 1, 2);
        if (*description) memcpy(*description, in->pbData + 8, units * 2);
    }
    out->cbData = length;
    out->pbData = data;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

intptr_t SendMessageTimeoutW(void *window, uint32_t message, uintptr_t wParam, const uint16_t *lParam,
                             uint32_t flags, uint32_t timeout, intptr_t *result)
{
    if (result) *result = 0;
    return 1;
}

intptr_t SendMessageTimeout(void *window, uint32_t message, uintptr_t wParam, const uint16_t *lParam,
                            uint32_t flags, uint32_t timeout, intptr_t *result)
{
    return SendMessageTimeoutW(window, message, wParam, lParam, flags, timeout, result);
}

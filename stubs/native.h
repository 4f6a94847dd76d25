/*
 * Values shared by the stand-ins and the library (shared/native-constants.md), and the
 * big-endian field access that the image and template records use.
 */
#ifndef STUBS_NATIVE_H
#define STUBS_NATIVE_H

#include <stdint.h>

#define DP_SUCCESS 0
#define DP_FAILURE 0x05BA000B
#define DP_MORE_DATA 0x05BA000D
#define DP_INVALID_PARAMETER 0x05BA0014
#define DP_INVALID_DEVICE 0x05BA0015
#define DP_DEVICE_BUSY 0x05BA001E
#define DP_DEVICE_FAILURE 0x05BA001F
#define DP_INVALID_FID 0x05BA0065
#define DP_TOO_SMALL_AREA 0x05BA0066
#define DP_INVALID_FMD 0x05BA00C9
#define DP_ENROLLMENT_NOT_READY 0x05BA012F
#define DP_ENROLLMENT_INVALID_SET 0x05BA0130

#define FID_ANSI 0x001B0401
#define FID_ISO 0x01010007

static inline void put(unsigned char *p, uint64_t value, int bytes)
{
    for (int i = 0; i < bytes; i++)
        p[i] = (unsigned char)(value >> (8 * (bytes - 1 - i)));
}

static inline uint32_t get(const unsigned char *p, int bytes)
{
    uint32_t value = 0;
    for (int i = 0; i < bytes; i++)
        value = value << 8 | p[i];
    return value;
}

#endif

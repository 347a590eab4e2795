/* Stand-in for the game's Oodle library (oo2core_6_win64.dll, which ships with ELDEN RING): the
   two entry points that the SoulsFormats stand-in calls. It keeps the bytes as they are; there
   is no real compression. */
#include <string.h>

long long OodleLZ_Compress(int compressor, const unsigned char *raw, long long rawLength,
                           unsigned char *compressed, int level)
{
    memcpy(compressed, raw, rawLength);
    return rawLength;
}

long long OodleLZ_Decompress(const unsigned char *compressed, long long compressedLength,
                             unsigned char *raw, long long rawLength)
{
    if (compressedLength != rawLength)
        return 0;
    memcpy(raw, compressed, rawLength);
    return rawLength;
}

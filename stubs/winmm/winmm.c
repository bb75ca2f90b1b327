/* Stand-in for Windows' winmm.dll: PlaySound of an in-memory WAVE image only prints what it would play. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SND_MEMORY 0x0004u

static unsigned long le32(const unsigned char *p)
{
    return (unsigned long)p[0] | ((unsigned long)p[1] << 8)
        | ((unsigned long)p[2] << 16) | ((unsigned long)p[3] << 24);
}

int PlaySound(const void *sound, void *module, unsigned int flags)
{
    const unsigned char *b = (const unsigned char *)sound;
    unsigned long total, pos, len, byteRate = 0, dataLen = 0;
    int haveFmt = 0, haveData = 0;
    const char *logPath;
    FILE *out;
    (void)module;

    if (sound == NULL || !(flags & SND_MEMORY))
        return 0;
    if (memcmp(b, "RIFF", 4) != 0 || memcmp(b + 8, "WAVE", 4) != 0)
        return 0;
    total = le32(b + 4) + 8;
    pos = 12;
    while (pos + 8 <= total) {
        len = le32(b + pos + 4);
        if (len > total - pos - 8)
            break;
        if (memcmp(b + pos, "fmt ", 4) == 0 && len >= 12) {
            byteRate = le32(b + pos + 8 + 8);
            haveFmt = 1;
        } else if (memcmp(b + pos, "data", 4) == 0) {
            dataLen = len;
            haveData = 1;
        }
        pos += 8 + len + (len & 1);
    }
    if (!haveFmt || !haveData || byteRate == 0)
        return 0;

    logPath = getenv("WINMM_LOG");
    out = NULL;
    if (logPath != NULL && logPath[0] != '\0')
        out = fopen(logPath, "a");
    if (out == NULL)
        out = stdout;
    fprintf(out, "winmm: playing %.2f s WAVE (%u bytes)\n",
            (double)dataLen / (double)byteRate, (unsigned)total);
    if (out == stdout)
        fflush(stdout);
    else
        fclose(out);
    return 1;
}

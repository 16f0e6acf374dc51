/*
 * Stand-in for the three kernel32.dll calls that PelvaRen (HighResTime) and Eventing
 * (GetSystemDefaultLangID) make; Windows' kernel32 is not on these machines.
 * The performance counter runs on the monotonic clock, in nanoseconds.
 */
#include <stdint.h>
#include <time.h>

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *count = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

/* en-US */
int16_t GetSystemDefaultLangID(void)
{
    return 0x0409;
}

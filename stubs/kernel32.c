/*
 * Stand-in for Windows' kernel32 on this machine: only the two functions that
 * SerialCom imports, QueryPerformanceCounter and QueryPerformanceFrequency.
 * The counter is the monotonic clock in nanoseconds, so the frequency is
 * 1,000,000,000 a second. Built into libkernel32.so and put beside the
 * assemblies, where Mono finds it for [DllImport("kernel32")].
 */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *lpPerformanceCount)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *lpPerformanceCount = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *lpFrequency)
{
    *lpFrequency = 1000000000;
    return 1;
}

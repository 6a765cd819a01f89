/*
 * Stands in for Windows' kernel32 GetTickCount (kernel32.dll) on Linux under Mono.
 * Not Microsoft's library: only the one function that EibnetRoutingConnector calls.
 * Built into libkernel32.so; FalconEibnetEdi.dll.config maps "kernel32.dll" to it.
 *
 * GetTickCount: milliseconds since an arbitrary fixed point (here: the monotonic clock,
 * i.e. about the system's boot), as a 32-bit unsigned value that wraps to 0 after
 * 2^32 ms (about 49.7 days), like the Windows function.
 */
#include <time.h>

unsigned int GetTickCount(void)
{
	struct timespec ts;

	if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
		return 0;
	/* the cast keeps the low 32 bits: the same wrap-around as Windows */
	return (unsigned int)((unsigned long long)ts.tv_sec * 1000ULL
		+ (unsigned long long)ts.tv_nsec / 1000000ULL);
}

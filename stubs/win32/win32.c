/*
 * STAND-IN for the Windows DLL entry points (kernel32, user32) that Garrolia and Kolinahr call without a
 * try, which Mono on Linux has nowhere to find. Mapped in each program's App.config (<dllmap>). Each
 * does what its name asks where this system has the like, else reports that it did nothing.
 */
#include <stdint.h>

/* Kolinahr's diagnostic commands: the process already writes to the terminal it was started from. */
int AttachConsole(int pid) { return 1; }
int AllocConsole(void) { return 1; }

/*
 * STAND-IN for the Windows DLL entry points (kernel32, user32, wtsapi32) that Garrolia and Kolinahr call without a
 * try, which Mono on Linux has nowhere to find. Mapped in each program's App.config (<dllmap>). Each
 * does what its name asks where this system has the like, else reports that it did nothing.
 */
#include <stdint.h>

/* Kolinahr's diagnostic commands: the process already writes to the terminal it was started from. */
int AttachConsole(int pid) { return 1; }
int AllocConsole(void) { return 1; }

/* Garrolia: power, windows and the foreground. There is no window manager's foreground rule to pass. */
uint32_t SetThreadExecutionState(uint32_t flags) { return 0x80000000u; }
int AllowSetForegroundWindow(int pid) { return 1; }
void *GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(void *hwnd, void *pid) { return 0; }
uint32_t GetCurrentThreadId(void) { return 0; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { return 0; }
int BringWindowToTop(void *hwnd) { return 0; }
int FlashWindowEx(void *info) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
int ShowWindow(void *hwnd, int cmd) { return 0; }
/* No other program's windows are listed: there are no Notepad tabs to look through. */
typedef int (*EnumProc)(void *hwnd, intptr_t lparam);
int EnumWindows(EnumProc cb, intptr_t lparam) { return 1; }
int GetWindowTextW(void *hwnd, uint16_t *text, int max) { if (max > 0) text[0] = 0; return 0; }
int IsWindowVisible(void *hwnd) { return 0; }
/* One console session, and no other to switch to. */
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

/* Stand-in for the Windows libraries the Viewer calls (kernel32.dll, user32.dll, opengl32.dll): each entry point does nothing and returns 0/NULL/false; GetCurrentProcessId returns this process's id (getpid). Mapped to libWin32.so for Mono by Viewer.dll.config. */
#include <stddef.h>
#include <stdint.h>
#include <unistd.h>

/* kernel32 */
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }

/* user32 */
int16_t GetAsyncKeyState(uint8_t keyCode) { return 0; }
int32_t GetWindowText(void *hWnd, uint16_t *strText, int32_t maxCount) { if (strText && maxCount > 0) strText[0] = 0; return 0; }
int32_t GetWindowTextLength(void *hWnd) { return 0; }
int32_t SetWindowText(void *hWnd, const uint16_t *text) { return 0; }
void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *lpdwProcessId) { return 0; }
int32_t EnumWindows(void *enumProc, void *lParam) { return 0; }
int32_t GetWindowPlacement(void *hWnd, void *lpwndpl) { return 0; }
int32_t ShowWindow(void *hWnd, int32_t nCmdShow) { return 0; }
void *GetKeyboardLayout(uint32_t thread) { return NULL; }

/* opengl32 */
void glEnable(uint32_t cap) { }

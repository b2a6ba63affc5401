/* Stand-in for kernel32.dll's serial API over POSIX: the functions that LaddieIoWin32 imports.
 * Build: gcc -shared -fPIC -o kernel32.dll.so stubs/kernel32.c */
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

/* Laid out as LaddieIoWin32.Dcb. */
typedef struct {
    uint32_t DCBlength, BaudRate, Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, void *template)
{
    if (strncmp(name, "\\\\.\\", 4) == 0)
        name += 4;
    return open(name, O_RDWR | O_NOCTTY);
}

int GetCommState(intptr_t handle, DCB *dcb)
{
    struct termios t;
    return tcgetattr(handle, &t) == 0;
}

int SetCommState(intptr_t handle, DCB *dcb)
{
    struct termios t;
    if (tcgetattr(handle, &t) != 0)
        return 0;
    cfmakeraw(&t);
    cfsetspeed(&t, dcb->BaudRate); /* glibc takes the rate as a number too */
    return tcsetattr(handle, TCSANOW, &t) == 0;
}

int ReadFile(intptr_t handle, void *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
    ssize_t n = read(handle, buffer, count);
    *done = n > 0 ? n : 0;
    return n >= 0;
}

int WriteFile(intptr_t handle, const void *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
    ssize_t n = write(handle, buffer, count);
    *done = n > 0 ? n : 0;
    return n >= 0;
}

int CloseHandle(intptr_t handle)
{
    return close(handle) == 0;
}

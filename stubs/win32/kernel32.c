/*
 * Replacement, on Linux, of the kernel32.dll functions that EASendMail calls through DllImport:
 * GetComputerNameW (MimeUtils.GetLocalHostName) and the named pipe client functions of PipeClient.
 * A named pipe \\.\pipe\NAME is carried by the Unix-domain socket NAME in the folder that
 * EASENDMAIL_PIPE_DIR names (default /tmp). Win32 error codes are returned in errno.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <stdio.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>

typedef int BOOL;
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_BROKEN_PIPE 109
#define ERROR_BUFFER_OVERFLOW 111

BOOL GetComputerNameW(uint16_t *buffer, uint32_t *size)
{
    char name[256] = "";
    gethostname(name, sizeof(name) - 1);
    uint32_t len = (uint32_t)strlen(name);
    if (*size < len + 1) {
        *size = len + 1;
        errno = ERROR_BUFFER_OVERFLOW;
        return 0;
    }
    for (uint32_t i = 0; i <= len; i++)
        buffer[i] = (unsigned char)name[i];
    *size = len;
    return 1;
}

static void pipe_path(const char *name, struct sockaddr_un *addr)
{
    const char *dir = getenv("EASENDMAIL_PIPE_DIR");
    const char *base = strrchr(name, '\\');
    memset(addr, 0, sizeof(*addr));
    addr->sun_family = AF_UNIX;
    snprintf(addr->sun_path, sizeof(addr->sun_path), "%s/%s", dir ? dir : "/tmp", base ? base + 1 : name);
}

intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *templ)
{
    struct sockaddr_un addr;
    pipe_path(name, &addr);
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0) {
        if (fd >= 0)
            close(fd);
        errno = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    return fd;
}

BOOL WaitNamedPipeA(const char *name, uint32_t timeout)
{
    struct sockaddr_un addr;
    pipe_path(name, &addr);
    if (access(addr.sun_path, F_OK) != 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    return 1;
}

BOOL SetNamedPipeHandleState(intptr_t pipe, uint32_t *mode, void *count, void *timeout)
{
    return 1;
}

BOOL WriteFile(intptr_t file, const void *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    ssize_t n = send((int)file, buffer, size, MSG_NOSIGNAL);
    *written = n > 0 ? (uint32_t)n : 0;
    if (n < 0) {
        errno = ERROR_BROKEN_PIPE;
        return 0;
    }
    return 1;
}

BOOL ReadFile(intptr_t file, void *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    ssize_t n = recv((int)file, buffer, size, 0);
    *read = n > 0 ? (uint32_t)n : 0;
    if (n <= 0) {
        errno = ERROR_BROKEN_PIPE;
        return 0;
    }
    return 1;
}

BOOL CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

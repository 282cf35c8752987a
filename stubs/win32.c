/*
 * Stand-in for the Windows functions that NativeMethods declares (kernel32, psapi, user32), built
 * by stubs/layout into libkernel32.so, libpsapi.so and libuser32.so beside the exe, where Mono
 * looks for those DllImport names. Process functions answer from /proc; a handle is the process
 * id. Window, DPI and power functions have nothing to act on here and answer as a plain success.
 */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int EnumProcesses(int32_t *ids, uint32_t size, uint32_t *bytesReturned)
{
    DIR *proc = opendir("/proc");
    uint32_t count = 0;
    struct dirent *entry;
    if (proc == NULL)
    {
        return 0;
    }
    while ((entry = readdir(proc)) != NULL && (count + 1) * 4 <= size)
    {
        char *end;
        long pid = strtol(entry->d_name, &end, 10);
        if (*end == '\0' && pid > 0)
        {
            ids[count++] = (int32_t)pid;
        }
    }
    closedir(proc);
    *bytesReturned = count * 4;
    return 1;
}

void *OpenProcess(uint32_t desiredAccess, int inheritHandle, uint32_t processId)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", processId);
    return processId != 0 && access(path, F_OK) == 0 ? (void *)(uintptr_t)processId : NULL;
}

/* The image path is the /proc/PID/exe link, given as UTF-16; size holds the buffer's length in
   characters and comes back as the length written, without the terminating zero. */
int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *exeName, uint32_t *size)
{
    char link[32];
    unsigned char target[PATH_MAX];
    uint32_t written = 0;
    ssize_t length;
    ssize_t i = 0;
    snprintf(link, sizeof link, "/proc/%u/exe", (unsigned)(uintptr_t)process);
    length = readlink(link, (char *)target, sizeof target);
    if (length <= 0 || length == (ssize_t)sizeof target)
    {
        return 0;
    }
    while (i < length)
    {
        uint32_t c = target[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 0 ? 0x7F : 0x3F >> extra;
        for (i++; extra > 0 && i < length; extra--, i++)
        {
            c = (c << 6) | (target[i] & 0x3F);
        }
        if (written + (c > 0xFFFF ? 2 : 1) >= *size)
        {
            return 0;
        }
        if (c > 0xFFFF)
        {
            c -= 0x10000;
            exeName[written++] = (uint16_t)(0xD800 | (c >> 10));
            exeName[written++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        }
        else
        {
            exeName[written++] = (uint16_t)c;
        }
    }
    exeName[written] = 0;
    *size = written;
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}

uint32_t SetThreadExecutionState(uint32_t flags)
{
    return 0x80000000u;
}

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessageW(void *window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

int ShowWindowAsync(void *window, int command)
{
    return 1;
}

int SetForegroundWindow(void *window)
{
    return 1;
}

int SetProcessDpiAwarenessContext(void *context)
{
    return 1;
}

int SetProcessDPIAware(void)
{
    return 1;
}

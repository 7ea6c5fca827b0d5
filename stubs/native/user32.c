/*
 * Stand-in for the four Windows user32.dll functions that src/OpenTrackLauncher.cs
 * imports (FindWindow, SetForegroundWindow, keybd_event, PostMessage), built as
 * libuser32.dll.so, the name .NET on Linux probes for DllImport("user32.dll").
 * A "window" is a running process whose name (/proc/<pid>/comm) equals the
 * window title ignoring case; its handle is the pid. A key press goes to the
 * foreground process as sigqueue(SIGUSR1, vk); WM_CLOSE becomes SIGTERM.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <signal.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/types.h>

#define KEYEVENTF_KEYUP 0x2
#define WM_CLOSE 0x10

static atomic_int foreground_pid;

/* Reads /proc/<pid>/<file> into buf; returns 0 on success. */
static int read_proc(long pid, const char *file, char *buf, size_t size)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%ld/%s", pid, file);
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    size_t n = fread(buf, 1, size - 1, f);
    fclose(f);
    buf[n] = 0;
    return 0;
}

/* A process that exists and is not a zombie. */
static int running(long pid)
{
    char stat[512];
    if (pid <= 0 || read_proc(pid, "stat", stat, sizeof stat) != 0)
        return 0;
    char *p = strrchr(stat, ')');
    return p && p[1] == ' ' && p[2] != 'Z' && p[2] != 'X';
}

/* Whether the process catches SIGUSR1, i.e. takes key presses (else it would die of one). */
static int takes_keys(long pid)
{
    char status[4096];
    if (read_proc(pid, "status", status, sizeof status) != 0)
        return 0;
    char *p = strstr(status, "\nSigCgt:");
    return p && (strtoull(p + 8, NULL, 16) >> (SIGUSR1 - 1) & 1);
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    (void)className;
    if (!windowName)
        return 0;
    DIR *d = opendir("/proc");
    if (!d)
        return 0;
    intptr_t found = 0;
    struct dirent *e;
    while (!found && (e = readdir(d))) {
        if (!isdigit((unsigned char)e->d_name[0]))
            continue;
        long pid = atol(e->d_name);
        char comm[64];
        if (read_proc(pid, "comm", comm, sizeof comm) != 0)
            continue;
        comm[strcspn(comm, "\n")] = 0;
        if (strcasecmp(comm, windowName) == 0 && running(pid))
            found = pid;
    }
    closedir(d);
    return found;
}

int SetForegroundWindow(intptr_t hWnd)
{
    if (!running(hWnd))
        return 0;
    atomic_store(&foreground_pid, (int)hWnd);
    return 1;
}

void keybd_event(uint8_t bVk, uint8_t bScan, uint32_t dwFlags, intptr_t dwExtraInfo)
{
    (void)bScan;
    (void)dwExtraInfo;
    int pid = atomic_load(&foreground_pid);
    if ((dwFlags & KEYEVENTF_KEYUP) || !running(pid) || !takes_keys(pid))
        return;
    union sigval v = {.sival_int = bVk};
    sigqueue(pid, SIGUSR1, v);
}

int PostMessage(intptr_t hWnd, uint32_t Msg, intptr_t wParam, intptr_t lParam)
{
    (void)wParam;
    (void)lParam;
    if (Msg != WM_CLOSE || !running(hWnd))
        return 0;
    return kill((pid_t)hWnd, SIGTERM) == 0;
}

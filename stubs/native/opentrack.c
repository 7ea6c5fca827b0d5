/*
 * Stand-in for the bundled OpenTrack program (StreamingAssets/opentrack-app/install/
 * opentrack.exe) that src/OpenTrackLauncher.cs starts; an ELF executable despite the
 * name. It names itself "opentrack" so Process.GetProcessesByName("opentrack") and
 * the user32 stand-in's FindWindow find it: .NET on Linux takes the name from argv[0]
 * (it would see "opentrack.exe"), so it first re-executes itself with argv[0]
 * "opentrack", then sets the kernel's name (/proc/<pid>/comm) with prctl.
 * Key presses arrive as SIGUSR1 carrying the virtual-key code (F9 toggles tracking);
 * SIGTERM is the WM_CLOSE request. It runs until closed or killed.
 */
#define _GNU_SOURCE
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <unistd.h>

#define VK_F9 0x78

static char proc_name[] = "opentrack";
static volatile sig_atomic_t key_pending, key_code, close_requested;

static void on_key(int sig, siginfo_t *info, void *ctx)
{
    (void)sig;
    (void)ctx;
    key_code = info->si_value.sival_int;
    key_pending = 1;
}

static void on_term(int sig)
{
    (void)sig;
    close_requested = 1;
}

int main(int argc, char **argv)
{
    int tracking = 0;

    if (argc > 0 && strcmp(argv[0], proc_name) != 0) {
        argv[0] = proc_name;
        execv("/proc/self/exe", argv);  /* same pid; on failure just carry on */
    }
    setvbuf(stdout, NULL, _IOLBF, 0);

    /* Block both signals except while waiting, so none is lost between check and wait. */
    sigset_t block, wait_mask;
    sigemptyset(&block);
    sigaddset(&block, SIGUSR1);
    sigaddset(&block, SIGTERM);
    sigprocmask(SIG_BLOCK, &block, &wait_mask);
    sigdelset(&wait_mask, SIGUSR1);
    sigdelset(&wait_mask, SIGTERM);

    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_sigaction = on_key;
    sa.sa_flags = SA_SIGINFO;
    sigaction(SIGUSR1, &sa, NULL);
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_term;
    sigaction(SIGTERM, &sa, NULL);

    /* Named only once the handlers are in place, so a key sent at once cannot kill it. */
    prctl(PR_SET_NAME, proc_name, 0, 0, 0);

    printf("opentrack stand-in started (pid %d)\n", (int)getpid());
    for (int i = 1; i < argc; i++) {
        if (strcmp(argv[i], "--start") == 0 && !tracking) {
            tracking = 1;
            printf("tracking on\n");
        }
    }
    fflush(stdout);

    for (;;) {
        while (!key_pending && !close_requested)
            sigsuspend(&wait_mask);
        if (key_pending) {
            key_pending = 0;
            if (key_code == VK_F9) {
                tracking = !tracking;
                printf("tracking %s\n", tracking ? "on" : "off");
            } else {
                printf("key 0x%02x\n", (unsigned)key_code);
            }
            fflush(stdout);
        }
        if (close_requested) {
            printf("close requested, exiting\n");
            fflush(stdout);
            return 0;
        }
    }
}

/* Stand-in for the game client, Conquer.exe: a native program under the exe's name, so that the
   launcher sees it by that process name. It prints the arguments and the settings that Launch
   passed, then runs until it is ended; a plain end (SIGTERM) is a clean exit. */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static void finish(int signal) { (void)signal; _exit(0); }

int main(int argc, char **argv)
{
    const char *names[] = { "RALDANO_FULLSCREEN", "RALDANO_RENDER_W", "RALDANO_RENDER_H" };
    signal(SIGTERM, finish);
    for (int i = 1; i < argc; i++) printf("Conquer.exe argument: %s\n", argv[i]);
    for (int i = 0; i < 3; i++) printf("Conquer.exe %s=%s\n", names[i], getenv(names[i]) ? getenv(names[i]) : "(unset)");
    fflush(stdout);
    for (;;) pause();
}

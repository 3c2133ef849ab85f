/*
 * Stand-in for the chat client that 002_DiscordProxyLauncher finds, closes and launches. It is
 * compiled (gcc -o Discord.exe discord.c) and placed as <LocalAppData>/Discord/app-<version>/Discord.exe,
 * where LocalAppData is $HOME/.local/share under Mono.
 * Each start appends its arguments as one line to args.log beside the program. When a file named
 * "update" lies beside it, holding the path of a newer app-* copy, it starts that copy without
 * arguments and exits, as the client's updater hands off; otherwise it stays alive until killed.
 */
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[4096], file[4200], next[4096];
    ssize_t length = readlink("/proc/self/exe", self, sizeof self - 1);
    if (length < 0)
        return 1;
    self[length] = '\0';
    char *dir = dirname(self);

    snprintf(file, sizeof file, "%s/args.log", dir);
    FILE *log = fopen(file, "a");
    if (log) {
        for (int i = 1; i < argc; i++)
            fprintf(log, i > 1 ? " %s" : "%s", argv[i]);
        fputc('\n', log);
        fclose(log);
    }

    snprintf(file, sizeof file, "%s/update", dir);
    FILE *update = fopen(file, "r");
    if (update && fgets(next, sizeof next, update)) {
        fclose(update);
        next[strcspn(next, "\r\n")] = '\0';
        if (fork() == 0) {
            execl(next, next, (char *)NULL);
            _exit(127);
        }
        return 0;
    }

    for (;;)
        pause();
}

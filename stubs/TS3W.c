/* Stand-in for The Sims 3's game program, which can't be had here. It is not the game: started, it
   appends a line naming its working directory to TS3W.log there, then waits until it is ended,
   so the client sees a game running under the name TS3W. Build: gcc -o TS3W.exe TS3W.c */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    char dir[4096];
    FILE *log = fopen("TS3W.log", "a");
    if (log == NULL || getcwd(dir, sizeof dir) == NULL) return 1;
    fprintf(log, "started in %s\n", dir);
    fclose(log);
    for (;;) pause();
}

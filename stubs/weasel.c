/*
 * Stand-in for Weasel's tools, built twice into the stand-in install folder weasel/ as
 * WeaselDeployer.exe and WeaselServer.exe. Each appends its name, its arguments and the folder it
 * was started in to weasel.log beside it. The server without arguments keeps running, its pid in
 * server.pid, until "WeaselServer.exe /quit" ends it.
 */
#include <libgen.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv) {
  char self[PATH_MAX], dir[PATH_MAX], path[PATH_MAX + 16], cwd[PATH_MAX];
  FILE *f;
  long pid;
  int i;
  snprintf(self, sizeof self, "%s", argv[0]);
  snprintf(dir, sizeof dir, "%s", dirname(self));
  snprintf(self, sizeof self, "%s", argv[0]);
  snprintf(path, sizeof path, "%s/weasel.log", dir);
  if ((f = fopen(path, "a"))) {
    fprintf(f, "%s", basename(self));
    for (i = 1; i < argc; i++) fprintf(f, " %s", argv[i]);
    fprintf(f, " in %s\n", getcwd(cwd, sizeof cwd) ? cwd : "?");
    fclose(f);
  }
  if (!strstr(argv[0], "WeaselServer") || argc > 2 || (argc == 2 && strcmp(argv[1], "/quit"))) return 0;
  snprintf(path, sizeof path, "%s/server.pid", dir);
  if (argc == 2) {
    if ((f = fopen(path, "r"))) {
      if (fscanf(f, "%ld", &pid) == 1) kill(pid, SIGTERM);
      fclose(f);
      remove(path);
    }
    return 0;
  }
  if ((f = fopen(path, "w"))) { fprintf(f, "%ld\n", (long)getpid()); fclose(f); }
  for (;;) pause();
}

/*
 * Stand-in for the input method's candidate bar: an override-redirect X window with no title,
 * a WM_CLASS that starts with "ATL:" and its _NET_WM_PID, as the mascot looks for.
 *   candbar X Y W H [CLASS [TITLE]]
 * It prints its window id, then takes commands on standard input, answering "ok" to each once
 * the X server has it: "move X Y W H", "hide", "show", "focus". It ends on SIGTERM.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv) {
  Display *dpy = XOpenDisplay(NULL);
  XSetWindowAttributes a;
  XClassHint hint;
  Window w;
  char line[256];
  int x, y, wd, ht;
  long pid = getpid();
  if (!dpy || argc < 5) { fprintf(stderr, "usage: candbar X Y W H [CLASS [TITLE]]\n"); return 2; }
  a.override_redirect = True;
  a.background_pixel = 0xdddddd;
  w = XCreateWindow(dpy, DefaultRootWindow(dpy), atoi(argv[1]), atoi(argv[2]), atoi(argv[3]), atoi(argv[4]), 0,
                    CopyFromParent, InputOutput, CopyFromParent, CWOverrideRedirect | CWBackPixel, &a);
  hint.res_name = "candbar";
  hint.res_class = argc > 5 ? argv[5] : "ATL:CandidateBar";
  XSetClassHint(dpy, w, &hint);
  if (argc > 6) XStoreName(dpy, w, argv[6]);
  XChangeProperty(dpy, w, XInternAtom(dpy, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                  (unsigned char *)&pid, 1);
  XMapRaised(dpy, w);
  XSync(dpy, False);
  printf("%lu\n", w);
  fflush(stdout);
  while (fgets(line, sizeof line, stdin)) {
    if (sscanf(line, "move %d %d %d %d", &x, &y, &wd, &ht) == 4) XMoveResizeWindow(dpy, w, x, y, wd, ht);
    else if (line[0] == 'h') XUnmapWindow(dpy, w);
    else if (line[0] == 's') XMapRaised(dpy, w);
    else if (line[0] == 'f') XSetInputFocus(dpy, w, RevertToPointerRoot, CurrentTime);
    XSync(dpy, False);
    printf("ok\n");
    fflush(stdout);
  }
  for (;;) pause();
}

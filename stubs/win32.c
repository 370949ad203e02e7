/*
 * Stand-in for the Windows API off Windows: the user32.dll and gdi32.dll calls that
 * src/NativeMethods.cs declares, and no others, served on Xlib. Window handles are X window ids;
 * a DC is a small struct holding the selected bitmap, which is the libgdiplus bitmap that Mono's
 * Bitmap.GetHbitmap hands over. It draws with XPutImage and blends nothing.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { void *bmp; } DC;
typedef int (*EnumProc)(Window h, intptr_t p);

/* libgdiplus, as called here; it writes more than the 32 bytes of the Windows BitmapData */
typedef struct { int x, y, w, h; } GpRect;
typedef struct { unsigned w, h; int stride, format; void *scan0; uintptr_t reserved; char more[256]; } BitmapData;
int GdipBitmapLockBits(void *bmp, GpRect *r, unsigned mode, int format, BitmapData *d);
int GdipBitmapUnlockBits(void *bmp, BitmapData *d);
int GdipDisposeImage(void *img);

static Display *dpy;
static XErrorHandler saved;
static int failed;

static int on_error(Display *d, XErrorEvent *e) { failed = 1; return 0; }
/* Mono owns the process-wide error handler: ours stands only around our own requests */
static int begin(void) {
  if (!dpy && !(dpy = XOpenDisplay(NULL))) return 0;
  XSync(dpy, False); failed = 0; saved = XSetErrorHandler(on_error);
  return 1;
}
static int end(void) { XSync(dpy, False); XSetErrorHandler(saved); return !failed; }
static int attrs(Window h, XWindowAttributes *a) {
  int ok;
  if (!begin()) return 0;
  ok = XGetWindowAttributes(dpy, h, a);
  return end() && ok;
}

int EnumWindows(EnumProc cb, intptr_t p) {
  Window root, parent, *kids = NULL;
  unsigned n = 0;
  int ok;
  if (!begin()) return 0;
  ok = XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
  if (!end() || !ok) return 0;
  while (n > 0 && cb(kids[--n], p)) ;   /* topmost first */
  if (kids) XFree(kids);
  return 1;
}
int IsWindow(Window h) { XWindowAttributes a; return attrs(h, &a); }
int IsWindowVisible(Window h) { XWindowAttributes a; return attrs(h, &a) && a.map_state == IsViewable; }
int GetWindowRect(Window h, RECT *r) {
  XWindowAttributes a;
  Window child;
  int x, y;
  if (!attrs(h, &a) || !begin()) return 0;
  XTranslateCoordinates(dpy, h, a.root, 0, 0, &x, &y, &child);
  if (!end()) return 0;
  r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
  return 1;
}
unsigned GetWindowThreadProcessId(Window h, unsigned *pid) {
  Atom type;
  int format;
  unsigned long n = 0, after;
  unsigned char *v = NULL;
  *pid = 0;
  if (!begin()) return 0;
  if (XGetWindowProperty(dpy, h, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False, AnyPropertyType,
                         &type, &format, &n, &after, &v) == Success && v && n == 1)
    *pid = (unsigned)*(unsigned long *)v;
  if (v) XFree(v);
  end();
  return *pid ? 1 : 0;
}
int GetClassNameW(Window h, uint16_t *buf, int max) {
  XClassHint hint = { NULL, NULL };
  int n = 0;
  if (max < 1 || !begin()) return 0;
  if (XGetClassHint(dpy, h, &hint) && hint.res_class)
    for (; hint.res_class[n] && n < max - 1; n++) buf[n] = (unsigned char)hint.res_class[n];
  buf[n] = 0;
  if (hint.res_name) XFree(hint.res_name);
  if (hint.res_class) XFree(hint.res_class);
  end();
  return n;
}
/* GWL_EXSTYLE: an override-redirect window is a tool window that takes no focus */
int GetWindowLong(Window h, int index) {
  XWindowAttributes a;
  return index == -20 && attrs(h, &a) && a.override_redirect ? 0x80 | 0x08000000 : 0;
}
int GetWindowTextLength(Window h) {
  char *name = NULL;
  int n = 0;
  if (!begin()) return 0;
  if (XFetchName(dpy, h, &name) && name) n = strlen(name);
  if (name) XFree(name);
  end();
  return n;
}
Window GetForegroundWindow(void) {
  Window w = None;
  int revert;
  if (!begin()) return None;
  XGetInputFocus(dpy, &w, &revert);
  end();
  return w == PointerRoot ? None : w;
}
int SetProcessDpiAwarenessContext(intptr_t ctx) { return 1; }
int SetProcessDPIAware(void) { return 1; }

DC *GetDC(Window h) { return calloc(1, sizeof(DC)); }
int ReleaseDC(Window h, DC *dc) { free(dc); return 1; }
/* LOGPIXELSX: the X screen's horizontal DPI */
int GetDeviceCaps(DC *dc, int index) {
  if (index != 88 || !begin()) return 0;
  end();
  return (int)(DisplayWidth(dpy, DefaultScreen(dpy)) * 25.4 / DisplayWidthMM(dpy, DefaultScreen(dpy)) + 0.5);
}
DC *CreateCompatibleDC(DC *dc) { return calloc(1, sizeof(DC)); }
void *SelectObject(DC *dc, void *obj) { void *old = dc->bmp; dc->bmp = obj; return old; }
int DeleteObject(void *obj) { return obj && GdipDisposeImage(obj) == 0; }
int DeleteDC(DC *dc) { free(dc); return 1; }

/* Puts the source DC's bitmap, premultiplied, into the window; position and size are the window's own */
int UpdateLayeredWindow(Window h, DC *dst, POINT *pdst, SIZE *size, DC *src, POINT *psrc, int key, void *blend, int flags) {
  XWindowAttributes a;
  BitmapData d;
  GpRect r = { psrc->x, psrc->y, size->cx, size->cy };
  XImage *img;
  GC gc;
  int ok;
  if (!src || !src->bmp || !attrs(h, &a)) return 0;
  memset(&d, 0, sizeof d);
  if (GdipBitmapLockBits(src->bmp, &r, 1, 0x000E200B, &d) != 0) return 0;   /* read, 32bpp PARGB */
  img = XCreateImage(dpy, a.visual, a.depth, ZPixmap, 0, d.scan0, d.w, d.h, 32, d.stride);
  ok = img && begin();
  if (ok) {
    gc = XCreateGC(dpy, h, 0, NULL);
    XPutImage(dpy, h, gc, img, 0, 0, 0, 0, d.w, d.h);
    XFreeGC(dpy, gc);
    ok = end();
  }
  if (img) { img->data = NULL; XDestroyImage(img); }
  GdipBitmapUnlockBits(src->bmp, &d);
  return ok;
}

/* Windows の代わり（スタンドイン）: Windows のない機械で Mono から RensaTia を動かすためのもの。
   本物ではない。ビルドが libuser32.so / libkernel32.so / libshell32.so として RensaTia.exe の横に置く。
   窓の一覧は X サーバーの本当のトップレベル窓（上から順）。ホットキーはここでは取れない（FALSE）。 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <malloc.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef int (*WNDENUMPROC)(void *hwnd, void *lparam);

static Display *dpy;
static int quiet(Display *d, XErrorEvent *e) { return 0; }   /* 数える間に消えた窓のエラーは無視 */

/* user32 */
int RegisterHotKey(void *hwnd, int id, unsigned mod, unsigned vk) { return 0; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }
int SetProcessDPIAware(void) { return 1; }

int EnumWindows(WNDENUMPROC f, void *l)
{
    Window root, parent, *kids = 0; unsigned n = 0;
    if (!dpy) dpy = XOpenDisplay(0);
    if (!dpy || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) return 0;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(quiet);
    /* XQueryTree は下から順なので、上から渡す */
    for (unsigned i = n; i > 0; i--) if (!f((void *)kids[i - 1], l)) break;
    XSync(dpy, False); XSetErrorHandler(old);
    if (kids) XFree(kids);
    return 1;
}

int IsWindowVisible(void *h) { XWindowAttributes a; return XGetWindowAttributes(dpy, (Window)h, &a) && a.map_state == IsViewable; }

int IsIconic(void *h)
{
    Atom t, st = XInternAtom(dpy, "WM_STATE", False); int f; unsigned long n, left; unsigned char *p = 0;
    int ic = XGetWindowProperty(dpy, (Window)h, st, 0, 1, False, st, &t, &f, &n, &left, &p) == Success && p && n && *(long *)p == IconicState;
    if (p) XFree(p);
    return ic;
}

int GetWindowRect(void *h, RECT *r)
{
    XWindowAttributes a;
    if (!XGetWindowAttributes(dpy, (Window)h, &a)) return 0;
    r->left = a.x; r->top = a.y; r->right = a.x + a.width + 2 * a.border_width; r->bottom = a.y + a.height + 2 * a.border_width;
    return 1;
}

/* kernel32 */
void *GetCurrentProcess(void) { return (void *)-1; }
int SetProcessWorkingSetSize(void *p, long min, long max) { malloc_trim(0); return 1; }

/* shell32 */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { return 0; }

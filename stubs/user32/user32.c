/* Stand-in for Windows' user32.dll, so the launcher (src/Launcher/GameLauncher.cs) can find the
 * game's window when it runs under Mono on X11. Only the functions GameLauncher calls are here;
 * every answer is a real lookup on the X server of $DISPLAY. An HWND is the X Window id.
 * Mono resolves [DllImport("user32.dll")] to libuser32.so found on LD_LIBRARY_PATH.
 * Mono's WinForms puts no _NET_WM_PID on its windows: the owner's pid then comes from the
 * X server itself (X-Resource extension, libXRes).
 *
 * Build: gcc -shared -fPIC -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11 -lXRes
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;                               /* Windows BOOL: 4 bytes */
typedef BOOL (*EnumProc)(void *hwnd, intptr_t lParam);

static Display *dpy;                            /* opened on first use, kept */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int (*prev_handler)(Display *, XErrorEvent *);
static int x_failed;

static int record_error(Display *d, XErrorEvent *e) { (void)d; (void)e; x_failed = 1; return 0; }

/* Around every piece of X work: our own error handler, so a window that vanished between calls
 * gives an error code instead of killing the process; the previous handler (WinForms') is put
 * back afterwards. begin() returns NULL when there is no display. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) { pthread_mutex_unlock(&lock); return NULL; }
    x_failed = 0;
    prev_handler = XSetErrorHandler(record_error);
    return dpy;
}

static int end(void)                            /* 1 when no X error happened since begin() */
{
    XSync(dpy, False);
    XSetErrorHandler(prev_handler);
    int ok = !x_failed;
    pthread_mutex_unlock(&lock);
    return ok;
}

static Window win(void *h) { return (Window)(uintptr_t)h; }

/* UTF-8 -> UTF-16 into out[max] (max counts the terminating 0); returns chars written. */
static int put_utf16(const unsigned char *s, int len, uint16_t *out, int max)
{
    int n = 0, i = 0;
    if (!out || max <= 0) return 0;
    while (i < len && s[i]) {
        unsigned c = s[i], need = c < 0x80 ? 0 : c >= 0xF0 && c < 0xF5 ? 3 : c >= 0xE0 ? 2 : c >= 0xC2 && c < 0xE0 ? 1 : 9;
        if (c >= 0xF5 || need == 9) { c = 0xFFFD; need = 0; }
        else if (need) c &= 0x3F >> need;
        int j = 1;
        for (; j <= (int)need; j++) {
            if (i + j >= len || (s[i + j] & 0xC0) != 0x80) break;
            c = (c << 6) | (s[i + j] & 0x3F);
        }
        if (j <= (int)need || (need == 2 && (c < 0x800 || (c >= 0xD800 && c < 0xE000))) || (need == 3 && (c < 0x10000 || c > 0x10FFFF)))
            c = 0xFFFD;                         /* truncated, overlong or surrogate: one U+FFFD */
        i += j;
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            if (n + 1 > max - 1) break;
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

/* Appends w and (when deep) all its descendants to *list. */
static void collect(Window w, int deep, Window **list, size_t *n, size_t *cap)
{
    Window root, parent, *kids = NULL;
    unsigned int nk = 0;
    if (!XQueryTree(dpy, w, &root, &parent, &kids, &nk)) return;
    for (unsigned int i = 0; i < nk; i++) {
        if (*n == *cap) { *cap = *cap ? *cap * 2 : 64; *list = realloc(*list, *cap * sizeof(Window)); }
        (*list)[(*n)++] = kids[i];
        if (deep) collect(kids[i], 1, list, n, cap);
    }
    if (kids) XFree(kids);
}

/* Gathers the windows first, then calls back with no lock or handler held (the callback calls
 * the other functions here). */
static BOOL enumerate(Window parent, int deep, EnumProc cb, intptr_t lParam)
{
    Window *list = NULL;
    size_t n = 0, cap = 0;
    if (!cb || !begin()) return 0;
    collect(parent ? parent : DefaultRootWindow(dpy), deep, &list, &n, &cap);
    end();
    for (size_t i = 0; i < n; i++)
        if (!cb((void *)(uintptr_t)list[i], lParam)) break;
    free(list);
    return 1;
}

BOOL EnumWindows(EnumProc cb, intptr_t lParam) { return enumerate(0, 0, cb, lParam); }

/* parent 0 enumerates the top-level windows, as on Windows. */
BOOL EnumChildWindows(void *parent, EnumProc cb, intptr_t lParam) { return enumerate(win(parent), 1, cb, lParam); }

/* map_state of the window: -1 when it does not exist. Caller holds begin(). */
static int map_state(Window w)
{
    XWindowAttributes a;
    return w && XGetWindowAttributes(dpy, w, &a) ? a.map_state : -1;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    uint32_t found = 0;
    Atom type; int fmt; unsigned long count, left; unsigned char *data = NULL;
    if (pid) *pid = 0;
    if (!hwnd || !begin()) return 0;
    if (XGetWindowProperty(dpy, win(hwnd), XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                           &type, &fmt, &count, &left, &data) == Success && data && type == XA_CARDINAL && fmt == 32 && count == 1)
        found = (uint32_t)*(unsigned long *)data;
    else if (map_state(win(hwnd)) >= 0) {      /* no _NET_WM_PID: the pid of the client that made it */
        XResClientIdSpec spec = { win(hwnd), XRES_CLIENT_ID_PID_MASK };
        long n = 0; XResClientIdValue *ids = NULL;
        if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
            for (long i = 0; i < n; i++) if (XResGetClientPid(&ids[i]) > 0) found = (uint32_t)XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    if (data) XFree(data);
    if (!end()) found = 0;
    if (pid) *pid = found;
    return found;                               /* no threads in X: the pid stands in for the thread id */
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max)
{
    int n = 0;
    Atom type; int fmt; unsigned long count, left; unsigned char *data = NULL;
    if (text && max > 0) text[0] = 0;
    if (!hwnd || !text || max <= 0 || !begin()) return 0;
    Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    if (XGetWindowProperty(dpy, win(hwnd), XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False, utf8,
                           &type, &fmt, &count, &left, &data) == Success && data && type == utf8 && fmt == 8)
        n = put_utf16(data, (int)count, text, max);
    else {
        XTextProperty tp; char **strs = NULL; int ns = 0;
        if (XGetWMName(dpy, win(hwnd), &tp) && tp.value) {
            if (tp.encoding == XA_STRING && tp.format == 8) {    /* Latin-1: each byte is a code point */
                for (unsigned long i = 0; i < tp.nitems && tp.value[i] && n < max - 1; i++) text[n++] = tp.value[i];
                text[n] = 0;
            } else if (Xutf8TextPropertyToTextList(dpy, &tp, &strs, &ns) >= Success && ns > 0 && strs) {
                n = put_utf16((unsigned char *)strs[0], (int)strlen(strs[0]), text, max);
            }
            if (strs) XFreeStringList(strs);
            XFree(tp.value);
        }
    }
    if (data) XFree(data);
    if (!end()) { n = 0; text[0] = 0; }
    return n;
}

int GetClassNameW(void *hwnd, uint16_t *text, int max)
{
    int n = 0;
    XClassHint ch = { NULL, NULL };
    if (text && max > 0) text[0] = 0;
    if (!hwnd || !text || max <= 0 || !begin()) return 0;
    if (XGetClassHint(dpy, win(hwnd), &ch) && ch.res_class)
        n = put_utf16((unsigned char *)ch.res_class, (int)strlen(ch.res_class), text, max);
    if (ch.res_name) XFree(ch.res_name);
    if (ch.res_class) XFree(ch.res_class);
    if (!end()) { n = 0; text[0] = 0; }
    return n;
}

BOOL IsWindowVisible(void *hwnd)
{
    if (!hwnd || !begin()) return 0;
    int st = map_state(win(hwnd));
    return end() && st == IsViewable;
}

BOOL SetForegroundWindow(void *hwnd)
{
    if (!hwnd || !begin()) return 0;
    int exists = map_state(win(hwnd)) >= 0;
    if (exists) { XRaiseWindow(dpy, win(hwnd)); XFlush(dpy); }
    return end() && exists;
}

/* cmd 0 (SW_HIDE) unmaps; any other maps and raises. Returns whether it was visible before. */
BOOL ShowWindow(void *hwnd, int cmd)
{
    if (!hwnd || !begin()) return 0;
    int st = map_state(win(hwnd));
    if (st >= 0) {
        if (cmd == 0) XUnmapWindow(dpy, win(hwnd));
        else XMapRaised(dpy, win(hwnd));
        XFlush(dpy);
    }
    end();
    return st == IsViewable;
}

/* No message loop to ask: "answered" means the window still exists. */
intptr_t SendMessageTimeout(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam,
                            uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)msg; (void)wParam; (void)lParam; (void)flags; (void)timeout;
    if (result) *result = 0;
    if (!hwnd || !begin()) return 0;
    int exists = map_state(win(hwnd)) >= 0;
    return end() && exists;
}

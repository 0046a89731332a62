/* Stand-in for the Windows calls that NativeWin and LicenseManager import from user32.dll and
 * kernel32.dll, used on non-Windows only through the dllmap in App.config. Window handles are
 * X11 window ids; BOOL results are int (1 = TRUE, 0 = FALSE).
 *
 * The display is opened once, on first use. X errors (a stale or bogus handle gives BadWindow
 * or BadMatch) are swallowed by our own handler so that a bad handle never ends the process.
 * Without a display every window call reports failure.
 *
 * Build: gcc -shared -fPIC -O2 -o libwin32stand.so win32stand.c -lX11
 */
#define _POSIX_C_SOURCE 200809L

#include <stdint.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <X11/Xlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    int left, top, right, bottom;
} RECT;

static Display *dpy;
static int dpy_tried;

static int swallow_error(Display *d, XErrorEvent *e)
{
    (void)d;
    (void)e;
    return 0;
}

static Display *display(void)
{
    if (!dpy_tried) {
        dpy_tried = 1;
        XSetErrorHandler(swallow_error);
        dpy = XOpenDisplay(NULL);
    }
    return dpy;
}

static Window to_window(void *hwnd)
{
    return (Window)(uintptr_t)hwnd;
}

/* Fills *attr and returns 1 when the window exists. */
static int attributes(void *hwnd, XWindowAttributes *attr)
{
    Display *d = display();
    if (!d || !hwnd)
        return 0;
    return XGetWindowAttributes(d, to_window(hwnd), attr) != 0;
}

EXPORT int GetClientRect(void *hwnd, RECT *rc)
{
    XWindowAttributes attr;
    if (!rc || !attributes(hwnd, &attr))
        return 0;
    rc->left = 0;
    rc->top = 0;
    rc->right = attr.width;
    rc->bottom = attr.height;
    return 1;
}

/* The ancestor of w whose parent is the root (w itself for a top-level window), or None. */
static Window top_level(Display *d, Window w)
{
    for (;;) {
        Window root, parent;
        Window *children = NULL;
        unsigned n = 0;
        if (!XQueryTree(d, w, &root, &parent, &children, &n))
            return None;
        if (children)
            XFree(children);
        if (parent == root || parent == None)
            return w;
        w = parent;
    }
}

EXPORT void *GetForegroundWindow(void)
{
    Display *d = display();
    if (!d)
        return NULL;

    Window focus = None;
    int revert;
    XGetInputFocus(d, &focus, &revert);
    if (focus == None || focus == PointerRoot || focus == DefaultRootWindow(d))
        return NULL;
    return (void *)(uintptr_t)top_level(d, focus);
}

EXPORT int IsWindow(void *hwnd)
{
    XWindowAttributes attr;
    return attributes(hwnd, &attr);
}

EXPORT int IsIconic(void *hwnd)
{
    XWindowAttributes attr;
    return attributes(hwnd, &attr) && attr.map_state == IsUnmapped;
}

EXPORT int ShowWindow(void *hwnd, int cmd)
{
    XWindowAttributes attr;
    if (!attributes(hwnd, &attr))
        return 0;
    /* NativeWin passes only SW_RESTORE (cmd) */
    int was_visible = attr.map_state != IsUnmapped;
    XMapRaised(dpy, to_window(hwnd));
    XFlush(dpy);
    return was_visible;
}

EXPORT int SetForegroundWindow(void *hwnd)
{
    XWindowAttributes attr;
    if (!attributes(hwnd, &attr))
        return 0;
    /* Raising a child only restacks it among its siblings, so the top-level goes up too
     * (Mono's Form.Handle, for one, is a child of the form's top-level X window). */
    Window w = to_window(hwnd);
    Window top = top_level(dpy, w);
    if (top != None && top != w)
        XRaiseWindow(dpy, top);
    XRaiseWindow(dpy, w);
    XSetInputFocus(dpy, w, RevertToParent, CurrentTime);
    XFlush(dpy);
    return 1;
}

EXPORT int GetVolumeInformation(const char *root, char *volName, int volNameSize,
                                unsigned *serial, unsigned *maxComponentLen, unsigned *fsFlags,
                                char *fsName, int fsNameSize)
{
    /* callers ask for "C:\\" and read only the serial; the root filesystem plays that part */

    uint64_t id = 0;
    struct statvfs vfs;
    if (statvfs("/", &vfs) == 0)
        id = (uint64_t)vfs.f_fsid;
    if (id == 0) {
        struct stat st;
        if (stat("/", &st) == 0)
            id = (uint64_t)st.st_dev;
    }

    if (serial) /* fold to the 32 bits a volume serial has */
        *serial = (unsigned)(id ^ (id >> 32));
    return 1;
}

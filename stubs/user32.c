/*
 * Stand-in for the parts of Windows user32.dll that Renremex calls. Used only on the
 * project's Linux machines, where Mono loads it as libuser32.so for [DllImport("user32.dll")].
 * Windows are the top-level X windows of $DISPLAY; X window ids are the handles.
 *
 * Build: gcc -shared -fPIC -O2 -o stubs/libuser32.so stubs/user32.c -lX11
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*EnumWindowsProc)(void *window, void *parameter);

static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previous_handler)(Display *, XErrorEvent *);

/* X errors (such as BadWindow for a window that has just closed) are ignored. */
static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* Opens the connection on first use and installs the ignoring error handler. Returns NULL,
 * with nothing held, when no display can be opened. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    if (!display) { pthread_mutex_unlock(&lock); return NULL; }
    previous_handler = XSetErrorHandler(ignore_error);
    return display;
}

/* Waits for the server to report any errors of our requests, then restores the handler. */
static void end(void)
{
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&lock);
}

static Window window_of(void *handle) { return (Window)(uintptr_t)handle; }

BOOL RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key)
{
    (void)window; (void)id; (void)modifiers; (void)key;
    return 1;
}

BOOL UnregisterHotKey(void *window, int id)
{
    (void)window; (void)id;
    return 1;
}

/* Calls the callback for each child of the root window, topmost first as Windows does. */
BOOL EnumWindows(EnumWindowsProc callback, void *parameter)
{
    Display *d = begin();
    Window root_return, parent_return, *children = NULL, *copy = NULL;
    unsigned int count = 0, i;
    if (!d) return 1;
    if (XQueryTree(d, DefaultRootWindow(d), &root_return, &parent_return, &children, &count) && count > 0) {
        copy = malloc(count * sizeof(Window));
        if (copy) memcpy(copy, children, count * sizeof(Window));
        else count = 0;
    }
    if (children) XFree(children);
    end();
    /* The lock is not held here, so the callback may call the other functions. */
    for (i = count; i > 0; i--)
        if (!callback((void *)(uintptr_t)copy[i - 1], parameter)) break;
    free(copy);
    return 1;
}

BOOL IsWindowVisible(void *window)
{
    Display *d = begin();
    XWindowAttributes attributes;
    BOOL result = 0;
    if (!d) return 0;
    if (XGetWindowAttributes(d, window_of(window), &attributes))
        result = attributes.map_state == IsViewable;
    end();
    return result;
}

BOOL IsIconic(void *window)
{
    Display *d = begin();
    Atom wm_state, type;
    int format;
    unsigned long items, remaining;
    unsigned char *data = NULL;
    BOOL result = 0;
    if (!d) return 0;
    wm_state = XInternAtom(d, "WM_STATE", False);
    if (XGetWindowProperty(d, window_of(window), wm_state, 0, 2, False, wm_state, &type, &format,
                           &items, &remaining, &data) == Success
        && data && type == wm_state && format == 32 && items >= 1)
        result = ((long *)data)[0] == IconicState;
    if (data) XFree(data);
    end();
    return result;
}

/* Decodes UTF-8 into at most room UTF-16 units; invalid bytes become U+FFFD. A character that
 * needs a surrogate pair is not split. Returns the number of units written. */
static int utf8_to_utf16(const unsigned char *s, size_t length, unsigned short *out, int room)
{
    size_t i = 0;
    int n = 0;
    while (i < length && s[i]) {
        unsigned int c = s[i], cp = 0xFFFD, min = 0;
        size_t need = 0, k;
        if (c < 0x80) { cp = c; }
        else if (c >= 0xC2 && c <= 0xDF) { need = 1; cp = c & 0x1F; min = 0x80; }
        else if (c >= 0xE0 && c <= 0xEF) { need = 2; cp = c & 0x0F; min = 0x800; }
        else if (c >= 0xF0 && c <= 0xF4) { need = 3; cp = c & 0x07; min = 0x10000; }
        i++;
        if (need) {
            for (k = 0; k < need; k++)
                if (i + k >= length || (s[i + k] & 0xC0) != 0x80) break;
            if (k < need) { cp = 0xFFFD; }
            else {
                for (k = 0; k < need; k++) cp = (cp << 6) | (s[i + k] & 0x3F);
                i += need;
                if (cp < min || cp > 0x10FFFF || (cp >= 0xD800 && cp <= 0xDFFF)) cp = 0xFFFD;
            }
        } else if (c >= 0x80) {
            cp = 0xFFFD;
        }
        if (cp >= 0x10000) {
            if (n + 2 > room) break;
            cp -= 0x10000;
            out[n++] = (unsigned short)(0xD800 | (cp >> 10));
            out[n++] = (unsigned short)(0xDC00 | (cp & 0x3FF));
        } else {
            if (n + 1 > room) break;
            out[n++] = (unsigned short)cp;
        }
    }
    return n;
}

int GetWindowText(void *window, unsigned short *title, int maximum)
{
    Display *d;
    Atom type;
    int format, written = 0;
    unsigned long items, remaining;
    unsigned char *data = NULL;
    XTextProperty property;
    if (!title || maximum <= 0) return 0;
    title[0] = 0;
    d = begin();
    if (!d) return 0;
    /* _NET_WM_NAME is UTF8_STRING; its text is read as UTF-8 whatever type it was stored with,
     * because some tools (xdotool set_window --name) store UTF-8 under the type STRING. */
    if (XGetWindowProperty(d, window_of(window), XInternAtom(d, "_NET_WM_NAME", False), 0, 65536, False,
                           AnyPropertyType, &type, &format, &items, &remaining, &data) == Success
        && data && format == 8 && items > 0) {
        written = utf8_to_utf16(data, items, title, maximum - 1);
    } else if (XGetWMName(d, window_of(window), &property) && property.value) {
        /* WM_NAME may be STRING, COMPOUND_TEXT or UTF8_STRING; Xlib converts each to UTF-8. */
        char **list = NULL;
        int count = 0;
        if (Xutf8TextPropertyToTextList(d, &property, &list, &count) >= Success && list && count > 0)
            written = utf8_to_utf16((unsigned char *)list[0], strlen(list[0]), title, maximum - 1);
        if (list) XFreeStringList(list);
        XFree(property.value);
    }
    if (data) XFree(data);
    end();
    title[written] = 0;
    return written;
}

/* The rectangle includes the window's border, in root window coordinates. */
BOOL GetWindowRect(void *window, RECT *rectangle)
{
    Display *d = begin();
    XWindowAttributes attributes;
    Window child;
    int x, y;
    BOOL result = 0;
    if (!d) return 0;
    if (XGetWindowAttributes(d, window_of(window), &attributes)
        && XTranslateCoordinates(d, window_of(window), attributes.root, -attributes.border_width,
                                 -attributes.border_width, &x, &y, &child)) {
        rectangle->left = x;
        rectangle->top = y;
        rectangle->right = x + attributes.width + 2 * attributes.border_width;
        rectangle->bottom = y + attributes.height + 2 * attributes.border_width;
        result = 1;
    }
    end();
    return result;
}

BOOL SetForegroundWindow(void *window)
{
    Display *d = begin();
    XWindowAttributes attributes;
    BOOL result = 0;
    if (!d) return 0;
    if (XGetWindowAttributes(d, window_of(window), &attributes)) {
        XRaiseWindow(d, window_of(window));
        XSetInputFocus(d, window_of(window), RevertToParent, CurrentTime);
        result = 1;
    }
    end();
    return result;
}

/* No mouse pointer is drawn into captures on these machines. */
BOOL GetCursorInfo(void *cursor) { (void)cursor; return 0; }

BOOL GetIconInfo(void *icon, void *info) { (void)icon; (void)info; return 0; }

BOOL DrawIconEx(void *dc, int x, int y, void *icon, int width, int height, int step, void *brush, int flags)
{
    (void)dc; (void)x; (void)y; (void)icon; (void)width; (void)height; (void)step; (void)brush; (void)flags;
    return 0;
}

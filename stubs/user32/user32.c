/*
 * STAND-IN for the two Windows user32 functions AutoClosingMessageBox calls, built off Windows as
 * libuser32.so (with Xlib) beside the assemblies so Mono's DllImport("user32.dll") finds it.
 *  - FindWindow returns the X window, searched from the root of $DISPLAY, whose name (WM_NAME or
 *    _NET_WM_NAME) is the caption. The class argument is ignored, so a null caption, which on
 *    Windows matches any window of the class, finds nothing here rather than an unrelated window;
 *    nor does an empty one, which would match the toolkit's unnamed windows of every class.
 *  - SendMessage with WM_CLOSE asks that window to close by sending it WM_DELETE_WINDOW, which
 *    Mono's Windows Forms turns into WM_CLOSE. Other messages do nothing; both return 0.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

#define WM_CLOSE 16

static int has_name(Display *display, Window window, const char *caption)
{
    char *name = NULL;
    Atom type;
    int format, match = 0;
    unsigned long count, remaining;
    unsigned char *utf8 = NULL;

    if (XFetchName(display, window, &name) && name != NULL)
    {
        match = strcmp(name, caption) == 0;
        XFree(name);
    }
    if (!match && XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_NAME", False), 0, 1024, False,
                                     XInternAtom(display, "UTF8_STRING", False), &type, &format, &count, &remaining, &utf8) == Success && utf8 != NULL)
    {
        match = strcmp((const char *)utf8, caption) == 0;
        XFree(utf8);
    }
    return match;
}

static Window find_named(Display *display, Window window, const char *caption)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0;

    if (has_name(display, window, caption)) return window;
    if (!XQueryTree(display, window, &root, &parent, &children, &count)) return 0;
    for (unsigned int i = 0; i < count && found == 0; i++) found = find_named(display, children[i], caption);
    if (children != NULL) XFree(children);
    return found;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    Display *display;
    Window found;

    (void)className;
    if (windowName == NULL || *windowName == '\0' || (display = XOpenDisplay(NULL)) == NULL) return 0;
    found = find_named(display, DefaultRootWindow(display), windowName);
    XCloseDisplay(display);
    return (intptr_t)found;
}

intptr_t SendMessage(intptr_t window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    Display *display;
    XEvent event;

    (void)wParam;
    (void)lParam;
    if (message != WM_CLOSE || window == 0 || (display = XOpenDisplay(NULL)) == NULL) return 0;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, (Window)window, False, NoEventMask, &event);
    XCloseDisplay(display);
    return 0;
}

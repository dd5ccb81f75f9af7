/* Stand-in for the two user32.dll calls GaltaDex makes (SetParent, GetClientRect), which do not
 * exist under Mono. Under Mono's X11 driver a control's Handle is its X client window, so both
 * calls are done with libX11 on the display Mono uses. */
#include <X11/Xlib.h>
#include <stdint.h>

typedef struct { int left, top, right, bottom; } RECT;

static Display *display(void)
{
    static Display *dpy;
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    return dpy;
}

/* Moves the child's top-level X window (the child handle's ancestor just below the root) into
 * the parent window. Returns the former parent. */
void *SetParent(void *hChild, void *hParent)
{
    Display *dpy = display();
    Window w = (Window)(uintptr_t)hChild, root, parent, *children;
    unsigned int n;
    for (;;) {
        if (!XQueryTree(dpy, w, &root, &parent, &children, &n))
            return NULL;
        if (children)
            XFree(children);
        if (parent == root)
            break;
        w = parent;
    }
    XReparentWindow(dpy, w, (Window)(uintptr_t)hParent, 0, 0);
    XSync(dpy, False);
    return (void *)(uintptr_t)root;
}

/* The window's client area: left and top 0, right and bottom its width and height. */
int GetClientRect(void *hWnd, RECT *r)
{
    Window root;
    int x, y;
    unsigned int width, height, border, depth;
    if (!XGetGeometry(display(), (Window)(uintptr_t)hWnd, &root, &x, &y, &width, &height, &border, &depth))
        return 0;
    r->left = r->top = 0;
    r->right = (int)width;
    r->bottom = (int)height;
    return 1;
}

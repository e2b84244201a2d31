/*
 * STAND-IN (Linux build only) for the user32, dwmapi and gdi32 functions that the Windows code
 * imports; dwmapi.dll.so and gdi32.dll.so only load this library. A window handle is an X11 window
 * id, so the windows Avalonia creates keep their real rectangles, visibility and stacking order.
 * The description file named by REPRISE_STUB (re-read when it changes) adds plain coloured X11
 * windows and settings:
 *   monitor <left> <top> <right> <bottom> <dpi>        the one monitor (default: the X screen, 96)
 *   taskbar <left> <top> <right> <bottom>              a window of class Shell_TrayWnd
 *   element <id> <class> <kind> <l> <t> <r> <b>        drawn as a lighter box on the taskbar
 *   window <class> <left> <top> <right> <bottom>       another application window, kept low (each
 *                                                      lowered in turn; Progman is the desktop)
 *   foreground <class> <left> <top> <right> <bottom>   the foreground window, raised
 *   dwm off                                            every DWM call fails with E_FAIL
 * DWM thumbnails are bookkeeping only (a renderer is not rebuilt): nothing is drawn into them.
 * Regions are accepted and not applied. Windows made by CreateWindowExW are logged to stderr.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef intptr_t HWND;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; } MONITORINFO;
typedef struct { char cls[64]; RECT rect; int foreground; unsigned long extra; Window id; } Described;

#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define INVALID_HANDLE 1400
#define MAX 64

static Display *display;
static XErrorHandler previous_handler;
static int x_error;
static Described described[MAX];
static int described_count;
static RECT monitor_rect;
static unsigned monitor_dpi = 96;
static int dwm_off, loaded;
static char stamp[4200];
static struct { Window id; char cls[64]; RECT placed; Window after; } created[MAX];
static struct { HWND window; int index; intptr_t value; } longs[MAX];
static Window *thumbnails;
static size_t thumbnail_count, thumbnail_capacity;
static intptr_t regions;

static int on_error(Display *d, XErrorEvent *event)
{
    if (d != display) return previous_handler ? previous_handler(d, event) : 0;
    x_error = event->error_code;
    return 0;
}

static int open_display(void)
{
    if (!display && (display = XOpenDisplay(NULL))) previous_handler = XSetErrorHandler(on_error);
    return display != NULL;
}

static Window create(const char *cls, RECT r, unsigned long colour, Window parent)
{
    XSetWindowAttributes attributes = { .override_redirect = True, .background_pixel = colour };
    Window w = XCreateWindow(display, parent ? parent : DefaultRootWindow(display), r.left, r.top,
        r.right > r.left ? r.right - r.left : 1, r.bottom > r.top ? r.bottom - r.top : 1, 0,
        CopyFromParent, InputOutput, CopyFromParent, CWOverrideRedirect | CWBackPixel, &attributes);
    XClassHint hint = { (char *)cls, (char *)cls };
    XSetClassHint(display, w, &hint);
    XStoreName(display, w, cls);
    return w;
}

/* Reads the description again when its path or modification time changed, keeping the X window
 * of every described window whose line is unchanged. */
static void refresh(void)
{
    const char *path = getenv("REPRISE_STUB");
    struct stat info;
    char key[sizeof stamp];
    if (!open_display()) return;
    snprintf(key, sizeof key, "%s|%ld|%ld", path ? path : "", path && stat(path, &info) == 0
        ? (long)info.st_mtim.tv_sec : 0L, path && stat(path, &info) == 0 ? info.st_mtim.tv_nsec : 0L);
    if (loaded && !strcmp(key, stamp)) return;
    loaded = 1;
    strcpy(stamp, key);
    Described next[MAX];
    RECT elements[MAX];
    int count = 0, element_count = 0;
    monitor_rect = (RECT){ 0, 0, DisplayWidth(display, DefaultScreen(display)), DisplayHeight(display, DefaultScreen(display)) };
    monitor_dpi = 96;
    dwm_off = 0;
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024], kind[32], word[64];
    while (file && fgets(line, sizeof line, file))
    {
        line[strcspn(line, "#\n")] = 0;
        Described d;
        memset(&d, 0, sizeof d);
        RECT *r = &d.rect;
        if (sscanf(line, "%31s", kind) != 1) continue;
        if (!strcmp(kind, "monitor"))
            sscanf(line, "%*s %d %d %d %d %u", &monitor_rect.left, &monitor_rect.top, &monitor_rect.right, &monitor_rect.bottom, &monitor_dpi);
        else if (!strcmp(kind, "dwm") && sscanf(line, "%*s %63s", word) == 1)
            dwm_off = !strcmp(word, "off");
        else if (!strcmp(kind, "element") && element_count < MAX)
        {
            r = &elements[element_count];
            if (sscanf(line, "%*s %*s %*s %*s %d %d %d %d", &r->left, &r->top, &r->right, &r->bottom) == 4) element_count++;
        }
        else if (!strcmp(kind, "taskbar") && count < MAX
            && sscanf(line, "%*s %d %d %d %d", &r->left, &r->top, &r->right, &r->bottom) == 4)
        {
            strcpy(d.cls, "Shell_TrayWnd");
            next[count++] = d;
        }
        else if ((!strcmp(kind, "window") || !strcmp(kind, "foreground")) && count < MAX
            && sscanf(line, "%*s %63s %d %d %d %d", d.cls, &r->left, &r->top, &r->right, &r->bottom) == 5)
        {
            d.foreground = kind[0] == 'f';
            next[count++] = d;
        }
    }
    if (file) fclose(file);
    for (int i = 0; i < count; i++)
        if (!strcmp(next[i].cls, "Shell_TrayWnd"))
            for (int e = 0; e < element_count; e++)
                next[i].extra = next[i].extra * 31 + (unsigned long)(elements[e].left * 7 + elements[e].top * 5 + elements[e].right * 3 + elements[e].bottom);
    for (int i = 0; i < count; i++)
        for (int j = 0; j < described_count; j++)
            if (described[j].id && !memcmp(&described[j], &next[i], offsetof(Described, id)))
            {
                next[i].id = described[j].id;
                described[j].id = 0;
                break;
            }
    for (int j = 0; j < described_count; j++)
        if (described[j].id) XDestroyWindow(display, described[j].id);
    for (int i = 0; i < count; i++)
    {
        if (next[i].id) continue;
        int taskbar = !strcmp(next[i].cls, "Shell_TrayWnd");
        int desktop = !strcmp(next[i].cls, "Progman");
        next[i].id = create(next[i].cls, next[i].rect,
            taskbar ? 0x1c1c1c : desktop ? 0x5a6470 : next[i].foreground ? 0x10263a : 0x3a5f8a, 0);
        for (int e = 0; taskbar && e < element_count; e++)
        {
            RECT c = { elements[e].left - next[i].rect.left + 2, elements[e].top - next[i].rect.top + 6,
                elements[e].right - next[i].rect.left - 2, elements[e].bottom - next[i].rect.top - 6 };
            XMapWindow(display, create("element", c, 0x3c3c3c, next[i].id));
        }
        XMapWindow(display, next[i].id);
        if (next[i].foreground) XRaiseWindow(display, next[i].id);
        else XLowerWindow(display, next[i].id);
    }
    memcpy(described, next, sizeof(Described) * count);
    described_count = count;
    XSync(display, False);
}

static int rect_of(HWND window, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!open_display() || window <= 0) return 0;
    x_error = 0;
    if (!XGetWindowAttributes(display, (Window)window, &a)) return 0;
    XTranslateCoordinates(display, (Window)window, DefaultRootWindow(display), 0, 0, &x, &y, &child);
    XSync(display, False);
    if (x_error) return 0;
    *r = (RECT){ x - a.border_width, y - a.border_width, x + a.width + a.border_width, y + a.height + a.border_width };
    return 1;
}

static int created_index(HWND window)
{
    for (int i = 0; i < MAX; i++)
        if (created[i].id == (Window)window) return i;
    return -1;
}

static void narrow(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0;
    for (; text && text[n] && n + 1 < size; n++) out[n] = text[n] < 128 ? (char)text[n] : '?';
    out[n] = 0;
}

HWND CreateWindowExW(uint32_t ex, const uint16_t *cls, const uint16_t *title, uint32_t style,
    int x, int y, int width, int height, HWND parent, HWND menu, HWND instance, void *parameter)
{
    char name[64], caption[128];
    int slot = created_index(0);
    if (!open_display() || slot < 0) { errno = INVALID_HANDLE; return 0; }
    narrow(cls, name, sizeof name);
    narrow(title, caption, sizeof caption);
    created[slot].id = create(name, (RECT){ x, y, x + width, y + height }, 0x8fa7c4, 0);
    strcpy(created[slot].cls, name);
    XStoreName(display, created[slot].id, caption);
    XSync(display, False);
    fprintf(stderr, "[user32 stand-in] CreateWindowExW %s \"%s\" -> 0x%lx\n", name, caption, created[slot].id);
    return (HWND)created[slot].id;
}

int ShowWindow(HWND window, int command)
{
    XWindowAttributes a;
    if (!open_display() || !XGetWindowAttributes(display, (Window)window, &a)) return 0;
    if (command == 0) XUnmapWindow(display, (Window)window);
    else XMapWindow(display, (Window)window);
    XSync(display, False);
    int slot = created_index(window);
    if (slot >= 0 && command == 0 && a.map_state == IsViewable)
    {
        created[slot].placed = (RECT){ 0 };
        fprintf(stderr, "[user32 stand-in] 0x%lx hidden\n", created[slot].id);
    }
    return a.map_state == IsViewable;
}

int SetWindowPos(HWND window, HWND after, int x, int y, int width, int height, uint32_t flags)
{
    RECT before;
    if (!rect_of(window, &before)) { errno = INVALID_HANDLE; return 0; }
    if (!(flags & 0x1)) XResizeWindow(display, (Window)window, width > 0 ? width : 1, height > 0 ? height : 1);
    if (!(flags & 0x2)) XMoveWindow(display, (Window)window, x, y);
    if (!(flags & 0x4))
    {
        if (after == 0 || after == -1) XRaiseWindow(display, (Window)window);
        else if (after == 1) XLowerWindow(display, (Window)window);
        else if (after != -2)
        {
            XWindowChanges changes = { .sibling = (Window)after, .stack_mode = Below };
            XConfigureWindow(display, (Window)window, CWSibling | CWStackMode, &changes);
        }
    }
    if (flags & 0x40) XMapWindow(display, (Window)window);
    if (flags & 0x80) XUnmapWindow(display, (Window)window);
    x_error = 0;
    XSync(display, False);
    if (x_error) { errno = INVALID_HANDLE; return 0; }
    int slot = created_index(window);
    RECT now;
    if (slot >= 0 && rect_of(window, &now) && (memcmp(&now, &created[slot].placed, sizeof now) || created[slot].after != (Window)after))
    {
        created[slot].placed = now;
        created[slot].after = (Window)after;
        fprintf(stderr, "[user32 stand-in] 0x%lx placed at %d,%d-%d,%d behind 0x%lx\n", created[slot].id,
            now.left, now.top, now.right, now.bottom, (unsigned long)after);
    }
    return 1;
}

int GetWindowRect(HWND window, RECT *r)
{
    if (rect_of(window, r)) return 1;
    errno = INVALID_HANDLE;
    return 0;
}

unsigned GetDpiForWindow(HWND window)
{
    refresh();
    return monitor_dpi;
}

/* GW_HWNDNEXT (2) is the window just below in the root's stacking order, GW_HWNDPREV (3) above. */
HWND GetWindow(HWND window, uint32_t command)
{
    Window root, parent, *children = NULL;
    unsigned count = 0;
    HWND found = 0;
    if (!open_display() || (command != 2 && command != 3)) return 0;
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
    for (unsigned i = 0; i < count; i++)
        if (children[i] == (Window)window)
            found = command == 2 ? (i > 0 ? (HWND)children[i - 1] : 0) : (i + 1 < count ? (HWND)children[i + 1] : 0);
    if (children) XFree(children);
    return found;
}

int IsWindowVisible(HWND window)
{
    XWindowAttributes a;
    x_error = 0;
    return open_display() && window > 0 && XGetWindowAttributes(display, (Window)window, &a) && !x_error
        && a.map_state == IsViewable;
}

int IsIconic(HWND window)
{
    return 0;
}

int DestroyWindow(HWND window)
{
    int slot = window ? created_index(window) : -1;
    if (slot < 0) { errno = INVALID_HANDLE; return 0; }
    XDestroyWindow(display, created[slot].id);
    XSync(display, False);
    fprintf(stderr, "[user32 stand-in] 0x%lx destroyed\n", created[slot].id);
    created[slot].id = 0;
    return 1;
}

int SetWindowRgn(HWND window, intptr_t region, int redraw)
{
    RECT r;
    return rect_of(window, &r) && region != 0;
}

HWND FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    char name[64];
    refresh();
    narrow(cls, name, sizeof name);
    for (int i = 0; i < described_count; i++)
        if (!strcmp(described[i].cls, name)) return (HWND)described[i].id;
    return 0;
}

intptr_t MonitorFromWindow(HWND window, uint32_t flags)
{
    return 1;
}

int GetMonitorInfoW(intptr_t monitor, MONITORINFO *info)
{
    refresh();
    if (monitor != 1 || info->size < sizeof *info) return 0;
    info->monitor = info->work = monitor_rect;
    info->flags = 1;
    for (int i = 0; i < described_count; i++)
        if (!strcmp(described[i].cls, "Shell_TrayWnd") && described[i].rect.bottom >= monitor_rect.bottom)
            info->work.bottom = described[i].rect.top;
    return 1;
}

HWND GetForegroundWindow(void)
{
    Window focus;
    int revert;
    refresh();
    if (!display) return 0;
    for (int i = 0; i < described_count; i++)
        if (described[i].foreground) return (HWND)described[i].id;
    XGetInputFocus(display, &focus, &revert);
    return focus > PointerRoot ? (HWND)focus : 0;
}

int GetClassNameW(HWND window, uint16_t *buffer, int capacity)
{
    const char *name = "";
    XClassHint hint = { 0 };
    int n = 0;
    refresh();
    for (int i = 0; i < described_count; i++)
        if (described[i].id == (Window)window) name = described[i].cls;
    x_error = 0;
    if (!*name && display && window > 0 && XGetClassHint(display, (Window)window, &hint) && !x_error && hint.res_class)
        name = hint.res_class;
    for (; name[n] && n + 1 < capacity; n++) buffer[n] = (unsigned char)name[n];
    if (capacity > 0) buffer[n] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return n;
}

uint32_t GetWindowThreadProcessId(HWND window, uint32_t *process)
{
    if (process) *process = 0;
    return 0;
}

intptr_t GetWindowLongPtrW(HWND window, int index)
{
    for (int i = 0; i < MAX; i++)
        if (longs[i].window == window && longs[i].index == index) return longs[i].value;
    return 0;
}

intptr_t SetWindowLongPtrW(HWND window, int index, intptr_t value)
{
    int free = -1;
    for (int i = 0; i < MAX; i++)
    {
        if (longs[i].window == window && longs[i].index == index)
        {
            intptr_t old = longs[i].value;
            longs[i].value = value;
            return old;
        }
        if (!longs[i].window && free < 0) free = i;
    }
    if (free >= 0) longs[free].window = window, longs[free].index = index, longs[free].value = value;
    return 0;
}

intptr_t CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height)
{
    return ++regions;
}

int DeleteObject(intptr_t object)
{
    return object != 0;
}

int DwmSetWindowAttribute(HWND window, uint32_t attribute, const void *value, int size)
{
    RECT r;
    refresh();
    return dwm_off ? E_FAIL : rect_of(window, &r) ? 0 : E_INVALIDARG;
}

int DwmGetWindowAttribute(HWND window, uint32_t attribute, void *value, int size)
{
    RECT r;
    if (dwm_off) return E_FAIL;
    if (!rect_of(window, &r)) return E_INVALIDARG;
    memset(value, 0, size);
    return 0;
}

int DwmRegisterThumbnail(HWND destination, HWND source, intptr_t *thumbnail)
{
    RECT r;
    *thumbnail = 0;
    refresh();
    if (dwm_off) return E_FAIL;
    if (!rect_of(destination, &r) || !rect_of(source, &r)) return E_INVALIDARG;
    if (thumbnail_count == thumbnail_capacity)
    {
        thumbnail_capacity = thumbnail_capacity ? thumbnail_capacity * 2 : 1024;
        thumbnails = realloc(thumbnails, thumbnail_capacity * sizeof *thumbnails);
    }
    thumbnails[thumbnail_count++] = (Window)source;
    *thumbnail = (intptr_t)thumbnail_count;
    return 0;
}

static Window thumbnail_source(intptr_t thumbnail)
{
    return thumbnail > 0 && (size_t)thumbnail <= thumbnail_count ? thumbnails[thumbnail - 1] : 0;
}

int DwmQueryThumbnailSourceSize(intptr_t thumbnail, int *size)
{
    RECT r;
    if (!thumbnail_source(thumbnail) || !rect_of((HWND)thumbnail_source(thumbnail), &r)) return E_INVALIDARG;
    size[0] = r.right - r.left;
    size[1] = r.bottom - r.top;
    return 0;
}

int DwmUpdateThumbnailProperties(intptr_t thumbnail, const void *properties)
{
    return thumbnail_source(thumbnail) ? 0 : E_INVALIDARG;
}

int DwmUnregisterThumbnail(intptr_t thumbnail)
{
    if (!thumbnail_source(thumbnail)) return E_INVALIDARG;
    thumbnails[thumbnail - 1] = 0;
    return 0;
}

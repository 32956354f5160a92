/*
 * Stand-in for the parts of the Windows shell (user32.dll, shell32.dll) that src/Shell.cs imports,
 * for running the program under Mono on Linux: built as libuser32.so and libshell32.so over X11.
 * A window handle is the X11 window id; top-level windows are the root window's children; the
 * property store keeps its string values as properties on the X11 window, so other processes read
 * them back.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef int (*EnumWindowsProc)(Window window, intptr_t parameter);
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, reserved1, reserved2, reserved3; void *value; void *extra; } PROPVARIANT;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define VT_EMPTY 0
#define VT_LPWSTR 31

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPropertyStore = { 0x886D8EEB, 0x8CF2, 0x4446, { 0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99 } };

static Display *display;
static XErrorHandler previous;
static WCHAR *appUserModelId;

/* Errors on this library's own connection (mostly windows that closed meanwhile) are ignored;
 * those of other connections in the process, such as Mono's WinForms, go to their handler. */
static int ignore(Display *d, XErrorEvent *error) { return d == display || !previous ? 0 : previous(d, error); }

static Display *connection(void)
{
    if (!display && (display = XOpenDisplay(NULL))) { previous = XSetErrorHandler(ignore); }
    return display;
}

/* The window's property of the given type, NUL-terminated, or NULL; free it with XFree. */
static unsigned char *property(Window window, const char *name, Atom type, unsigned long *count)
{
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    if (!connection() || XGetWindowProperty(display, window, XInternAtom(display, name, False), 0, 65536, False, type, &actual, &format, count, &after, &data) != Success) { return NULL; }
    if (actual != type) { if (data) { XFree(data); } return NULL; }
    return data;
}

static size_t utf16_length(const WCHAR *text) { size_t n = 0; while (text[n]) { n++; } return n; }

/* UTF-8 to UTF-16, at most capacity units before the NUL; returns the units written. */
static size_t utf8_to_utf16(const unsigned char *in, WCHAR *out, size_t capacity)
{
    size_t n = 0;
    while (*in && n < capacity)
    {
        uint32_t c = *in++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*in & 0xC0) == 0x80) { c = c << 6 | (*in++ & 0x3F); }
        if (c >= 0x10000) { if (n + 2 > capacity) { break; } c -= 0x10000; out[n++] = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF); }
        out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return n;
}

/* UTF-16 to a malloc'd UTF-8 string. */
static char *utf16_to_utf8(const WCHAR *in)
{
    char *out = malloc(utf16_length(in) * 3 + 1), *p = out;
    for (; *in; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00); }
        if (c < 0x80) { *p++ = c; }
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* user32 */

int EnumWindows(EnumWindowsProc callback, intptr_t parameter)
{
    Window root, parent, *children = NULL; unsigned int count;
    if (!connection() || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) { return 0; }
    /* XQueryTree lists bottom first; Windows enumerates topmost first. */
    for (unsigned int i = count; i-- > 0;) { if (!callback(children[i], parameter)) { break; } }
    if (children) { XFree(children); }
    return 1;
}

int IsWindowVisible(Window window)
{
    XWindowAttributes attributes;
    return connection() && XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
}

int IsIconic(Window window)
{
    unsigned long count; unsigned char *data = property(window, "WM_STATE", XInternAtom(connection(), "WM_STATE", False), &count);
    int iconic = data && count > 0 && *(long *)data == IconicState;
    if (data) { XFree(data); }
    return iconic;
}

/* Only SW_RESTORE is asked for: the window is mapped and raised. */
int ShowWindow(Window window, int command)
{
    int visible = IsWindowVisible(window);
    if (!display) { return 0; }
    XMapRaised(display, window);
    XFlush(display);
    return visible;
}

int SetForegroundWindow(Window window)
{
    if (!connection()) { return 0; }
    XMapRaised(display, window);
    XSetInputFocus(display, window, RevertToParent, CurrentTime);
    XSync(display, False);
    return 1;
}

uint32_t GetWindowThreadProcessId(Window window, uint32_t *processId)
{
    unsigned long count; unsigned char *data = property(window, "_NET_WM_PID", XA_CARDINAL, &count);
    uint32_t id = data && count > 0 ? (uint32_t)*(long *)data : 0;
    if (data) { XFree(data); }
    if (processId) { *processId = id; }
    return id;
}

int GetWindowTextW(Window window, WCHAR *text, int count)
{
    unsigned long length; unsigned char *data;
    if (count <= 0) { return 0; }
    data = property(window, "_NET_WM_NAME", XInternAtom(connection(), "UTF8_STRING", False), &length);
    if (!data) { text[0] = 0; return 0; }
    int written = (int)utf8_to_utf16(data, text, count - 1);
    XFree(data);
    return written;
}

/* WM_SETICON and every other message are accepted and ignored: Xvfb has no taskbar. */
intptr_t SendMessageW(Window window, uint32_t message, uintptr_t wParam, intptr_t lParam) { return 0; }

/* shell32 */

HRESULT SetCurrentProcessExplicitAppUserModelID(const WCHAR *appId)
{
    size_t size = (utf16_length(appId) + 1) * sizeof(WCHAR);
    free(appUserModelId);
    appUserModelId = memcpy(malloc(size), appId, size);
    return S_OK;
}

typedef struct PropertyStore { const struct PropertyStoreVtbl *vtbl; int references; Window window; } PropertyStore;
struct PropertyStoreVtbl
{
    HRESULT (*QueryInterface)(PropertyStore *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(PropertyStore *self);
    uint32_t (*Release)(PropertyStore *self);
    HRESULT (*GetCount)(PropertyStore *self, uint32_t *count);
    HRESULT (*GetAt)(PropertyStore *self, uint32_t index, PROPERTYKEY *key);
    HRESULT (*GetValue)(PropertyStore *self, const PROPERTYKEY *key, PROPVARIANT *value);
    HRESULT (*SetValue)(PropertyStore *self, const PROPERTYKEY *key, const PROPVARIANT *value);
    HRESULT (*Commit)(PropertyStore *self);
};

static HRESULT QueryInterface(PropertyStore *self, const GUID *iid, void **object)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IPropertyStore, sizeof(GUID))) { *object = NULL; return E_NOINTERFACE; }
    self->references++;
    *object = self;
    return S_OK;
}

static uint32_t AddRef(PropertyStore *self) { return ++self->references; }

static uint32_t Release(PropertyStore *self)
{
    int left = --self->references;
    if (!left) { free(self); }
    return left;
}

static HRESULT GetCount(PropertyStore *self, uint32_t *count) { return E_NOTIMPL; }
static HRESULT GetAt(PropertyStore *self, uint32_t index, PROPERTYKEY *key) { return E_NOTIMPL; }

/* The X11 property that holds a key's value. */
static void key_name(const PROPERTYKEY *key, char *name)
{
    sprintf(name, "_PKEY_%08X_%04X_%04X_%u", key->fmtid.Data1, key->fmtid.Data2, key->fmtid.Data3, key->pid);
}

static HRESULT GetValue(PropertyStore *self, const PROPERTYKEY *key, PROPVARIANT *value)
{
    char name[64]; unsigned long length; unsigned char *data;
    key_name(key, name);
    memset(value, 0, sizeof(PROPVARIANT));
    if (!(data = property(self->window, name, XInternAtom(display, "UTF8_STRING", False), &length))) { return S_OK; }
    value->vt = VT_LPWSTR;
    value->value = malloc((length + 1) * sizeof(WCHAR));
    utf8_to_utf16(data, value->value, length);
    XFree(data);
    return S_OK;
}

static HRESULT SetValue(PropertyStore *self, const PROPERTYKEY *key, const PROPVARIANT *value)
{
    char name[64];
    key_name(key, name);
    if (value->vt == VT_EMPTY) { XDeleteProperty(display, self->window, XInternAtom(display, name, False)); return S_OK; }
    if (value->vt != VT_LPWSTR) { return E_INVALIDARG; }
    char *text = utf16_to_utf8(value->value);
    XChangeProperty(display, self->window, XInternAtom(display, name, False), XInternAtom(display, "UTF8_STRING", False), 8, PropModeReplace, (unsigned char *)text, strlen(text));
    free(text);
    return S_OK;
}

static HRESULT Commit(PropertyStore *self)
{
    XSync(display, False);
    return S_OK;
}

static const struct PropertyStoreVtbl PropertyStoreVtbl = { QueryInterface, AddRef, Release, GetCount, GetAt, GetValue, SetValue, Commit };

HRESULT SHGetPropertyStoreForWindow(Window window, const GUID *iid, void **object)
{
    *object = NULL;
    if (!connection()) { return E_FAIL; }
    PropertyStore *store = malloc(sizeof(PropertyStore));
    *store = (PropertyStore) { &PropertyStoreVtbl, 1, window };
    HRESULT result = QueryInterface(store, iid, object);
    Release(store);
    return result;
}

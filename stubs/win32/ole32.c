/* Plain stand-in for the Windows UI Automation COM server, for the program under Mono on Linux;
 * not Windows. ole32's CoCreateInstance hands out an IUIAutomation whose elements stand for the
 * stand-in's fake shell windows (state.c) plus one windowless element: the input indicator
 * button inside TrayInputIndicatorWClass, named by the state key tray_indicator_name.
 * Objects are C structs whose first field points to a vtable laid out as the interop assembly
 * declares the interface (slot 0-2 IUnknown); only the slots the program calls do work, every
 * other slot answers E_NOTIMPL. Strings go out as BSTRs in the layout Mono frees. */
#define _GNU_SOURCE
#include "state.h"
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define UIA_E_ELEMENTNOTAVAILABLE ((HRESULT)0x80040201)

#define UIA_ButtonControlTypeId 50000
#define UIA_PaneControlTypeId 50033
#define DEFAULT_INDICATOR_NAME "ENG US keyboard"

/* Slot counts and the slots that do work (0-based, counting IUnknown's three). */
enum { AUTOMATION_SLOTS = 58, SLOT_ELEMENT_FROM_HANDLE = 6, SLOT_RAW_VIEW_WALKER = 16 };
enum { WALKER_SLOTS = 16, SLOT_FIRST_CHILD = 4, SLOT_NEXT_SIBLING = 6 };
enum {
    ELEMENT_SLOTS = 85, SLOT_PROCESS_ID = 20, SLOT_CONTROL_TYPE = 21, SLOT_NAME = 23,
    SLOT_AUTOMATION_ID = 29, SLOT_NATIVE_HANDLE = 36
};

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUIAutomation =
    {0x30CBE57D, 0xD9D0, 0x452A, {0xAB, 0x13, 0x7A, 0xC5, 0xAC, 0x48, 0x25, 0xEE}};
static const GUID IID_IUIAutomationTreeWalker =
    {0x4042C624, 0x389C, 0x4AFC, {0xA6, 0x30, 0x9D, 0xF8, 0x54, 0xA5, 0x41, 0xFC}};
static const GUID IID_IUIAutomationElement =
    {0xD22108AA, 0x8AC5, 0x49A5, {0x83, 0x7B, 0x37, 0xBB, 0xB3, 0xD7, 0x59, 0x1E}};

/* A node of the tree: a fake window, or the windowless button inside the window hwnd. */
struct node { uintptr_t hwnd; int button; };

/* One struct for all three kinds of object; the vtable tells them apart. */
struct obj {
    void **vtbl;
    int refs;
    struct node node;               /* elements only */
};

static void *automation_vtbl[AUTOMATION_SLOTS], *walker_vtbl[WALKER_SLOTS],
    *element_vtbl[ELEMENT_SLOTS];

static const GUID *own_iid(const struct obj *o)
{
    return o->vtbl == automation_vtbl ? &IID_IUIAutomation
         : o->vtbl == walker_vtbl ? &IID_IUIAutomationTreeWalker : &IID_IUIAutomationElement;
}

/* ---- IUnknown ---- */

static HRESULT obj_query_interface(struct obj *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!iid || (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, own_iid(o), sizeof *iid)))
        return E_NOINTERFACE;
    __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    *out = o;
    return S_OK;
}

static uint32_t obj_add_ref(struct obj *o)
{
    return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t obj_release(struct obj *o)
{
    int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) free(o);
    return (uint32_t)(left < 0 ? 0 : left);
}

/* Every slot without its own function; extra arguments are ignored by the C calling convention. */
static HRESULT not_implemented(void *self)
{
    (void)self;
    return E_NOTIMPL;
}

static struct obj *obj_new(void **vtbl, struct node n)
{
    struct obj *o = malloc(sizeof *o);
    if (o) *o = (struct obj){vtbl, 1, n};
    return o;
}

/* ---- the tree over the fake windows ---- */

/* Children in raw-view order: the child windows in FindWindowEx order, then the windowless
 * button when the node is the input indicator window. hwnd 0 stands for the desktop, whose
 * children are the top-level windows. */
static int child_nodes(struct node n, struct node out[FAKE_MAX + 1])
{
    struct fake_win w[FAKE_MAX];
    int k = fake_windows(w), c = 0;
    if (n.button) return 0;
    for (int i = 0; i < k; i++)
        if (w[i].parent == n.hwnd) out[c++] = (struct node){w[i].hwnd, 0};
    if (n.hwnd == HWND_INPUTIND) out[c++] = (struct node){HWND_INPUTIND, 1};
    return c;
}

/* The fake window behind the node (the button's is its parent window); 0 when it is gone. */
static int node_window(struct node n, struct fake_win *f)
{
    return fake_window(n.hwnd, f);
}

static int node_parent(struct node n, struct node *parent)
{
    struct fake_win f;
    if (!node_window(n, &f)) return 0;
    *parent = n.button ? (struct node){n.hwnd, 0} : (struct node){f.parent, 0};
    return 1;
}

static HRESULT hand_out_element(struct node n, void **out)
{
    struct obj *e = obj_new(element_vtbl, n);
    *out = e;
    return e ? S_OK : E_OUTOFMEMORY;
}

/* The element behind an interface pointer the caller passes in; NULL if it is not one of ours. */
static struct obj *as_element(void *p)
{
    struct obj *o = p;
    return o && o->vtbl == element_vtbl ? o : NULL;
}

/* ---- BSTR ---- */

/* UTF-8 to a BSTR: 4-byte byte length, UTF-16LE characters, 2-byte zero; the pointer handed out
 * points past the length (Mono frees it as such). */
static uint16_t *bstr_from_utf8(const char *s)
{
    size_t n = strlen(s), k = 0;
    uint32_t *base = malloc(4 + 2 * (n + 1));
    if (!base) return NULL;
    uint16_t *w = (uint16_t *)(base + 1);
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        else if (c >= 0x80) c = 0xFFFD;                 /* stray continuation byte */
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (more) c = 0xFFFD;                           /* truncated sequence */
        if (c >= 0x10000) {
            c -= 0x10000;
            w[k++] = (uint16_t)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        w[k++] = (uint16_t)c;
    }
    w[k] = 0;
    *base = (uint32_t)(2 * k);
    return w;
}

static HRESULT give_string(const char *s, uint16_t **out)
{
    *out = bstr_from_utf8(s);
    return *out ? S_OK : E_OUTOFMEMORY;
}

/* ---- IUIAutomation ---- */

static HRESULT automation_element_from_handle(struct obj *self, void *hwnd, void **out)
{
    struct fake_win f;
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!hwnd) return E_INVALIDARG;
    if (!fake_window((uintptr_t)hwnd, &f)) return E_FAIL;
    return hand_out_element((struct node){(uintptr_t)hwnd, 0}, out);
}

static HRESULT automation_raw_view_walker(struct obj *self, void **out)
{
    (void)self;
    if (!out) return E_POINTER;
    *out = obj_new(walker_vtbl, (struct node){0, 0});
    return *out ? S_OK : E_OUTOFMEMORY;
}

/* ---- IUIAutomationTreeWalker (raw view) ---- */

static HRESULT walker_first_child(struct obj *self, void *element, void **out)
{
    struct obj *e = as_element(element);
    struct node kids[FAKE_MAX + 1];
    struct fake_win f;
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!e) return E_INVALIDARG;
    if (!node_window(e->node, &f)) return UIA_E_ELEMENTNOTAVAILABLE;
    return child_nodes(e->node, kids) ? hand_out_element(kids[0], out) : S_OK;
}

static HRESULT walker_next_sibling(struct obj *self, void *element, void **out)
{
    struct obj *e = as_element(element);
    struct node parent, kids[FAKE_MAX + 1];
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!e) return E_INVALIDARG;
    if (!node_parent(e->node, &parent)) return UIA_E_ELEMENTNOTAVAILABLE;
    int n = child_nodes(parent, kids);
    for (int i = 0; i + 1 < n; i++)
        if (kids[i].hwnd == e->node.hwnd && kids[i].button == e->node.button)
            return hand_out_element(kids[i + 1], out);
    return S_OK;                            /* last child: no sibling */
}

/* ---- IUIAutomationElement: current properties, read live from the window table ---- */

static HRESULT element_process_id(struct obj *self, int32_t *out)
{
    struct fake_win f;
    if (!out) return E_POINTER;
    if (!node_window(self->node, &f)) return UIA_E_ELEMENTNOTAVAILABLE;
    *out = (int32_t)f.pid;
    return S_OK;
}

static HRESULT element_control_type(struct obj *self, int32_t *out)
{
    struct fake_win f;
    if (!out) return E_POINTER;
    if (!node_window(self->node, &f)) return UIA_E_ELEMENTNOTAVAILABLE;
    *out = self->node.button ? UIA_ButtonControlTypeId : UIA_PaneControlTypeId;
    return S_OK;
}

/* A window's name is its title, or its class name when it has none; the button's name is the
 * state key tray_indicator_name, re-read on every call. */
static HRESULT element_name(struct obj *self, uint16_t **out)
{
    struct fake_win f;
    char name[512];
    if (!out) return E_POINTER;
    *out = NULL;
    if (!node_window(self->node, &f)) return UIA_E_ELEMENTNOTAVAILABLE;
    if (!self->node.button) return give_string(*f.title ? f.title : f.cls, out);
    if (!state_get("tray_indicator_name", name, sizeof name)) strcpy(name, DEFAULT_INDICATOR_NAME);
    return give_string(name, out);
}

/* A window's automation id is its class name; the button's a fixed plain id. */
static HRESULT element_automation_id(struct obj *self, uint16_t **out)
{
    struct fake_win f;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!node_window(self->node, &f)) return UIA_E_ELEMENTNOTAVAILABLE;
    return give_string(self->node.button ? "InputIndicatorButton" : f.cls, out);
}

static HRESULT element_native_handle(struct obj *self, void **out)
{
    struct fake_win f;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!node_window(self->node, &f)) return UIA_E_ELEMENTNOTAVAILABLE;
    *out = self->node.button ? NULL : (void *)self->node.hwnd;
    return S_OK;
}

/* ---- vtables and the entry point ---- */

static void fill(void **vtbl, int slots)
{
    vtbl[0] = (void *)obj_query_interface;
    vtbl[1] = (void *)obj_add_ref;
    vtbl[2] = (void *)obj_release;
    for (int i = 3; i < slots; i++) vtbl[i] = (void *)not_implemented;
}

__attribute__((constructor)) static void build_vtables(void)
{
    fill(automation_vtbl, AUTOMATION_SLOTS);
    automation_vtbl[SLOT_ELEMENT_FROM_HANDLE] = (void *)automation_element_from_handle;
    automation_vtbl[SLOT_RAW_VIEW_WALKER] = (void *)automation_raw_view_walker;
    fill(walker_vtbl, WALKER_SLOTS);
    walker_vtbl[SLOT_FIRST_CHILD] = (void *)walker_first_child;
    walker_vtbl[SLOT_NEXT_SIBLING] = (void *)walker_next_sibling;
    fill(element_vtbl, ELEMENT_SLOTS);
    element_vtbl[SLOT_PROCESS_ID] = (void *)element_process_id;
    element_vtbl[SLOT_CONTROL_TYPE] = (void *)element_control_type;
    element_vtbl[SLOT_NAME] = (void *)element_name;
    element_vtbl[SLOT_AUTOMATION_ID] = (void *)element_automation_id;
    element_vtbl[SLOT_NATIVE_HANDLE] = (void *)element_native_handle;
}

/* Any class id gives a new IUIAutomation (the program asks only for CUIAutomation); the object
 * is handed out through QueryInterface, so an interface it lacks gives E_NOINTERFACE. */
STUB_EXPORT HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context,
                                     const GUID *iid, void **out)
{
    (void)clsid; (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (outer) return (HRESULT)0x80040110;  /* CLASS_E_NOAGGREGATION */
    struct obj *a = obj_new(automation_vtbl, (struct node){0, 0});
    if (!a) return E_OUTOFMEMORY;
    HRESULT hr = obj_query_interface(a, iid, out);
    obj_release(a);
    return hr;
}

/*
 * Stand-in for user32's keyboard calls on X11, for running the bridge under Mono on Linux, where
 * Mono finds this library for [DllImport("user32.dll")]. It exports just the functions that the
 * project imports: SetWindowsHookEx, UnhookWindowsHookEx, CallNextHookEx and keybd_event.
 *
 * Key presses and releases on the X display (DISPLAY) are read with the RECORD extension and
 * handed to the installed WH_KEYBOARD_LL hooks, newest first, as WM_KEYDOWN/WM_KEYUP with the
 * Windows virtual-key code. keybd_event sends the key through XTEST, so the focused X window gets
 * it, and the hooks see it flagged LLKHF_INJECTED; a virtual key with no X key still reaches the
 * hooks, injected. X cannot swallow a key, so a hook's return value is not enforced. Hooks are
 * called on the reader's thread, not on the thread that installed them.
 */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/Xproto.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define KEYEVENTF_KEYUP 0x0002
#define LLKHF_INJECTED 0x10
#define LLKHF_UP 0x80
#define MAX_HOOKS 16
#define MAX_PENDING 64

typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);

typedef struct {
    uint32_t vkCode, scanCode, flags, time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

/* Virtual-key code to keysym; the first entry for a keysym is the code the hooks see. */
static const struct { unsigned vk; KeySym keysym; } keymap[] = {
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x0D, XK_KP_Enter},
    {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End},
    {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down},
    {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R},
    {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal},
    {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R},
    {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
    {0xA5, XK_ISO_Level3_Shift}, {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma},
    {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave},
    {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
    {0xE2, XK_less}, {0x10, XK_Shift_L}, {0x11, XK_Control_L}, {0x12, XK_Alt_L},
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static HOOKPROC hooks[MAX_HOOKS];
static int hook_count;
static pthread_t reader;
static int reader_started;
static Display *inject_display;
/* Keys sent by keybd_event that the reader has not seen come back yet. */
static struct { KeyCode keycode; int up; uintptr_t extra; } pending[MAX_PENDING];
static int pending_count;

static KeySym vk_to_keysym(unsigned vk)
{
    if ((vk >= '0' && vk <= '9')) return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x82) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof keymap / sizeof keymap[0]; i++)
        if (keymap[i].vk == vk) return keymap[i].keysym;
    return NoSymbol;
}

static unsigned keysym_to_vk(KeySym keysym)
{
    if (keysym >= XK_0 && keysym <= XK_9) return '0' + (keysym - XK_0);
    if (keysym >= XK_a && keysym <= XK_z) return 'A' + (keysym - XK_a);
    if (keysym >= XK_KP_0 && keysym <= XK_KP_9) return 0x60 + (keysym - XK_KP_0);
    if (keysym >= XK_F1 && keysym <= XK_F19) return 0x70 + (keysym - XK_F1);
    for (size_t i = 0; i < sizeof keymap / sizeof keymap[0]; i++)
        if (keymap[i].keysym == keysym) return keymap[i].vk;
    return 0;
}

/* Calls the newest hook; each hook reaches the older ones through CallNextHookEx. */
static void dispatch(unsigned vk, int up, int injected, uint32_t time, uintptr_t extra)
{
    KBDLLHOOKSTRUCT data = {vk, 0, (injected ? LLKHF_INJECTED : 0) | (up ? LLKHF_UP : 0), time, extra};
    pthread_mutex_lock(&lock);
    HOOKPROC top = hook_count > 0 ? hooks[hook_count - 1] : NULL;
    pthread_mutex_unlock(&lock);
    if (top)
        top(0, up ? WM_KEYUP : WM_KEYDOWN, (intptr_t)&data);
}

static void on_record(XPointer closure, XRecordInterceptData *record)
{
    Display *display = (Display *)closure;
    if (record->category == XRecordFromServer && record->data_len > 0) {
        const unsigned char *event = record->data;
        int up = event[0] == KeyRelease;
        KeyCode keycode = event[1];
        KeySym keysym = XkbKeycodeToKeysym(display, keycode, 0, 0);
        unsigned vk = keysym_to_vk(keysym);
        if (!vk) vk = keysym_to_vk(XkbKeycodeToKeysym(display, keycode, 0, 1));
        int injected = 0;
        uintptr_t extra = 0;
        pthread_mutex_lock(&lock);
        for (int i = 0; i < pending_count; i++) {
            if (pending[i].keycode == keycode && pending[i].up == up) {
                injected = 1;
                extra = pending[i].extra;
                for (int j = i + 1; j < pending_count; j++) pending[j - 1] = pending[j];
                pending_count--;
                break;
            }
        }
        pthread_mutex_unlock(&lock);
        if (vk)
            dispatch(vk, up, injected, ((const xEvent *)event)->u.keyButtonPointer.time, extra);
    }
    XRecordFreeData(record);
}

static void *read_keys(void *started)
{
    Display *control = XOpenDisplay(NULL), *data = XOpenDisplay(NULL);
    XRecordRange *range = XRecordAllocRange();
    XRecordClientSpec clients = XRecordAllClients;
    XRecordContext context = 0;
    if (control && data && range) {
        range->device_events.first = KeyPress;
        range->device_events.last = KeyRelease;
        context = XRecordCreateContext(control, 0, &clients, 1, &range, 1);
        XSync(control, False);
    }
    *(volatile int *)started = context ? 1 : -1;
    if (!context) {
        fprintf(stderr, "user32 stand-in: cannot record keys on the X display\n");
        return NULL;
    }
    XRecordEnableContext(data, context, on_record, (XPointer)control);
    return NULL;
}

intptr_t SetWindowsHookEx(int idHook, HOOKPROC lpfn, void *hMod, uint32_t dwThreadId)
{
    (void)hMod;
    (void)dwThreadId;
    if (idHook != WH_KEYBOARD_LL || !lpfn)
        return 0;
    pthread_mutex_lock(&lock);
    if (!reader_started) {
        static volatile int started;
        if (pthread_create(&reader, NULL, read_keys, (void *)&started) == 0) {
            pthread_mutex_unlock(&lock);
            while (!started) sched_yield();
            pthread_mutex_lock(&lock);
            reader_started = started == 1;
        }
    }
    intptr_t handle = 0;
    if (reader_started && hook_count < MAX_HOOKS) {
        hooks[hook_count++] = lpfn;
        handle = (intptr_t)lpfn;
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int UnhookWindowsHookEx(intptr_t hhk)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hook_count; i++) {
        if ((intptr_t)hooks[i] == hhk) {
            for (int j = i + 1; j < hook_count; j++) hooks[j - 1] = hooks[j];
            hook_count--;
            found = 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

intptr_t CallNextHookEx(intptr_t hhk, int nCode, intptr_t wParam, intptr_t lParam)
{
    HOOKPROC next = NULL;
    pthread_mutex_lock(&lock);
    for (int i = hook_count - 1; i > 0; i--)
        if ((intptr_t)hooks[i] == hhk) next = hooks[i - 1];
    pthread_mutex_unlock(&lock);
    return next ? next(nCode, wParam, lParam) : 0;
}

void keybd_event(uint8_t bVk, uint8_t bScan, uint32_t dwFlags, uintptr_t dwExtraInfo)
{
    (void)bScan;
    int up = (dwFlags & KEYEVENTF_KEYUP) != 0;
    pthread_mutex_lock(&lock);
    if (!inject_display)
        inject_display = XOpenDisplay(NULL);
    KeySym keysym = vk_to_keysym(bVk);
    KeyCode keycode = inject_display && keysym != NoSymbol ? XKeysymToKeycode(inject_display, keysym) : 0;
    if (keycode && pending_count < MAX_PENDING) {
        pending[pending_count].keycode = keycode;
        pending[pending_count].up = up;
        pending[pending_count].extra = dwExtraInfo;
        pending_count++;
        XTestFakeKeyEvent(inject_display, keycode, up ? False : True, CurrentTime);
        XSync(inject_display, False);
        pthread_mutex_unlock(&lock);
        return;
    }
    pthread_mutex_unlock(&lock);
    dispatch(bVk, up, 1, 0, dwExtraInfo);
}

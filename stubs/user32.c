/* Stand-in for Windows' user32.dll on X11, for running R Macro Studio under Mono (not Windows' library).
 * Built into libuser32.so beside the assemblies; Mono finds it for DllImport("user32.dll").
 * keybd_event, mouse_event and SetCursorPos inject through XTest; VkKeyScanW knows the US layout's printable ASCII;
 * GetAsyncKeyState asks the X server; low-level keyboard and mouse hooks are fed from one thread that reads
 * the X server's input through the RECORD extension (they cannot swallow input). There are no global hotkeys. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, MAX_HOOKS = 32 };

static pthread_mutex_t inject_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *inject_display;

/* Windows virtual-key codes and their keysyms; ranges (letters, digits, F keys, numpad digits) are in vk_keysym. */
static const unsigned long key_table[][2] = {
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L}, {0x11, XK_Control_L}, {0x12, XK_Alt_L},
    {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home},
    {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2D, XK_Insert}, {0x2E, XK_Delete},
    {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6C, XK_KP_Separator}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide},
    {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
    {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash},
    {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
};
enum { KEY_TABLE_SIZE = sizeof key_table / sizeof key_table[0] };

static KeySym vk_keysym(int vk) {
    if ((vk >= '0' && vk <= '9')) return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (int i = 0; i < KEY_TABLE_SIZE; i++) if ((int)key_table[i][0] == vk) return key_table[i][1];
    return NoSymbol;
}

/* The reverse: left/right modifier codes (0xA0-0xA5) win, as low-level hooks report them. */
static int keysym_vk(KeySym ks) {
    if (ks >= XK_0 && ks <= XK_9) return '0' + (int)(ks - XK_0);
    if (ks >= XK_a && ks <= XK_z) return 'A' + (int)(ks - XK_a);
    if (ks >= XK_A && ks <= XK_Z) return 'A' + (int)(ks - XK_A);
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + (int)(ks - XK_KP_0);
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + (int)(ks - XK_F1);
    for (int i = KEY_TABLE_SIZE - 1; i >= 0; i--) if (key_table[i][1] == ks) return (int)key_table[i][0];
    return 0;
}

static Display *injector(void) {
    if (!inject_display) inject_display = XOpenDisplay(NULL);
    return inject_display;
}

void keybd_event(unsigned char vk, unsigned char scan, uint32_t flags, uintptr_t extra) {
    pthread_mutex_lock(&inject_lock);
    Display *d = injector();
    KeyCode code = d ? XKeysymToKeycode(d, vk_keysym(vk)) : 0;
    if (code) { XTestFakeKeyEvent(d, code, (flags & 2) ? False : True, CurrentTime); XSync(d, False); }
    pthread_mutex_unlock(&inject_lock);
}

int SetCursorPos(int x, int y) {
    pthread_mutex_lock(&inject_lock);
    Display *d = injector();
    if (d) { XTestFakeMotionEvent(d, -1, x, y, CurrentTime); XSync(d, False); }
    pthread_mutex_unlock(&inject_lock);
    return d != NULL;
}

void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, uintptr_t extra) {
    static const uint32_t button_flags[][3] = { {0x0002, 1, True}, {0x0004, 1, False}, {0x0008, 3, True}, {0x0010, 3, False} };
    pthread_mutex_lock(&inject_lock);
    Display *d = injector();
    if (d) {
        for (int i = 0; i < 4; i++) if (flags & button_flags[i][0]) XTestFakeButtonEvent(d, button_flags[i][1], button_flags[i][2], CurrentTime);
        if (flags & 0x0800) {
            int delta = (int32_t)data, clicks = abs(delta) / 120 > 0 ? abs(delta) / 120 : 1;
            for (int i = 0; delta != 0 && i < clicks; i++) {
                XTestFakeButtonEvent(d, delta > 0 ? 4 : 5, True, CurrentTime);
                XTestFakeButtonEvent(d, delta > 0 ? 4 : 5, False, CurrentTime);
            }
        }
        XSync(d, False);
    }
    pthread_mutex_unlock(&inject_lock);
}

short VkKeyScanW(unsigned short ch) {
    static const char plain[] = "`-=[]\\;',./", shifted[] = "~_+{}|:\"<>?", shifted_digits[] = ")!@#$%^&*(";
    static const unsigned char oem[] = {0xC0, 0xBD, 0xBB, 0xDB, 0xDD, 0xDC, 0xBA, 0xDE, 0xBC, 0xBE, 0xBF};
    if (ch == ' ' || (ch >= '0' && ch <= '9')) return (short)ch;
    if (ch >= 'A' && ch <= 'Z') return (short)(0x100 | ch);
    if (ch >= 'a' && ch <= 'z') return (short)(ch - 'a' + 'A');
    if (ch == 0 || ch > 0x7E) return -1;
    const char *p;
    if ((p = strchr(plain, ch))) return oem[p - plain];
    if ((p = strchr(shifted, ch))) return (short)(0x100 | oem[p - shifted]);
    if ((p = strchr(shifted_digits, ch))) return (short)(0x100 | ('0' + (p - shifted_digits)));
    return -1;
}

short GetAsyncKeyState(int vk) {
    int down = 0;
    pthread_mutex_lock(&inject_lock);
    Display *d = injector();
    if (d && (vk == 1 || vk == 2 || vk == 4)) {
        Window root, child; int rx, ry, wx, wy; unsigned int mask;
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
        down = mask & (vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : Button2Mask);
    } else if (d) {
        char keys[32];
        XQueryKeymap(d, keys);
        int vks[2] = { vk, vk >= 0x10 && vk <= 0x12 ? 0xA0 + 2 * (vk - 0x10) + 1 : vk };
        for (int i = 0; i < 2; i++) {
            KeyCode code = XKeysymToKeycode(d, vk_keysym(vks[i]));
            if (code && (keys[code / 8] & (1 << (code % 8)))) down = 1;
        }
    }
    pthread_mutex_unlock(&inject_lock);
    return down ? (short)0x8000 : 0;
}

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk) { return 0; }
int UnregisterHotKey(void *hwnd, int id) { return 0; }

/* Low-level hooks: one RECORD thread calls the installed procedures, newest first. */
static struct { int type; HOOKPROC proc; } hooks[MAX_HOOKS];
static pthread_mutex_t hook_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t hook_cond = PTHREAD_COND_INITIALIZER;
static int calls_under_way, record_started;
static Display *record_control;
static XRecordContext record_context;
static pthread_t record_thread;
static unsigned char keycode_vk[256];

static void call_hooks(int type, uintptr_t msg, void *data) {
    HOOKPROC procs[MAX_HOOKS]; int n = 0;
    pthread_mutex_lock(&hook_lock);
    for (int i = MAX_HOOKS - 1; i >= 0; i--) if (hooks[i].proc && hooks[i].type == type) procs[n++] = hooks[i].proc;
    calls_under_way++;
    pthread_mutex_unlock(&hook_lock);
    for (int i = 0; i < n; i++) procs[i](0, msg, (intptr_t)data);
    pthread_mutex_lock(&hook_lock);
    calls_under_way--;
    pthread_cond_broadcast(&hook_cond);
    pthread_mutex_unlock(&hook_lock);
}

static void record_callback(XPointer closure, XRecordInterceptData *d) {
    if (d->category == XRecordStartOfData) {
        pthread_mutex_lock(&hook_lock); record_started = 1; pthread_cond_broadcast(&hook_cond); pthread_mutex_unlock(&hook_lock);
    }
    if (d->category == XRecordFromServer && d->data) {
        unsigned char *e = (unsigned char *)d->data;
        int type = e[0] & 0x7f, detail = e[1];
        uint32_t time = d->server_time;
        if (type == KeyPress || type == KeyRelease) {
            KBDLLHOOKSTRUCT k = { keycode_vk[detail], detail, type == KeyRelease ? 0x80 : 0, time, 0 };
            if (k.vkCode) call_hooks(WH_KEYBOARD_LL, type == KeyPress ? 0x100 : 0x101, &k);
        } else if (type == ButtonPress || type == ButtonRelease || type == MotionNotify) {
            MSLLHOOKSTRUCT m = { *(int16_t *)(e + 20), *(int16_t *)(e + 22), 0, 0, time, 0 };
            uintptr_t msg = 0;
            if (type == MotionNotify) msg = 0x200;
            else if (detail == 1) msg = type == ButtonPress ? 0x201 : 0x202;
            else if (detail == 3) msg = type == ButtonPress ? 0x204 : 0x205;
            else if (detail == 2) msg = type == ButtonPress ? 0x207 : 0x208;
            else if ((detail == 4 || detail == 5) && type == ButtonPress) { msg = 0x20A; m.mouseData = (uint32_t)(detail == 4 ? 120 : -120) << 16; }
            if (msg) call_hooks(WH_MOUSE_LL, msg, &m);
        }
    }
    XRecordFreeData(d);
}

static void *record_main(void *arg) {
    Display *data = XOpenDisplay(NULL);
    if (data) { XRecordEnableContext(data, record_context, record_callback, NULL); XCloseDisplay(data); }
    pthread_mutex_lock(&hook_lock); record_started = -1; pthread_cond_broadcast(&hook_cond); pthread_mutex_unlock(&hook_lock);
    return NULL;
}

/* Called with hook_lock held, when the first hook is installed. */
static int start_record(void) {
    int major, minor;
    if (!(record_control = XOpenDisplay(NULL))) return 0;
    if (!XRecordQueryVersion(record_control, &major, &minor)) { XCloseDisplay(record_control); record_control = NULL; return 0; }
    int min_code, max_code;
    XDisplayKeycodes(record_control, &min_code, &max_code);
    for (int code = min_code; code <= max_code && code < 256; code++) keycode_vk[code] = keysym_vk(XkbKeycodeToKeysym(record_control, code, 0, 0));
    XRecordRange *range = XRecordAllocRange();
    range->device_events.first = KeyPress; range->device_events.last = MotionNotify;
    XRecordClientSpec clients = XRecordAllClients;
    record_context = XRecordCreateContext(record_control, 0, &clients, 1, &range, 1);
    XFree(range);
    XSync(record_control, False);
    record_started = 0;
    pthread_create(&record_thread, NULL, record_main, NULL);
    struct timespec until; clock_gettime(CLOCK_REALTIME, &until); until.tv_sec += 5;
    while (record_started == 0 && pthread_cond_timedwait(&hook_cond, &hook_lock, &until) == 0) { }
    return record_started == 1;
}

static void stop_record(void) {
    XRecordDisableContext(record_control, record_context);
    XSync(record_control, False);
    pthread_mutex_unlock(&hook_lock);
    pthread_join(record_thread, NULL);
    pthread_mutex_lock(&hook_lock);
    XRecordFreeContext(record_control, record_context);
    XCloseDisplay(record_control);
    record_control = NULL;
}

void *SetWindowsHookEx(int type, HOOKPROC proc, void *module, uint32_t thread) {
    void *handle = NULL;
    if (type != WH_KEYBOARD_LL && type != WH_MOUSE_LL) return NULL;
    pthread_mutex_lock(&hook_lock);
    int installed = 0;
    for (int i = 0; i < MAX_HOOKS; i++) installed |= hooks[i].proc != NULL;
    if (installed || start_record()) {
        for (int i = 0; i < MAX_HOOKS && !handle; i++) if (!hooks[i].proc) { hooks[i].type = type; hooks[i].proc = proc; handle = (void *)(intptr_t)(i + 1); }
    } else if (record_control) stop_record();
    pthread_mutex_unlock(&hook_lock);
    return handle;
}

int UnhookWindowsHookEx(void *hook) {
    intptr_t i = (intptr_t)hook - 1, installed = 0;
    if (i < 0 || i >= MAX_HOOKS) return 0;
    pthread_mutex_lock(&hook_lock);
    hooks[i].proc = NULL;
    if (!pthread_equal(pthread_self(), record_thread)) while (calls_under_way) pthread_cond_wait(&hook_cond, &hook_lock);
    for (int j = 0; j < MAX_HOOKS; j++) installed |= hooks[j].proc != NULL;
    if (!installed && record_control) stop_record();
    pthread_mutex_unlock(&hook_lock);
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam) { return 0; }

using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

public class HotkeyListener {
    internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] internal static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")] internal static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] internal static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);
    internal const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    internal static IntPtr Module { get { return Marshal.GetHINSTANCE(typeof(HotkeyListener).Module); } }

    readonly Func<Keys, bool> onKey; readonly HookProc proc; IntPtr hook;
    public HotkeyListener(Func<Keys, bool> onKey) { this.onKey = onKey; proc = KeyboardProc; }
    public void Start() { if (hook == IntPtr.Zero) hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, Module, 0); }
    public void Stop() { if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
    IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam) {
        int msg = wParam.ToInt32();
        if (nCode >= 0 && (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN) && onKey((Keys)Marshal.ReadInt32(lParam))) return (IntPtr)1;
        return CallNextHookEx(hook, nCode, wParam, lParam);
    }
}

public class Recorder {
    const int WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205, WM_MOUSEWHEEL = 0x20A;
    readonly Action<MacroEvent> onEvent; readonly HotkeyListener.HookProc keyboardProc, mouseProc;
    IntPtr keyboardHook, mouseHook; SynchronizationContext context; int lastTick;

    public Recorder(Action<MacroEvent> onEvent) { this.onEvent = onEvent; keyboardProc = KeyboardProc; mouseProc = MouseProc; }
    public bool Start() {
        context = SynchronizationContext.Current ?? new SynchronizationContext();
        lastTick = Environment.TickCount;
        keyboardHook = HotkeyListener.SetWindowsHookEx(HotkeyListener.WH_KEYBOARD_LL, keyboardProc, HotkeyListener.Module, 0);
        mouseHook = HotkeyListener.SetWindowsHookEx(HotkeyListener.WH_MOUSE_LL, mouseProc, HotkeyListener.Module, 0);
        if (keyboardHook != IntPtr.Zero && mouseHook != IntPtr.Zero) return true;
        Stop();
        return false;
    }
    public void Stop() {
        if (keyboardHook != IntPtr.Zero) HotkeyListener.UnhookWindowsHookEx(keyboardHook);
        if (mouseHook != IntPtr.Zero) HotkeyListener.UnhookWindowsHookEx(mouseHook);
        keyboardHook = mouseHook = IntPtr.Zero;
    }
    IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam) {
        int msg = wParam.ToInt32();
        Keys key = (Keys)Marshal.ReadInt32(lParam);
        string action = msg == HotkeyListener.WM_KEYDOWN || msg == HotkeyListener.WM_SYSKEYDOWN ? "누르기" : msg == HotkeyListener.WM_KEYUP || msg == HotkeyListener.WM_SYSKEYUP ? "떼기" : null;
        if (nCode >= 0 && key != Keys.F11 && action != null) Record(new MacroEvent { Type = "Keyboard", Key = key.ToString(), Action = action });
        return HotkeyListener.CallNextHookEx(keyboardHook, nCode, wParam, lParam);
    }
    IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam) {
        int msg = wParam.ToInt32();
        string action = msg == WM_LBUTTONDOWN ? "왼쪽 누르기" : msg == WM_LBUTTONUP ? "왼쪽 떼기" : msg == WM_RBUTTONDOWN ? "오른쪽 누르기" : msg == WM_RBUTTONUP ? "오른쪽 떼기" : msg == WM_MOUSEWHEEL ? "휠" : null;
        if (nCode >= 0 && action != null) Record(new MacroEvent { Type = "Mouse", Action = action, X = Marshal.ReadInt32(lParam), Y = Marshal.ReadInt32(lParam, 4), Wheel = Marshal.ReadInt32(lParam, 8) >> 16 });
        return HotkeyListener.CallNextHookEx(mouseHook, nCode, wParam, lParam);
    }
    void Record(MacroEvent ev) {
        int now = Environment.TickCount, elapsed = now - lastTick;
        lastTick = now;
        context.Post(state => { if (elapsed > 0) onEvent(new MacroEvent { Type = "Delay", DelayMode = "Time", DelayMs = elapsed }); onEvent(ev); }, null);
    }
}

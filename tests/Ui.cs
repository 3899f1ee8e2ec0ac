using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the program as a user does: its window, its dialogs, and keys and mouse on the X display (through the user32 stand-in).
static class Ui {
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] public static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extra);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    // A new main window (behind the licence check) with these macros, shown, closed when the test is done.
    public static void With(Action<RMacroStudio> test, params Macro[] macros) {
        foreach (string file in new[] { "r_macro_project.xml", "key_macro.ini", "license.dat" }) File.Delete(Path.Combine(Dir, file));
        RMacroStudio window = new RMacroStudio();
        try {
            Project(window).Macros.AddRange(macros);
            Call(window, "RefreshList");
            window.Show();
            Pump(300);
            test(window);
        } finally {
            Set(window, "stopRequested", true);
            WaitFor(() => !Get<bool>(window, "isRunning"));
            Pump(100);
            window.Close();
            Pump(100);
        }
    }
    public static MacroProject Project(RMacroStudio window) { return (MacroProject)Get(window, "project"); }
    public static T Get<T>(object o, string name) { return (T)Get(o, name); }
    public static object Get(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }
    public static void Set(object o, string name, object value) { o.GetType().GetField(name, Any).SetValue(o, value); }
    public static object Call(object o, string name, params object[] args) {
        return ((o as Type) ?? o.GetType()).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o is Type ? null : o, args);
    }
    public static void Pump(int ms) { Stopwatch watch = Stopwatch.StartNew(); while (watch.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); } }
    public static void WaitFor(Func<bool> done, int ms = 8000) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done()) { Assert.True(watch.ElapsedMilliseconds < ms, "timed out"); Application.DoEvents(); Thread.Sleep(10); }
    }
    public static Control Find(Control root, string text) {
        foreach (Control c in root.Controls) { if (c.Text == text) return c; Control found = Find(c, text); if (found != null) return found; }
        return null;
    }
    public static void Click(Control root, string text) { ((Button)Find(root, text)).PerformClick(); }
    public static void Key(Keys key, bool down = true, bool up = true) { if (down) keybd_event((byte)key, 0, 0, UIntPtr.Zero); if (up) keybd_event((byte)key, 0, 2, UIntPtr.Zero); }

    // Runs the action and answers the modal dialogs that it opens, one step a dialog in their order;
    // gives back each dialog's caption, with a message box's text after a colon.
    public static List<string> Answer(Action action, params Action<Form>[] steps) {
        List<Form> seen = new List<Form>(); List<string> shown = new List<string>();
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 }) {
            timer.Tick += (s, e) => {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (top == null || seen.Contains(top)) return;
                seen.Add(top);
                FieldInfo message = top.GetType().GetField("msgbox_text", Any);
                shown.Add(top.Text + (message == null ? "" : ": " + message.GetValue(top)));
                Action<Form> step = seen.Count <= steps.Length ? steps[seen.Count - 1] : f => f.DialogResult = DialogResult.Abort;
                top.BeginInvoke((MethodInvoker)(() => step(top)));
            };
            timer.Start();
            action();
        }
        Assert.Equal(steps.Length, shown.Count);
        return shown;
    }
    public static readonly Action<Form> Ok = f => f.DialogResult = DialogResult.OK;
    public static Action<Form> Enter(string text) { return f => { f.Controls.OfType<TextBox>().First().Text = text; f.DialogResult = DialogResult.OK; }; }
    public static Action<Form> OpenFile(string path) {
        return f => { f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; Click(f, "Open"); };
    }
}

// The licence server stand-in (stubs/license_server.py), started for one test; Lines holds what it printed.
sealed class LicenseServer : IDisposable {
    readonly Process process;
    public readonly List<string> Lines = new List<string>();
    public LicenseServer(params string[] args) {
        string script = Path.GetFullPath(Path.Combine(Ui.Dir, "../../../../stubs/license_server.py"));
        process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true });
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
        process.BeginOutputReadLine();
        Ui.WaitFor(() => { lock (Lines) return Lines.Count > 0; });
    }
    public void Dispose() { process.Kill(); process.WaitForExit(); }
}

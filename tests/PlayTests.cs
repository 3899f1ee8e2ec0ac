using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PlayTests {
    // A macro that first clicks into the 매크로 파일 box, then plays the events.
    static Macro Typing(RMacroStudio window, string name, params MacroEvent[] events) {
        TextBox box = Ui.Get<TextBox>(window, "fileBox");
        Point p = box.PointToScreen(new Point(box.Width / 2, box.Height / 2));
        Macro macro = new Macro { Name = name };
        macro.Events.Add(new MacroEvent { Type = "Mouse", Action = "왼쪽 클릭", X = p.X, Y = p.Y });
        macro.Events.AddRange(events);
        Ui.Project(window).Macros.Add(macro);
        Ui.Call(window, "RefreshList");
        return macro;
    }
    static MacroEvent Text(string text) { return new MacroEvent { Type = "Text", Text = text }; }
    static MacroEvent Key(string key, string action) { return new MacroEvent { Type = "Keyboard", Key = key, Action = action }; }
    static MacroEvent Block(string type, int repeat = 0) { return new MacroEvent { Type = type, Repeat = repeat }; }
    static void RunToEnd(RMacroStudio window, int index) {
        Ui.Get<TextBox>(window, "fileBox").Text = "";
        Label status = Ui.Get<Label>(window, "statusLabel");
        status.Text = "";
        Ui.Get<RadioButton>(window, "runMode").Checked = true;
        Ui.Get<ListBox>(window, "macroList").SelectedIndex = index;
        Ui.Key(Keys.F2);
        Ui.WaitFor(() => status.Text == "실행 완료" || status.Text == "실행 중지됨", 20000);
    }
    static bool Stops(RMacroStudio window, MacroEvent ev) {
        Ui.Set(window, "stopRequested", false);
        Ui.Call(window, "ExecuteEvent", ev);
        return Ui.Get<bool>(window, "stopRequested");
    }

    [Fact]
    public void RunTypesIntoTheFileBoxRepeatsAndStopsByButtonF3AndItsOwnKeys() {
        Ui.With(window => {
            Macro typing = Typing(window, "타자", Text("Hi!"), Key("D1", "누르고 떼기"), Key("LShiftKey", "누르기"), Key("A", "누르고 떼기"), Key("LShiftKey", "떼기"), new MacroEvent { Type = "Delay", DelayMs = 700 });
            typing.Repeat = 2;
            Ui.Key(Keys.F2);
            Ui.WaitFor(() => Ui.Get<Label>(window, "statusLabel").Text == "편집 모드에서는 실행 안 됨");
            RunToEnd(window, 0);
            Assert.Equal("Hi!1AHi!1A", Ui.Get<TextBox>(window, "fileBox").Text);
            Macro endless = new Macro { Name = "무한", Repeat = 0, StartKey = "F5", StopKey = "F6" };
            endless.Events.Add(new MacroEvent { Type = "Delay", DelayMs = 50 });
            Ui.Project(window).Macros.Add(endless);
            Ui.Call(window, "RefreshList");
            Ui.Get<ListBox>(window, "macroList").SelectedIndex = 1;
            Action[] starts = { () => Ui.Click(window, "실행"), () => Ui.Key(Keys.F2), () => Ui.Key(Keys.F5) }, stops = { () => Ui.Click(window, "중지"), () => Ui.Key(Keys.F3), () => Ui.Key(Keys.F6) };
            for (int i = 0; i < 3; i++) {
                starts[i]();
                Ui.WaitFor(() => Ui.Get<bool>(window, "isRunning"));
                Ui.Pump(300);
                Assert.True(Ui.Get<bool>(window, "isRunning"));
                Ui.Get<Label>(window, "statusLabel").Text = "";
                stops[i]();
                Ui.WaitFor(() => Ui.Get<Label>(window, "statusLabel").Text == "실행 중지됨");
            }
            // Text the layout cannot type is pasted whole (it reaches the box only where a window manager runs), never typed in part first.
            Typing(window, "한글", Text("ab한"));
            RunToEnd(window, 2);
            Assert.Contains(Ui.Get<TextBox>(window, "fileBox").Text, new[] { "", "ab한" });
        });
    }

    [Fact]
    public void RepeatBlocksCriticalSectionsCallsAndStopPlayInOrder() {
        Ui.With(window => {
            Macro called = new Macro { Name = "호출됨" }, parallel = new Macro { Name = "병렬" };
            called.Events.Add(Text("c"));
            parallel.Events.Add(new MacroEvent { Type = "Delay", DelayMs = 400 });
            parallel.Events.Add(Text("p"));
            Ui.Project(window).Macros.AddRange(new[] { called, parallel });
            Typing(window, "블록", Block("RepeatStart", 3), Text("ab"), Block("RepeatStart", 2), Text("x"), Block("RepeatEnd"), Block("RepeatEnd"),
                Block("CriticalEnter"), Text("-"), Block("CriticalLeave"), Block("RepeatStart", 20), new MacroEvent { Type = "Keyboard", Key = "Z", Probability = 1 }, Block("RepeatEnd"),
                new MacroEvent { Type = "Call", Text = "호출됨" }, new MacroEvent { Type = "StopMacro", Text = "블록" }, Text("never"));
            RunToEnd(window, 2);
            Assert.Matches("^abxxabxxabxx-z{0,5}c$", Ui.Get<TextBox>(window, "fileBox").Text);
            Typing(window, "병렬 호출", new MacroEvent { Type = "Call", Text = "병렬", Parallel = true }, Text("m"));
            RunToEnd(window, 3);
            Assert.Equal("mp", Ui.Get<TextBox>(window, "fileBox").Text);
        });
    }

    [Fact]
    public void ConditionsDecideWhetherTheMacroGoesOn() {
        Ui.With(window => {
            Point header = window.PointToScreen(new Point(520, 90)), logo = window.PointToScreen(new Point(28, 22));
            string image = Path.Combine(Path.GetTempPath(), "condition_logo.png");
            using (Bitmap bitmap = new Bitmap(56, 56)) {
                using (Graphics g = Graphics.FromImage(bitmap)) g.CopyFromScreen(logo, Point.Empty, bitmap.Size);
                bitmap.Save(image);
            }
            Func<string, int, MacroEvent> color = (type, red) => new MacroEvent { Type = type, ConditionMode = "Color", X = header.X, Y = header.Y, R = red, G = 30, B = 46, Tolerance = 10 };
            Func<string, MacroEvent> picture = (path) => new MacroEvent { Type = "Condition", ConditionMode = "Image", ImagePath = path, Tolerance = 20, X = logo.X - 20, Y = logo.Y - 20, RandomX = logo.X + 100, RandomY = logo.Y + 100 };
            Assert.False(Stops(window, color("ColorCondition", 18)));
            Assert.True(Stops(window, color("ColorCondition", 200)));
            Assert.False(Stops(window, color("Condition", 18)));
            MacroEvent inverted = color("Condition", 18); inverted.ConditionInvert = true;
            Assert.True(Stops(window, inverted));
            MacroEvent goesOn = color("Condition", 200); goesOn.FailureAction = "Continue";
            Assert.False(Stops(window, goesOn));
            MacroEvent retried = color("Condition", 200); retried.RetryCount = 2; retried.RetryIntervalMs = 150;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(Stops(window, retried));
            Assert.InRange(watch.ElapsedMilliseconds, 300, 3000);
            Assert.False(Stops(window, picture(image)));
            Assert.True(Stops(window, picture(image + ".없음")));
            MacroEvent found = picture(image); found.Type = "ImageCondition";
            Assert.False(Stops(window, found));
        });
    }

    [Fact]
    public void DelaysWaitForTimeClockKeysAndScreenColour() {
        Ui.With(window => {
            int[] delays = Enumerable.Range(0, 200).Select(i => (int)Ui.Call(window, "DelayMilliseconds", new MacroEvent { DelayMs = 1000, RandomPercent = 30 })).ToArray();
            Assert.InRange(delays.Min(), 700, 999);
            Assert.InRange(delays.Max(), 1001, 1300);
            Func<MacroEvent, Thread> wait = ev => { Thread t = new Thread(() => Ui.Call(window, "ExecuteEvent", ev)); t.Start(); return t; };
            Stopwatch watch = Stopwatch.StartNew();
            wait(new MacroEvent { Type = "Delay", DelayMode = "Time", DelayMs = 300 }).Join();
            Assert.InRange(watch.ElapsedMilliseconds, 290, 2000);
            DateTime target = DateTime.Now.AddSeconds(2);
            target = target.AddTicks(-(target.Ticks % TimeSpan.TicksPerSecond));
            wait(new MacroEvent { Type = "Delay", DelayMode = "Clock", TargetHour = target.Hour, TargetMinute = target.Minute, TargetSecond = target.Second }).Join();
            Assert.InRange(DateTime.Now, target, target.AddSeconds(1));
            Thread key = wait(new MacroEvent { Type = "Delay", DelayMode = "Key", WaitKey = "K", WaitCtrl = true });
            Ui.Key(Keys.K, up: false);
            Assert.False(key.Join(400));
            Ui.Key(Keys.LControlKey, up: false);
            Assert.True(key.Join(2000));
            Thread release = wait(new MacroEvent { Type = "Delay", DelayMode = "Key", WaitKey = "K", WaitKeyRelease = true });
            Assert.False(release.Join(400));
            Ui.Key(Keys.K, down: false);
            Ui.Key(Keys.LControlKey, down: false);
            Assert.True(release.Join(2000));
            Point header = window.PointToScreen(new Point(520, 90));
            Assert.True(wait(new MacroEvent { Type = "Delay", DelayMode = "Color", X = header.X, Y = header.Y, R = 18, G = 30, B = 46 }).Join(2000));
            Thread colour = wait(new MacroEvent { Type = "Delay", DelayMode = "Color", X = header.X, Y = header.Y, R = 255 });
            Assert.False(colour.Join(400));
            Ui.Set(window, "stopRequested", true);
            Assert.True(colour.Join(2000));
        });
    }

    [Fact]
    public void MouseEventsMoveInTheirRandomAreaPressAndScroll() {
        Macro[] many = Enumerable.Range(1, 60).Select(i => new Macro { Name = "M" + i }).ToArray();
        Ui.With(window => {
            for (int i = 0; i < 20; i++) {
                Ui.Call(window, "ExecuteEvent", new MacroEvent { Type = "Mouse", Action = "이동", X = 300, Y = 300, RandomX = 5, RandomY = 8 });
                Assert.InRange(Cursor.Position.X, 295, 305);
                Assert.InRange(Cursor.Position.Y, 292, 308);
            }
            Ui.Call(window, "ExecuteEvent", new MacroEvent { Type = "Mouse", Action = "오른쪽 누르기", X = 10, Y = 10 });
            Assert.NotEqual(0, Ui.GetAsyncKeyState(2) & 0x8000);
            Ui.Call(window, "ExecuteEvent", new MacroEvent { Type = "Mouse", Action = "오른쪽 떼기", X = 10, Y = 10 });
            Assert.Equal(0, Ui.GetAsyncKeyState(2) & 0x8000);
            ListBox list = Ui.Get<ListBox>(window, "macroList");
            Point p = list.PointToScreen(new Point(list.Width / 2, list.Height / 2));
            Ui.Call(window, "ExecuteEvent", new MacroEvent { Type = "Mouse", Action = "왼쪽 클릭", X = p.X, Y = p.Y });
            Ui.Pump(200);
            Ui.Call(window, "ExecuteEvent", new MacroEvent { Type = "Mouse", Action = "휠", X = p.X, Y = p.Y, Wheel = -360 });
            Ui.WaitFor(() => list.TopIndex > 0);
        }, many);
    }

    [Fact]
    public void RecordingTurnsInputIntoAMacroThatPlaysItBack() {
        Ui.With(window => {
            TextBox box = Ui.Get<TextBox>(window, "fileBox");
            Point p = box.PointToScreen(new Point(box.Width / 2, box.Height / 2));
            Ui.Key(Keys.F11);
            Ui.WaitFor(() => Ui.Get<Label>(window, "statusLabel").Text == "기록 중... F11로 종료");
            Ui.SetCursorPos(p.X, p.Y);
            Ui.mouse_event(2, 0, 0, 0, UIntPtr.Zero);
            Ui.mouse_event(4, 0, 0, 0, UIntPtr.Zero);
            Ui.Pump(200);
            Ui.Key(Keys.G);
            Ui.Key(Keys.O);
            Ui.Pump(200);
            Ui.Key(Keys.F11);
            Ui.WaitFor(() => Ui.Get<Label>(window, "statusLabel").Text == "기록 완료");
            Assert.Equal("go", box.Text);
            Macro recorded = Ui.Project(window).Macros.Single();
            Assert.Equal("Macro Rec. 1", recorded.Name);
            Assert.Equal(new[] { "마우스: 왼쪽 누르기 (" + p.X + ", " + p.Y + ")", "마우스: 왼쪽 떼기 (" + p.X + ", " + p.Y + ")", "키보드: G 누르기", "키보드: G 떼기", "키보드: O 누르기", "키보드: O 떼기" },
                recorded.Events.Where(e => e.Type != "Delay").Select(e => e.ToString()));
            Assert.Contains(recorded.Events, e => e.Type == "Delay" && e.DelayMode == "Time" && e.DelayMs > 0);
            Ui.SetCursorPos(5, 5);
            RunToEnd(window, 0);
            Assert.Equal("go", box.Text);
        });
    }
}

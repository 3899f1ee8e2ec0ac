using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    static string[] Items(RMacroStudio window) { return Ui.Get<ListBox>(window, "macroList").Items.Cast<object>().Select(i => i.ToString()).ToArray(); }
    static void Select(RMacroStudio window, int index) { Ui.Get<ListBox>(window, "macroList").SelectedIndex = index; }

    [Fact]
    public void WindowOpensWithHeaderCardsListButtonsAndTray() {
        Ui.With(window => {
            Assert.Equal(3, window.Controls.OfType<SurfacePanel>().Count());
            foreach (string button in new[] { "실행", "중지", "...", "저장", "^", "v", "기록", "추가", "편집", "복사", "삭제", "설정", "입력상태", "실행상태", "라이선스", "종료" })
                Assert.IsType<NiceButton>(Ui.Find(window, button));
            Assert.Equal("0개 매크로 기록됨.", Ui.Find(window, "0개 매크로 기록됨.").Text);
            Assert.True(Ui.Get<NotifyIcon>(window, "trayIcon").Visible);
        });
    }

    [Fact]
    public void MacroListAddsEditsCopiesDeletesAndMoves() {
        Macro first = new Macro { Name = "첫째", StartKey = "F5", StopKey = "F6" };
        first.Events.Add(new MacroEvent { Type = "Text", Text = "a" });
        Ui.With(window => {
            MacroProject project = Ui.Project(window);
            Ui.Answer(() => Ui.Click(window, "추가"), f => { f.Controls.OfType<TextBox>().First().Text = "둘째"; f.DialogResult = DialogResult.OK; });
            Assert.Equal(new[] { "첫째 - 시작: F5, 중지: F6", "둘째" }, Items(window));
            Assert.Equal(1, project.Macros[1].Repeat);
            Select(window, 0);
            Ui.Answer(() => Ui.Click(window, "편집"), f => { f.Controls.OfType<TextBox>().First().Text = "버림"; f.DialogResult = DialogResult.Cancel; });
            Assert.Equal("첫째", project.Macros[0].Name);
            Ui.Answer(() => Ui.Click(window, "편집"), f => { f.Controls.OfType<NumericUpDown>().First().Value = 0; f.DialogResult = DialogResult.OK; });
            Assert.Equal(0, project.Macros[0].Repeat);
            Select(window, 0);
            Ui.Click(window, "복사");
            Assert.Equal("첫째 복사 - 시작: F5, 중지: F6", Items(window)[2]);
            project.Macros[2].Events[0].Text = "b";
            Assert.Equal("a", project.Macros[0].Events[0].Text);
            Select(window, 2);
            Ui.Click(window, "^");
            Assert.Equal(new[] { "첫째", "첫째 복사", "둘째" }, project.Macros.Select(m => m.Name));
            Ui.Click(window, "v");
            Ui.Click(window, "v");
            Assert.Equal(2, Ui.Get<ListBox>(window, "macroList").SelectedIndex);
            Ui.Click(window, "삭제");
            Assert.Equal(new[] { "첫째", "둘째" }, project.Macros.Select(m => m.Name));
            Assert.Equal("2개 매크로 기록됨.", Ui.Get<Label>(window, "countLabel").Text);
        }, first);
    }

    [Fact]
    public void SaveWritesProjectAndIniThatANewWindowReadsBack() {
        Macro macro = new Macro { Name = "저장", StartKey = "F7", Repeat = 3 };
        macro.Events.Add(new MacroEvent { Type = "Delay", DelayMode = "Clock", TargetHour = 7 });
        Ui.With(window => {
            Ui.Get<TextBox>(window, "fileBox").Text = "old.m";
            Ui.Click(window, "저장");
            Assert.Contains("macroFileName=\"old.m\"", File.ReadAllLines(Path.Combine(Ui.Dir, "key_macro.ini"), Encoding.Default));
            RMacroStudio again = new RMacroStudio();
            again.Show();
            try {
                Assert.Equal("old.m", Ui.Get<TextBox>(again, "fileBox").Text);
                Macro read = Ui.Project(again).Macros.Single();
                Assert.Equal(new object[] { "저장", "F7", 3, "지연 시각: 07:00:00" }, new object[] { read.Name, read.StartKey, read.Repeat, read.Events[0].ToString() });
            } finally { again.Close(); }
        }, macro);
    }

    [Fact]
    public void OpenMacroFileReadsAProjectOrImportsTheOlderProgramsBinaryFile() {
        string xml = Path.Combine(Path.GetTempPath(), "other_project.xml");
        File.WriteAllText(xml, "<MacroProject><Macros><Macro><Name>가져옴</Name><Repeat>2</Repeat></Macro></Macros><EventDelay>10</EventDelay></MacroProject>");
        byte[] bytes = new byte[4 + 3 * 600];
        BitConverter.GetBytes(2).CopyTo(bytes, 0);
        Action<int, string> text = (at, s) => Encoding.Default.GetBytes(s).CopyTo(bytes, at);
        text(4, "구글 검색"); BitConverter.GetBytes(0x70).CopyTo(bytes, 260); BitConverter.GetBytes(0x71).CopyTo(bytes, 264);
        text(300, "C:\\img\\ok.png"); BitConverter.GetBytes(30).CopyTo(bytes, 556); BitConverter.GetBytes(10 | 20 << 16).CopyTo(bytes, 560); BitConverter.GetBytes(110 | 220 << 16).CopyTo(bytes, 564);
        text(600, "배송 확인");
        text(900, "배송 확인"); BitConverter.GetBytes(0x41).CopyTo(bytes, 1156); BitConverter.GetBytes(0x1B).CopyTo(bytes, 1160);
        string binary = Path.Combine(Path.GetTempPath(), "old_macro.m");
        File.WriteAllBytes(binary, bytes);
        Ui.With(window => {
            Ui.Answer(() => Ui.Click(window, "..."), Ui.OpenFile(xml));
            Assert.Equal(new[] { "가져옴" }, Items(window));
            Assert.Equal(10, Ui.Project(window).EventDelay);
            Ui.Answer(() => Ui.Click(window, "..."), Ui.OpenFile(binary));
            Assert.Equal(new[] { "구글 검색 - 시작: F1, 중지: F2", "배송 확인 - 시작: A, 중지: Escape" }, Items(window));
            MacroEvent image = Ui.Project(window).Macros[0].Events[0], call = Ui.Project(window).Macros[0].Events[1];
            Assert.Equal(new object[] { "ImageCondition", "C:\\img\\ok.png", 30, 10, 20, 110, 220 }, new object[] { image.Type, image.ImagePath, image.Tolerance, image.X, image.Y, image.RandomX, image.RandomY });
            Assert.Equal("매크로 호출: 배송 확인 (순차적 실행)", call.ToString());
            Assert.Equal("old_macro.m", Ui.Get<TextBox>(window, "fileBox").Text);
        });
    }

    [Fact]
    public void F12TogglesRunAndEditModeAndF10AddsTheMousePosition() {
        Ui.With(window => {
            RadioButton runMode = Ui.Get<RadioButton>(window, "runMode");
            Ui.Key(Keys.F12);
            Ui.WaitFor(() => runMode.Checked);
            Assert.Equal("실행 모드", Ui.Get<Label>(window, "statusLabel").Text);
            Ui.Key(Keys.F12);
            Ui.WaitFor(() => !runMode.Checked);
            Select(window, 0);
            Ui.SetCursorPos(123, 234);
            Ui.Key(Keys.F10);
            Ui.WaitFor(() => Ui.Project(window).Macros[0].Events.Count == 1);
            Assert.Equal("마우스: 이동 (123, 234)", Ui.Project(window).Macros[0].Events[0].ToString());
        }, new Macro { Name = "위치" });
    }

    [Fact]
    public void StatusAndLicenceButtonsShowTheirDialogs() {
        Ui.With(window => {
            Assert.Equal(new[] { "라이선스 정보" }, Ui.Answer(() => Ui.Click(window, "라이선스"), Ui.Ok));
            Assert.StartsWith("설정: 설정 파일: " + Path.Combine(Ui.Dir, "key_macro.ini"), Ui.Answer(() => Ui.Click(window, "설정"), Ui.Ok)[0]);
            Assert.Equal("입력상태: F11 기록, F10 마우스 위치 추가, F12 실행/편집 전환", Ui.Answer(() => Ui.Click(window, "입력상태"), Ui.Ok)[0]);
            Assert.Equal("실행상태: 대기 중", Ui.Answer(() => Ui.Click(window, "실행상태"), Ui.Ok)[0]);
        });
    }

    [Fact]
    public void TrayMenuOpensRunsStopsShowsTheLicenceAndEnds() {
        Ui.With(window => {
            ToolStripItemCollection items = Ui.Get<NotifyIcon>(window, "trayIcon").ContextMenuStrip.Items;
            Func<string, ToolStripItem> item = text => items.Cast<ToolStripItem>().First(i => i.Text == text);
            window.Hide();
            item("열기").PerformClick();
            Assert.True(window.Visible);
            Ui.Get<RadioButton>(window, "runMode").Checked = true;
            item("선택 매크로 실행").PerformClick();
            Ui.WaitFor(() => Ui.Get<bool>(window, "isRunning"));
            item("실행 중지").PerformClick();
            Ui.WaitFor(() => Ui.Get<Label>(window, "statusLabel").Text == "실행 중지됨");
            Assert.Equal(new[] { "라이선스 정보" }, Ui.Answer(() => item("라이선스 정보").PerformClick(), Ui.Ok));
            item("종료").PerformClick();
            Assert.True(window.IsDisposed || !window.Visible);
        }, new Macro { Name = "무한", Repeat = 0 });
    }

    [Fact]
    public void KeyNamesAreReadInTheFormsThatMacrosUse() {
        Func<string, object> parse = name => { object[] args = { name, null }; return (bool)Ui.Call(typeof(RMacroStudio), "TryParseKeyName", args) ? args[1] : null; };
        Assert.Equal(new object[] { Keys.A, Keys.D7, Keys.NumPad3, Keys.Delete, Keys.OemCloseBrackets, Keys.Oemcomma, Keys.F11, Keys.LShiftKey, null, null },
            new[] { "a", "7", "Numpad3", "del", "]}", ",<", "f11", "LShiftKey", "", "없는키" }.Select(parse));
    }
}

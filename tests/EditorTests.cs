using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class EditorTests {
    static Action<Form> Choose(params string[] texts) {
        return f => { foreach (string text in texts) { Control c = Ui.Find(f, text); if (c is RadioButton) ((RadioButton)c).Checked = true; else ((CheckBox)c).Checked = true; } f.DialogResult = DialogResult.OK; };
    }

    [Fact]
    public void EditorAddsAnEventThroughEachDialogAndDeletesTheSelectedOne() {
        string image = Path.Combine(Path.GetTempPath(), "editor_image.png");
        using (Bitmap bitmap = new Bitmap(4, 4)) bitmap.Save(image);
        string[] buttons = { "키보드", "마우스", "대기/시간지연", "문자열", "이미지", "색상", "조건문", "매크로 호출", "반복구간", "독점실행구간" };
        string[] listed = null;
        // Typed by hand, then the pointer leaves the dialog and comes back to 확인: the typed position stays.
        Action<Form> mouse = f => {
            NumericUpDown x = f.Controls.OfType<NumericUpDown>().First(); Control ok = Ui.Find(f, "확인"); Point p = ok.PointToScreen(new Point(5, 5));
            x.Focus(); x.Value = 7; Ui.SetCursorPos(5, 5); Ui.Pump(200); ok.Focus(); Ui.SetCursorPos(p.X, p.Y); Ui.Pump(200); f.DialogResult = DialogResult.OK;
        };
        Ui.With(window => {
            Ui.Answer(() => Ui.Click(window, "추가"),
                editor => {
                    foreach (string button in buttons) Ui.Click(editor, button);
                    ListBox list = editor.Controls.OfType<ListBox>().Single();
                    list.SelectedIndex = 3;
                    Ui.Click(editor, "삭제");
                    listed = list.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    editor.DialogResult = DialogResult.OK;
                },
                Ui.Ok, mouse, Choose("키 입력 대기:", "Ctrl", "뗄 때"), Ui.Enter("지워질 문자열"), Ui.OpenFile(image),
                Choose("색상 조건", "조건이 안 맞으면 계속", "실패해도 계속"), Choose("병렬 실행"), Choose("반복구간에서 나옴"), Ui.Ok);
            Macro added = Ui.Project(window).Macros[1];
            Assert.Equal("Macro 2", added.Name);
            Assert.Equal(new[] { "Keyboard", "Mouse", "Delay", "ImageCondition", "ColorCondition", "Condition", "Call", "RepeatEnd", "CriticalEnter" }, added.Events.Select(e => e.Type));
            Assert.Equal(added.Events.Select(e => e.ToString()), listed);
            Assert.Equal("키보드: A 누르고 떼기", listed[0]);
            Assert.Equal(7, added.Events[1].X);
            Assert.Equal("키 입력 대기: Ctrl+A 뗄 때", listed[2]);
            Assert.Equal("이미지: " + image, listed[3]);
            Assert.EndsWith(", 조건이 안 맞으면 계속, 실패해도 계속, 재확인 0회", listed[5]);
            Assert.Equal("매크로 호출: 기존 (병렬 실행)", listed[6]);
        }, new Macro { Name = "기존" });
    }
}

using System;
using System.Windows.Forms;

public class MacroEditor : SimpleDialog {
    public Macro Macro { get; private set; }
    TextBox nameBox; ComboBox startKey, stopKey; NumericUpDown repeat; ListBox events;

    public MacroEditor(Macro macro, MacroProject project) : base("매크로 편집", 560, 500) {
        Macro = macro;
        Controls.Add(new Label { Left = 18, Top = 18, Width = 70, Text = "이름:" });
        nameBox = new TextBox { Left = 90, Top = 14, Width = 200, Text = macro.Name }; Controls.Add(nameBox);
        Controls.Add(new Label { Left = 310, Top = 18, Width = 80, Text = "반복 횟수:" });
        repeat = new NumericUpDown { Left = 390, Top = 14, Width = 70, Minimum = 0, Maximum = 65535, Value = Math.Max(0, macro.Repeat) }; Controls.Add(repeat);
        Controls.Add(new Label { Left = 466, Top = 18, Width = 90, Text = "(0: 무한)" });
        Controls.Add(new Label { Left = 18, Top = 52, Width = 70, Text = "시작 키:" });
        startKey = KeyCombo(90, 48, macro.StartKey);
        Controls.Add(new Label { Left = 250, Top = 52, Width = 70, Text = "중지 키:" });
        stopKey = KeyCombo(320, 48, macro.StopKey);
        events = new ListBox { Left = 18, Top = 86, Width = 400, Height = 360, IntegralHeight = false }; Controls.Add(events);
        foreach (MacroEvent ev in macro.Events) events.Items.Add(ev);
        AddEventButton("키보드", 0, EventFactory.Keyboard);
        AddEventButton("마우스", 1, EventFactory.Mouse);
        AddEventButton("대기/시간지연", 2, EventFactory.Delay);
        AddEventButton("문자열", 3, EventFactory.Text);
        AddEventButton("이미지", 4, EventFactory.Image);
        AddEventButton("색상", 5, EventFactory.Color);
        AddEventButton("조건문", 6, EventFactory.Condition);
        AddEventButton("매크로 호출", 7, () => EventFactory.Call(project));
        AddEventButton("반복구간", 8, EventFactory.Repeat);
        AddEventButton("독점실행구간", 9, EventFactory.Critical);
        Button delete = new Button { Left = 430, Top = 86 + 10 * 32, Width = 112, Height = 28, Text = "삭제" };
        delete.Click += (s, e) => { int i = events.SelectedIndex; if (i < 0) return; Macro.Events.RemoveAt(i); events.Items.RemoveAt(i); };
        Controls.Add(delete);
    }
    ComboBox KeyCombo(int x, int y, string key) {
        ComboBox box = new ComboBox { Left = x, Top = y, Width = 140 };
        foreach (Keys k in Enum.GetValues(typeof(Keys))) box.Items.Add(k.ToString());
        box.Text = key ?? "";
        Controls.Add(box);
        return box;
    }
    void AddEventButton(string text, int row, Func<MacroEvent> make) {
        Button b = new Button { Left = 430, Top = 86 + row * 32, Width = 112, Height = 28, Text = text };
        b.Click += (s, e) => { MacroEvent ev = make(); if (ev == null) return; Macro.Events.Add(ev); events.Items.Add(ev); };
        Controls.Add(b);
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (DialogResult == DialogResult.OK) { Macro.Name = nameBox.Text; Macro.StartKey = startKey.Text; Macro.StopKey = stopKey.Text; Macro.Repeat = (int)repeat.Value; }
        base.OnFormClosing(e);
    }
}

/*
 * Builds MacroEvent records from modal WinForms dialogs, with one public factory method per event
 * kind. Most methods place controls at fixed pixel positions on a SimpleDialog and show it
 * modally. On an OK result they copy the control values into a new MacroEvent whose Type string
 * names the kind; any other result falls through to return null, so callers must treat null as
 * cancelled. Dialogs with several modes use a local refresh delegate that enables only the checked
 * mode's inputs, and screen pixels are read by copying a 1x1 screen region into a bitmap. Image
 * and Color skip the form: Image opens only a file picker, and Color samples the cursor's pixel at
 * once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

/// <summary>
/// Holds no state of its own; every call builds, shows and disposes its own dialog.
/// </summary>
public static class EventFactory
{
    /// <summary>
    /// Offers the names of every Keys enum value, three press modes and an output probability from
    /// 1 to 100 percent. The combo box is editable rather than a drop-down list, so Key receives
    /// whatever text is in it, not only a listed name.
    /// </summary>
    public static MacroEvent Keyboard()
    {
        // All control values are read inside this using block, before the dialog and its child
        // controls are disposed.
        using (SimpleDialog f = new SimpleDialog("키보드 이벤트 추가", 330, 250))
        {
            ComboBox keys = new ComboBox { Left = 18, Top = 44, Width = 280 };
            foreach (Keys key in Enum.GetValues(typeof(Keys))) keys.Items.Add(key.ToString());
            keys.Text = "A";
            RadioButton press = new RadioButton { Left = 52, Top = 84, Width = 120, Text = "누르고 떼기", Checked = true };
            RadioButton down = new RadioButton { Left = 52, Top = 112, Width = 120, Text = "누르기" };
            RadioButton up = new RadioButton { Left = 52, Top = 140, Width = 120, Text = "떼기" };
            NumericUpDown probability = new NumericUpDown { Left = 118, Top = 174, Width = 64, Minimum = 1, Maximum = 100, Value = 100 };
            f.Controls.Add(new Label { Left = 18, Top = 18, Width = 250, Text = "추가할 키보드 키를 선택하세요." });
            f.Controls.Add(keys);
            f.Controls.Add(press);
            f.Controls.Add(down);
            f.Controls.Add(up);
            f.Controls.Add(new Label { Left = 18, Top = 177, Width = 100, Text = "키 출력 확률:" });
            f.Controls.Add(probability);
            f.Controls.Add(new Label { Left = 188, Top = 177, Width = 24, Text = "%" });
            if (f.ShowDialog() == DialogResult.OK)
            {
                // When neither the down nor the up button is checked, Action takes the
                // press-and-release string, which matches the radio group's default state.
                return new MacroEvent
                {
                    Type = "Keyboard",
                    Key = keys.Text,
                    Action = down.Checked ? "누르기" : up.Checked ? "떼기" : "누르고 떼기",
                    Probability = (int)probability.Value
                };
            }
        }
        return null;
    }

    /// <summary>
    /// The position fields start at the cursor's current coordinates and keep following the cursor
    /// while the dialog is open, so the user can point at the target on screen instead of typing
    /// numbers.
    /// </summary>
    public static MacroEvent Mouse()
    {
        using (SimpleDialog f = new SimpleDialog("마우스 이벤트 추가", 360, 280))
        {
            Point p = Cursor.Position;
            NumericUpDown x = Num(110, 45, p.X), y = Num(190, 45, p.Y);
            // DropDownList keeps action.Text to one of the seven listed strings, and index 0 is
            // preselected so Text is never empty.
            ComboBox action = new ComboBox { Left = 18, Top = 86, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            action.Items.AddRange(new object[] { "왼쪽 클릭", "왼쪽 누르기", "왼쪽 떼기", "오른쪽 클릭", "오른쪽 누르기", "오른쪽 떼기", "휠" });
            action.SelectedIndex = 0;
            // The random area and wheel amount default to 0 and share Num's range of -65535 to
            // 65535.
            NumericUpDown rx = Num(110, 126, 0), ry = Num(190, 126, 0), wheel = Num(110, 166, 0);
            f.Controls.Add(new Label { Left = 18, Top = 48, Width = 90, Text = "마우스 위치:" });
            f.Controls.Add(x); f.Controls.Add(y);
            f.Controls.Add(action);
            f.Controls.Add(new Label { Left = 18, Top = 130, Width = 90, Text = "랜덤 영역:" });
            f.Controls.Add(rx); f.Controls.Add(ry);
            f.Controls.Add(new Label { Left = 18, Top = 170, Width = 90, Text = "휠 값:" });
            f.Controls.Add(wheel);
            // With only System.Windows.Forms among the imported timer namespaces, this is the
            // Forms timer, so Tick runs on the UI thread through the modal dialog's message loop
            // and may set control values directly.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    Point cp = Cursor.Position;
                    // Tracking pauses while the cursor is over the dialog or either coordinate box
                    // has focus, so moving to the OK button or typing a value does not overwrite
                    // the chosen point.
                    if (f.Bounds.Contains(cp) || x.ContainsFocus || y.ContainsFocus) return;
                    // Clamps each coordinate into the control's range, because assigning an
                    // out-of-range Value would throw; a cursor X of 70000 would be stored as
                    // 65535.
                    x.Value = Math.Max(x.Minimum, Math.Min(x.Maximum, cp.X));
                    y.Value = Math.Max(y.Minimum, Math.Min(y.Maximum, cp.Y));
                };
                timer.Start();
                DialogResult result = f.ShowDialog();
                // Stopping the timer once ShowDialog returns prevents further Tick writes while
                // the values are read and the controls disposed.
                timer.Stop();
                // Wheel and random-area values are copied whatever action is chosen.
                if (result == DialogResult.OK) return new MacroEvent { Type = "Mouse", Action = action.Text, X = (int)x.Value, Y = (int)y.Value, Wheel = (int)wheel.Value, RandomX = (int)rx.Value, RandomY = (int)ry.Value };
            }
        }
        return null;
    }

    /// <summary>
    /// Offers four mutually exclusive wait modes (fixed time, clock time, key press and screen
    /// colour) and returns one Delay event whose DelayMode field names the chosen mode.
    /// </summary>
    public static MacroEvent Delay()
    {
        using (SimpleDialog f = new SimpleDialog("대기/시간지연 추가", 620, 575))
        {
            RadioButton timeMode = new RadioButton { Left = 18, Top = 26, Width = 110, Text = "시간 지연:", Checked = true };
            // Num first sets Value to 1 under its integer range; the precision and limits are then
            // narrowed to seconds with three decimals, from 0 to 86400.
            NumericUpDown sec = Num(150, 24, 1); sec.DecimalPlaces = 3; sec.Maximum = 86400; sec.Minimum = 0; sec.Increment = 1;
            Label secLabel = new Label { Left = 242, Top = 28, Width = 22, Text = "초" };
            Label timeDesc = new Label { Left = 58, Top = 58, Width = 370, Height = 44, Text = "지정된 시간동안 실행을 대기합니다.\n입력 범위는 0.001 ~ 86400 초 입니다." };
            Label randomLabel = new Label { Left = 58, Top = 108, Width = 90, Text = "랜덤 지연" };
            // The four percentage strings are parsed back into an integer when the event is built.
            ComboBox random = new ComboBox { Left = 150, Top = 104, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList }; random.Items.AddRange(new object[] { "+0%", "+10%", "+20%", "+30%" }); random.SelectedIndex = 0;
            Label randomDesc = new Label { Left = 58, Top = 136, Width = 370, Height = 42, Text = "시간지연이 10초고 랜덤 지연이 30% 라면 지연은\n7~13초 사이에서 임의로 선택됩니다." };
            RadioButton clockMode = new RadioButton { Left = 18, Top = 195, Width = 110, Text = "지연 시각:" };
            // Hour, minute and second lists run 00–23, 00–59 and 00–59.
            ComboBox hour = TimeCombo(150, 193, 23, "시"), minute = TimeCombo(225, 193, 59, "분"), second = TimeCombo(300, 193, 59, "초");
            Label clockDesc = new Label { Left = 58, Top = 228, Width = 370, Height = 28, Text = "설정한 시각에 도달할 때까지 실행을 대기합니다." };
            RadioButton keyMode = new RadioButton { Left = 18, Top = 275, Width = 125, Text = "키 입력 대기:" };
            ComboBox waitKey = new ComboBox { Left = 150, Top = 273, Width = 190 }; foreach (Keys key in Enum.GetValues(typeof(Keys))) waitKey.Items.Add(key.ToString()); waitKey.Text = "A";
            CheckBox release = new CheckBox { Left = 350, Top = 275, Width = 70, Text = "뗄 때" }, ctrl = new CheckBox { Left = 150, Top = 304, Width = 54, Text = "Ctrl" }, alt = new CheckBox { Left = 210, Top = 304, Width = 48, Text = "Alt" }, shift = new CheckBox { Left = 265, Top = 304, Width = 60, Text = "Shift" };
            Label keyDesc = new Label { Left = 58, Top = 334, Width = 370, Height = 28, Text = "설정한 키가 눌리거나 뗄 때까지 실행을 대기합니다." };
            RadioButton colorMode = new RadioButton { Left = 18, Top = 378, Width = 125, Text = "화면 색 대기:" };
            NumericUpDown r = Num(172, 376, 255), g = Num(282, 376, 255), b = Num(392, 376, 255), x = Num(172, 412, 0), y = Num(282, 412, 0), tol = Num(432, 412, 10);
            Label rLabel = new Label { Left = 150, Top = 380, Width = 20, Text = "R:" }, gLabel = new Label { Left = 260, Top = 380, Width = 20, Text = "G:" }, bLabel = new Label { Left = 370, Top = 380, Width = 20, Text = "B:" }, xLabel = new Label { Left = 150, Top = 416, Width = 20, Text = "X:" }, yLabel = new Label { Left = 260, Top = 416, Width = 20, Text = "Y:" }, tolLabel = new Label { Left = 370, Top = 416, Width = 58, Text = "편차:" };
            Button pick = new Button { Left = 505, Top = 374, Width = 42, Height = 28, Text = "..." };
            Panel swatch = new Panel { Left = 505, Top = 412, Width = 42, Height = 28, BorderStyle = BorderStyle.FixedSingle, BackColor = System.Drawing.Color.White };
            Label colorDesc = new Label { Left = 58, Top = 455, Width = 500, Height = 32, Text = "화면 위치의 색이 설정한 값으로 바뀔 때까지 대기합니다." };
            // Samples the screen pixel under the cursor when the button is clicked, copies its
            // coordinates and RGB values into the fields, shows the colour in the swatch, and
            // switches to colour mode.
            pick.Click += delegate
            {
                Point p = Cursor.Position;
                using (Bitmap bitmap = new Bitmap(1, 1)) using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // CopyFromScreen copies one pixel at screen point p to the bitmap's origin,
                    // which GetPixel then reads.
                    graphics.CopyFromScreen(p, Point.Empty, new Size(1, 1));
                    Color color = bitmap.GetPixel(0, 0);
                    x.Value = p.X; y.Value = p.Y; r.Value = color.R; g.Value = color.G; b.Value = color.B; swatch.BackColor = color;
                }
                // Checking colorMode raises CheckedChanged, which runs refresh and enables the
                // colour inputs.
                colorMode.Checked = true;
            };
            f.Controls.Add(timeMode); f.Controls.Add(sec); f.Controls.Add(secLabel); f.Controls.Add(timeDesc); f.Controls.Add(randomLabel); f.Controls.Add(random); f.Controls.Add(randomDesc);
            f.Controls.Add(clockMode); f.Controls.Add(hour); f.Controls.Add(minute); f.Controls.Add(second); f.Controls.Add(clockDesc);
            f.Controls.Add(keyMode); f.Controls.Add(waitKey); f.Controls.Add(release); f.Controls.Add(ctrl); f.Controls.Add(alt); f.Controls.Add(shift); f.Controls.Add(keyDesc);
            f.Controls.Add(colorMode); f.Controls.Add(rLabel); f.Controls.Add(r); f.Controls.Add(gLabel); f.Controls.Add(g); f.Controls.Add(bLabel); f.Controls.Add(b); f.Controls.Add(pick);
            f.Controls.Add(xLabel); f.Controls.Add(x); f.Controls.Add(yLabel); f.Controls.Add(y); f.Controls.Add(tolLabel); f.Controls.Add(tol); f.Controls.Add(swatch); f.Controls.Add(colorDesc);
            // Enables each mode's inputs only while that mode's radio button is checked; the
            // description labels stay enabled.
            Action refresh = delegate
            {
                bool time = timeMode.Checked;
                bool clock = clockMode.Checked;
                bool key = keyMode.Checked;
                bool color = colorMode.Checked;
                sec.Enabled = random.Enabled = time;
                hour.Enabled = minute.Enabled = second.Enabled = clock;
                waitKey.Enabled = release.Enabled = ctrl.Enabled = alt.Enabled = shift.Enabled = key;
                r.Enabled = g.Enabled = b.Enabled = x.Enabled = y.Enabled = tol.Enabled = pick.Enabled = color;
            };
            // CheckedChanged fires for both the button being cleared and the one being set, so
            // refresh runs twice per switch; it reads only the current states, so both runs give
            // the same result.
            timeMode.CheckedChanged += delegate { refresh(); }; clockMode.CheckedChanged += delegate { refresh(); }; keyMode.CheckedChanged += delegate { refresh(); }; colorMode.CheckedChanged += delegate { refresh(); };
            // Needed once before showing, because the handlers fire only on a change; without this
            // call every group would stay enabled when the dialog opens.
            refresh();
            if (f.ShowDialog() == DialogResult.OK)
            {
                // The four radio buttons share the form as their container, so only one is
                // checked. Clock, key and colour are tested in turn, and time is the fallback.
                if (clockMode.Checked) return new MacroEvent { Type = "Delay", DelayMode = "Clock", TargetHour = int.Parse(hour.Text), TargetMinute = int.Parse(minute.Text), TargetSecond = int.Parse(second.Text) };
                if (keyMode.Checked) return new MacroEvent { Type = "Delay", DelayMode = "Key", WaitKey = waitKey.Text, WaitKeyRelease = release.Checked, WaitCtrl = ctrl.Checked, WaitAlt = alt.Checked, WaitShift = shift.Checked };
                if (colorMode.Checked) return new MacroEvent { Type = "Delay", DelayMode = "Color", X = (int)x.Value, Y = (int)y.Value, R = (int)r.Value, G = (int)g.Value, B = (int)b.Value, Tolerance = (int)tol.Value };
                // Seconds become milliseconds, so 1.5 gives 1500 and the smallest step, 0.001,
                // gives 1. The random text "+20%" is stripped to "20" and parsed as 20.
                return new MacroEvent { Type = "Delay", DelayMode = "Time", DelayMs = (int)(sec.Value * 1000), RandomPercent = int.Parse(random.Text.Replace("+", "").Replace("%", "")) };
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a non-editable list from 00 to max with 00 selected, so Text always parses as an
    /// integer in 0..max; for example, max 23 gives 24 items.
    /// </summary>
    private static ComboBox TimeCombo(int x, int y, int max, string suffix)
    {
        ComboBox box = new ComboBox { Left = x, Top = y, Width = 58, DropDownStyle = ComboBoxStyle.DropDownList };
        for (int i = 0; i <= max; i++) box.Items.Add(i.ToString("00"));
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Asks for a string in a multiline box; any line breaks typed are kept in Text.
    /// </summary>
    public static MacroEvent Text()
    {
        using (SimpleDialog f = new SimpleDialog("문자열 추가", 420, 260))
        {
            TextBox box = new TextBox { Left = 18, Top = 44, Width = 360, Height = 100, Multiline = true };
            f.Controls.Add(new Label { Left = 18, Top = 18, Width = 240, Text = "입력할 문자열:" });
            f.Controls.Add(box);
            if (f.ShowDialog() == DialogResult.OK) return new MacroEvent { Type = "Text", Text = box.Text };
        }
        return null;
    }

    /// <summary>
    /// Shows only a file picker and no form, and stores the chosen path with a fixed tolerance of
    /// 20.
    /// </summary>
    public static MacroEvent Image()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "이미지|*.png;*.jpg;*.jpeg;*.bmp|모든 파일|*.*" })
            if (dialog.ShowDialog() == DialogResult.OK) return new MacroEvent { Type = "ImageCondition", ImagePath = dialog.FileName, Tolerance = 20 };
        return null;
    }

    /// <summary>
    /// Opens no dialog and never returns null: it records the cursor position and that pixel's
    /// colour at the moment of the call, with a fixed tolerance of 10.
    /// </summary>
    public static MacroEvent Color()
    {
        Point p = Cursor.Position;
        using (Bitmap b = new Bitmap(1, 1))
        using (Graphics g = Graphics.FromImage(b))
        {
            g.CopyFromScreen(p, Point.Empty, new Size(1, 1));
            Color c = b.GetPixel(0, 0);
            return new MacroEvent { Type = "ColorCondition", X = p.X, Y = p.Y, R = c.R, G = c.G, B = c.B, Tolerance = 10 };
        }
    }

    /// <summary>
    /// Builds a Condition event in image or colour mode, with retry settings, a choice of whether a
    /// match or a mismatch lets execution continue, and a choice of stopping or continuing on
    /// failure.
    /// </summary>
    public static MacroEvent Condition()
    {
        using (SimpleDialog f = new SimpleDialog("조건문 추가", 560, 500))
        {
            RadioButton imageMode = new RadioButton { Left = 24, Top = 24, Width = 130, Text = "이미지 조건", Checked = true };
            RadioButton colorMode = new RadioButton { Left = 160, Top = 24, Width = 130, Text = "색상 조건" };
            Label imageLabel = new Label { Left = 34, Top = 66, Width = 90, Text = "이미지 파일:" };
            TextBox imagePath = new TextBox { Left = 130, Top = 62, Width = 310 };
            Button browse = new Button { Left = 448, Top = 60, Width = 38, Height = 28, Text = "..." };
            // Image tolerance has its own range of 5–100 and defaults to 20, separate from the
            // colour tolerance set through Num.
            NumericUpDown imageTol = new NumericUpDown { Left = 130, Top = 98, Width = 80, Minimum = 5, Maximum = 100, Value = 20 };
            Label imageTolLabel = new Label { Left = 34, Top = 102, Width = 90, Text = "인식 오차:" };
            Label rgbLabel = new Label { Left = 34, Top = 152, Width = 90, Text = "색상 값:" };
            NumericUpDown r = Num(130, 148, 255), g = Num(220, 148, 255), b = Num(310, 148, 255);
            Label rLabel = new Label { Left = 108, Top = 152, Width = 20, Text = "R:" }, gLabel = new Label { Left = 198, Top = 152, Width = 20, Text = "G:" }, bLabel = new Label { Left = 288, Top = 152, Width = 20, Text = "B:" };
            Label posLabel = new Label { Left = 34, Top = 188, Width = 90, Text = "화면 위치:" };
            // The colour position defaults to where the cursor is when the dialog opens.
            NumericUpDown x = Num(130, 184, Cursor.Position.X), y = Num(220, 184, Cursor.Position.Y), tol = Num(342, 184, 10);
            Label xLabel = new Label { Left = 108, Top = 188, Width = 20, Text = "X:" }, yLabel = new Label { Left = 198, Top = 188, Width = 20, Text = "Y:" }, tolLabel = new Label { Left = 288, Top = 188, Width = 52, Text = "편차:" };
            Button pick = new Button { Left = 430, Top = 148, Width = 42, Height = 28, Text = "..." };
            Panel swatch = new Panel { Left = 430, Top = 184, Width = 42, Height = 28, BorderStyle = BorderStyle.FixedSingle, BackColor = System.Drawing.Color.White };
            GroupBox retryGroup = new GroupBox { Left = 24, Top = 226, Width = 490, Height = 72, Text = "재확인 설정" };
            // The retry interval is entered in seconds with one decimal place (0–3600), and the
            // retry count ranges from 0 to 999.
            NumericUpDown retryInterval = Num(118, 28, 1); retryInterval.DecimalPlaces = 1; retryInterval.Minimum = 0; retryInterval.Maximum = 3600; retryInterval.Increment = 1;
            NumericUpDown retryCount = Num(300, 28, 0); retryCount.Minimum = 0; retryCount.Maximum = 999;
            retryGroup.Controls.Add(new Label { Left = 18, Top = 31, Width = 95, Text = "재확인 간격:" });
            retryGroup.Controls.Add(retryInterval);
            retryGroup.Controls.Add(new Label { Left = 206, Top = 31, Width = 85, Text = "재확인 횟수:" });
            retryGroup.Controls.Add(retryCount);
            retryGroup.Controls.Add(new Label { Left = 392, Top = 31, Width = 45, Text = "회" });
            GroupBox resultGroup = new GroupBox { Left = 24, Top = 306, Width = 490, Height = 116, Text = "조건 결과" };
            RadioButton passTrue = new RadioButton { Left = 18, Top = 28, Width = 220, Text = "조건이 맞으면 계속", Checked = true };
            RadioButton passFalse = new RadioButton { Left = 250, Top = 28, Width = 220, Text = "조건이 안 맞으면 계속" };
            // Putting the failure buttons in their own panel makes them a radio group independent
            // of passTrue and passFalse; in one container, all four would be mutually exclusive.
            Panel failurePanel = new Panel { Left = 0, Top = 60, Width = 488, Height = 40 };
            RadioButton onFailStop = new RadioButton { Left = 18, Top = 8, Width = 170, Text = "실패하면 중지", Checked = true };
            RadioButton onFailContinue = new RadioButton { Left = 250, Top = 8, Width = 170, Text = "실패해도 계속" };
            resultGroup.Controls.Add(passTrue);
            resultGroup.Controls.Add(passFalse);
            failurePanel.Controls.Add(onFailStop);
            failurePanel.Controls.Add(onFailContinue);
            resultGroup.Controls.Add(failurePanel);
            Label hint = new Label { Left = 32, Top = 430, Width = 480, Height = 36, Text = "예: 클릭 후 다음 화면 이미지가 보일 때까지 2초 간격으로 5회 재확인하고, 실패하면 중지할 수 있습니다." };
            // Opens the picker owned by the dialog, copies the chosen path into the box and
            // switches to image mode.
            browse.Click += delegate { using (OpenFileDialog dialog = new OpenFileDialog { Filter = "이미지|*.png;*.jpg;*.jpeg;*.bmp|모든 파일|*.*" }) if (dialog.ShowDialog(f) == DialogResult.OK) { imagePath.Text = dialog.FileName; imageMode.Checked = true; } };
            pick.Click += delegate
            {
                Point p = Cursor.Position;
                using (Bitmap bitmap = new Bitmap(1, 1)) using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(p, Point.Empty, new Size(1, 1));
                    Color color = bitmap.GetPixel(0, 0); x.Value = p.X; y.Value = p.Y; r.Value = color.R; g.Value = color.G; b.Value = color.B; swatch.BackColor = color; colorMode.Checked = true;
                }
            };
            // Switches the inputs between image and colour mode; the retry and result groups stay
            // enabled in both.
            Action refresh = delegate
            {
                bool image = imageMode.Checked;
                imageLabel.Enabled = imagePath.Enabled = browse.Enabled = imageTol.Enabled = imageTolLabel.Enabled = image;
                rgbLabel.Enabled = rLabel.Enabled = gLabel.Enabled = bLabel.Enabled = r.Enabled = g.Enabled = b.Enabled = !image;
                posLabel.Enabled = xLabel.Enabled = yLabel.Enabled = tolLabel.Enabled = x.Enabled = y.Enabled = tol.Enabled = pick.Enabled = !image;
            };
            imageMode.CheckedChanged += delegate { refresh(); }; colorMode.CheckedChanged += delegate { refresh(); }; refresh();
            f.Controls.Add(imageMode); f.Controls.Add(colorMode); f.Controls.Add(imageLabel); f.Controls.Add(imagePath); f.Controls.Add(browse);
            f.Controls.Add(imageTolLabel); f.Controls.Add(imageTol);
            f.Controls.Add(rgbLabel); f.Controls.Add(rLabel); f.Controls.Add(r); f.Controls.Add(gLabel); f.Controls.Add(g); f.Controls.Add(bLabel); f.Controls.Add(b);
            f.Controls.Add(posLabel); f.Controls.Add(xLabel); f.Controls.Add(x); f.Controls.Add(yLabel); f.Controls.Add(y); f.Controls.Add(tolLabel); f.Controls.Add(tol); f.Controls.Add(pick); f.Controls.Add(swatch);
            f.Controls.Add(retryGroup); f.Controls.Add(resultGroup); f.Controls.Add(hint);
            if (f.ShowDialog() == DialogResult.OK)
            {
                if (imageMode.Checked)
                {
                    // Checked only after the dialog closes, so a blank or missing path shows a
                    // warning and returns null, which the caller sees the same way as a cancel.
                    if (string.IsNullOrWhiteSpace(imagePath.Text) || !File.Exists(imagePath.Text))
                    {
                        MessageBox.Show("이미지 파일을 선택해주세요.", "조건문", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return null;
                    }
                    // ConditionInvert is true when a mismatch should let execution continue. An
                    // interval of 2.5 seconds becomes 2500 ms, and FailureAction is "Stop" unless
                    // continue-on-failure is checked.
                    return new MacroEvent { Type = "Condition", ConditionMode = "Image", ImagePath = imagePath.Text, Tolerance = (int)imageTol.Value, ConditionInvert = passFalse.Checked, FailureAction = onFailContinue.Checked ? "Continue" : "Stop", RetryIntervalMs = (int)(retryInterval.Value * 1000), RetryCount = (int)retryCount.Value };
                }
                // Reached only in colour mode; it carries the same retry and result fields as the
                // image branch.
                return new MacroEvent { Type = "Condition", ConditionMode = "Color", X = (int)x.Value, Y = (int)y.Value, R = (int)r.Value, G = (int)g.Value, B = (int)b.Value, Tolerance = (int)tol.Value, ConditionInvert = passFalse.Checked, FailureAction = onFailContinue.Checked ? "Continue" : "Stop", RetryIntervalMs = (int)(retryInterval.Value * 1000), RetryCount = (int)retryCount.Value };
            }
        }
        return null;
    }

    /// <summary>
    /// Lists the names of project.Macros and lets the user call the chosen macro in sequence or in
    /// parallel, or stop it.
    /// </summary>
    public static MacroEvent Call(MacroProject project)
    {
        using (SimpleDialog f = new SimpleDialog("매크로 호출 추가", 330, 250))
        {
            ComboBox box = new ComboBox { Left = 18, Top = 44, Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (Macro macro in project.Macros) box.Items.Add(macro.Name);
            // With no macros, nothing is selected, so box.Text and the stored Text are empty.
            if (box.Items.Count > 0) box.SelectedIndex = 0;
            RadioButton seq = new RadioButton { Left = 52, Top = 84, Width = 140, Text = "순차적 실행", Checked = true };
            RadioButton par = new RadioButton { Left = 52, Top = 112, Width = 140, Text = "병렬 실행" };
            RadioButton stop = new RadioButton { Left = 52, Top = 140, Width = 140, Text = "실행 중단" };
            f.Controls.Add(new Label { Left = 18, Top = 18, Width = 260, Text = "호출하거나 중단할 매크로를 선택하세요." });
            f.Controls.Add(box); f.Controls.Add(seq); f.Controls.Add(par); f.Controls.Add(stop);
            // The macro name travels in Text. Type becomes StopMacro when the stop option is
            // checked, and Parallel is true only for the parallel option.
            if (f.ShowDialog() == DialogResult.OK) return new MacroEvent { Type = stop.Checked ? "StopMacro" : "Call", Text = box.Text, Parallel = par.Checked };
        }
        return null;
    }

    /// <summary>
    /// Marks the start or end of a repeated section; the count ranges from 1 to 65535 and defaults
    /// to 10.
    /// </summary>
    public static MacroEvent Repeat()
    {
        using (SimpleDialog f = new SimpleDialog("반복구간 추가", 430, 300))
        {
            RadioButton start = new RadioButton { Left = 18, Top = 42, Width = 220, Text = "반복구간으로 들어감", Checked = true };
            RadioButton end = new RadioButton { Left = 18, Top = 150, Width = 220, Text = "반복구간에서 나옴" };
            NumericUpDown count = new NumericUpDown { Left = 150, Top = 78, Width = 90, Minimum = 1, Maximum = 65535, Value = 10 };
            f.Controls.Add(start);
            f.Controls.Add(new Label { Left = 42, Top = 82, Width = 110, Text = "반복 횟수:" });
            f.Controls.Add(count);
            f.Controls.Add(new Label { Left = 42, Top = 112, Width = 330, Height = 28, Text = "반복구간 안의 이벤트를 지정한 횟수만큼 반복합니다." });
            f.Controls.Add(end);
            // Repeat is copied from the count box even for a RepeatEnd event.
            if (f.ShowDialog() == DialogResult.OK) return new MacroEvent { Type = end.Checked ? "RepeatEnd" : "RepeatStart", Repeat = (int)count.Value };
        }
        return null;
    }

    /// <summary>
    /// Marks entry into or exit from a section meant to run in one macro at a time; the event
    /// carries only its Type.
    /// </summary>
    public static MacroEvent Critical()
    {
        using (SimpleDialog f = new SimpleDialog("독점실행구간 추가", 340, 230))
        {
            f.Controls.Add(new Label { Left = 18, Top = 18, Width = 290, Height = 54, Text = "여러 매크로가 동시에 실행될 때 한 매크로만 이 구간을 실행하게 합니다." });
            RadioButton start = new RadioButton { Left = 18, Top = 82, Width = 200, Text = "독점실행구간으로 들어감", Checked = true };
            RadioButton end = new RadioButton { Left = 18, Top = 120, Width = 200, Text = "독점실행구간에서 나옴" };
            f.Controls.Add(start); f.Controls.Add(end);
            if (f.ShowDialog() == DialogResult.OK) return new MacroEvent { Type = end.Checked ? "CriticalLeave" : "CriticalEnter" };
        }
        return null;
    }

    /// <summary>
    /// Creates a 75-pixel numeric box limited to -65535..65535; v must lie in that range, or
    /// setting Value throws.
    /// </summary>
    private static NumericUpDown Num(int x, int y, int v)
    {
        return new NumericUpDown { Left = x, Top = y, Width = 75, Minimum = -65535, Maximum = 65535, Value = v };
    }
}

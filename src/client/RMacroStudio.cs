using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

public class RMacroStudio : Form {
    readonly string appDir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly Random random = new Random();
    /// <summary>
    /// Static so that critical sections are shared by all macro threads.
    /// </summary>
    static readonly object criticalLock = new object();
    string iniPath, projectPath;
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    const int WM_HOTKEY = 0x0312, HK_TOGGLE = 1, HK_RECORD = 2, HK_CAPTURE = 3, HK_START = 4, HK_STOP = 5;
    const int HK_MACRO_START_BASE = 1000;
    const int HK_MACRO_STOP_BASE = 2000;
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extraInfo);
    [DllImport("user32.dll")] static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern short VkKeyScan(char ch);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);

    ListBox macroList; TextBox fileBox; MacroProject project = new MacroProject(); Label countLabel, statusLabel; RadioButton runMode, editMode;
    Thread runThread; volatile bool stopRequested, isRunning; System.Windows.Forms.Timer licenseSessionTimer;
    /// <summary>
    /// This counts every execution running at once, including nested and parallel calls.
    /// </summary>
    int activeRunCount;
    Macro recordingMacro; Recorder recorder; HotkeyListener hotkeyListener; NotifyIcon trayIcon;

    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Unhandled exceptions on the UI thread and other threads are logged rather than shown.
        Application.ThreadException += (sender, e) => LicenseGate.LogUsage("client_error", e.Exception.Message);
        AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
            Exception ex = e.ExceptionObject as Exception;
            LicenseGate.LogUsage("client_error", ex == null ? "알 수 없는 오류" : ex.Message);
        };
        // The app exits before any window is created if the license check fails or an update takes
        // over.
        if (!LicenseGate.EnsureLicensed()) return;
        if (UpdateManager.CheckForUpdates()) return;
        LicenseGate.LogUsage("app_start", "프로그램 실행");
        Application.Run(new RMacroStudio());
    }

    public RMacroStudio() {
        iniPath = Path.Combine(appDir, "key_macro.ini");
        projectPath = Path.Combine(appDir, "r_macro_project.xml");
        Text = "R Macro Studio"; ClientSize = new Size(760, 520); MinimumSize = new Size(760, 520); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 9f); Icon = MakeIcon(); DoubleBuffered = true;
        BackColor = Color.FromArgb(247, 249, 252);
        BuildUi(); BuildTray(); LoadIni(); LoadProject(); StartLicenseSessionMonitor();
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        RegisterHotKey(Handle, HK_TOGGLE, 0, (uint)Keys.F12);
        RegisterHotKey(Handle, HK_RECORD, 0, (uint)Keys.F11);
        RegisterHotKey(Handle, HK_CAPTURE, 0, (uint)Keys.F10);
        RegisterHotKey(Handle, HK_START, 0, (uint)Keys.F2);
        RegisterHotKey(Handle, HK_STOP, 0, (uint)Keys.F3);
        RegisterMacroHotkeys();
        hotkeyListener = new HotkeyListener(key => HandleHookHotkey(key));
        hotkeyListener.Start();
    }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        // The listener is stopped before the hotkeys are unregistered so that no new hotkey work
        // is queued while the form closes.
        if (hotkeyListener != null) hotkeyListener.Stop();
        UnregisterHotKey(Handle, HK_TOGGLE); UnregisterHotKey(Handle, HK_RECORD); UnregisterHotKey(Handle, HK_CAPTURE); UnregisterHotKey(Handle, HK_START); UnregisterHotKey(Handle, HK_STOP);
        UnregisterMacroHotkeys();
        if (licenseSessionTimer != null) { licenseSessionTimer.Stop(); licenseSessionTimer.Dispose(); licenseSessionTimer = null; }
        // A recording in progress is kept as a macro if it captured any events.
        StopRecording();
        if (trayIcon != null) trayIcon.Dispose();
        base.OnFormClosed(e);
    }
    void StartLicenseSessionMonitor() {
        licenseSessionTimer = new System.Windows.Forms.Timer();
        licenseSessionTimer.Interval = 60000;
        // The session is checked every 60 seconds. Network failures are ignored, and any other
        // failure stops macros, clears the local license and closes the form.
        licenseSessionTimer.Tick += (sender, e) => {
            string msg;
            if (LicenseGate.CheckCurrentSession(out msg)) return;
            if (LicenseGate.IsNetworkFailure(msg)) return;
            licenseSessionTimer.Stop();
            stopRequested = true;
            if (trayIcon != null) trayIcon.Visible = false;
            LicenseGate.ClearLocalLicense();
            MessageBox.Show(msg.Length == 0 ? "라이선스 세션이 종료되었습니다." : msg, "R Macro Studio 라이선스", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        };
        licenseSessionTimer.Start();
    }

    protected override void WndProc(ref Message m) {
        if (m.Msg == WM_HOTKEY) {
            HandleHotkeyId(m.WParam.ToInt32());
        }
        // Hotkey messages are still passed to the base procedure.
        base.WndProc(ref m);
    }
    void HandleHotkeyId(int id) {
        if (id == HK_TOGGLE) ToggleRunEdit();
        if (id == HK_RECORD) ToggleRecording();
        if (id == HK_CAPTURE) CaptureMouseEvent();
        if (id == HK_START) RunSelected();
        if (id == HK_STOP) { stopRequested = true; statusLabel.Text = "중지 요청"; }
        if (id >= HK_MACRO_START_BASE && id < HK_MACRO_STOP_BASE) {
            int index = id - HK_MACRO_START_BASE;
            if (index >= 0 && index < project.Macros.Count) RunMacro(project.Macros[index]);
        }
        // Any per-macro stop id sets the shared stop flag. It ends every running execution, not
        // just the macro whose key was pressed.
        if (id >= HK_MACRO_STOP_BASE) { stopRequested = true; statusLabel.Text = "중지 요청"; }
    }
    bool HandleHookHotkey(Keys key) {
        int id = HotkeyIdForKey(key);
        if (id == 0) return false;
        // The handler is queued onto the form's thread, and it is skipped once the handle is gone.
        // The return value only reports whether the key matched a hotkey, not whether it was
        // handled.
        if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)(() => HandleHotkeyId(id)));
        return true;
    }
    int HotkeyIdForKey(Keys key) {
        if (key == Keys.F12) return HK_TOGGLE;
        if (key == Keys.F11) return HK_RECORD;
        if (key == Keys.F10) return HK_CAPTURE;
        if (key == Keys.F3) return HK_STOP;
        if (key == Keys.F2) return HK_START;
        // The cap of 100 keeps start ids in 1000..1099 and stop ids in 2000..2099. This keeps both
        // ranges apart and matches the slots cleared in UnregisterMacroHotkeys.
        for (int i = 0; i < project.Macros.Count && i < 100; i++) {
            Macro m = project.Macros[i];
            Keys k;
            if (TryParseKeyName(m.StopKey, out k) && k == key) return HK_MACRO_STOP_BASE + i;
        }
        // Stop keys are checked first and always apply. Start keys are ignored while a macro runs
        // or a recording is active. A key used as both a start and a stop key therefore always
        // resolves to stop.
        if (isRunning || recorder != null) return 0;
        for (int i = 0; i < project.Macros.Count && i < 100; i++) {
            Macro m = project.Macros[i];
            Keys k;
            if (TryParseKeyName(m.StartKey, out k) && k == key) return HK_MACRO_START_BASE + i;
        }
        return 0;
    }

    protected override void OnPaint(PaintEventArgs e) {
        using (LinearGradientBrush bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(249, 251, 254), Color.FromArgb(232, 240, 249), 90f)) {
            e.Graphics.FillRectangle(bg, ClientRectangle);
        }
        base.OnPaint(e);
    }

    void BuildUi() {
        Panel top = new SurfacePanel(0) { Left = 0, Top = 0, Width = ClientSize.Width, Height = 104, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(18, 30, 46) }; Controls.Add(top);
        PictureBox logo = new PictureBox { Left = 28, Top = 22, Width = 56, Height = 56, Image = MakeLogo(56), BackColor = Color.Transparent }; top.Controls.Add(logo);
        Label title = new Label { Left = 104, Top = 22, Width = 300, Height = 32, Text = "R Macro Studio", Font = new Font("맑은 고딕", 18f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent }; top.Controls.Add(title);
        Label sub = new Label { Left = 106, Top = 58, Width = 390, Height = 22, Text = "F12 실행/편집 전환 · F11 기록 · F10 위치 추가", ForeColor = Color.FromArgb(190, 204, 222), BackColor = Color.Transparent }; top.Controls.Add(sub);
        NiceButton run = new NiceButton("실행", Color.FromArgb(32, 181, 118), Color.White) { Left = 576, Top = 24, Width = 78, Height = 34 };
        NiceButton stop = new NiceButton("중지", Color.FromArgb(226, 77, 91), Color.White) { Left = 664, Top = 24, Width = 78, Height = 34 };
        run.Click += (s, e) => RunSelected(); stop.Click += (s, e) => { stopRequested = true; statusLabel.Text = "중지 요청"; };
        top.Controls.Add(run); top.Controls.Add(stop);
        SurfacePanel left = new SurfacePanel(10) { Left = 24, Top = 128, Width = 456, Height = 388, BackColor = Color.White }; SurfacePanel right = new SurfacePanel(10) { Left = 500, Top = 128, Width = 236, Height = 388, BackColor = Color.White }; Controls.Add(left); Controls.Add(right);
        Label modeTitle = new Label { Left = 22, Top = 18, Width = 150, Height = 22, Text = "작업 모드", Font = new Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(35, 48, 66), BackColor = Color.Transparent }; left.Controls.Add(modeTitle);
        runMode = new RadioButton { Left = 22, Top = 46, Width = 130, Text = "매크로 실행 가능", BackColor = Color.Transparent };
        editMode = new RadioButton { Left = 178, Top = 46, Width = 150, Text = "실행 중단과 편집", BackColor = Color.Transparent, Checked = true };
        left.Controls.Add(runMode); left.Controls.Add(editMode);
        runMode.CheckedChanged += (s, e) => RefreshButtons();
        Label fileLabel = new Label { Left = 22, Top = 82, Width = 90, Height = 20, Text = "매크로 파일", ForeColor = Color.FromArgb(95, 110, 130), BackColor = Color.Transparent }; left.Controls.Add(fileLabel);
        fileBox = new TextBox { Left = 22, Top = 106, Width = 268, Height = 26, BorderStyle = BorderStyle.FixedSingle }; left.Controls.Add(fileBox);
        NiceButton browse = new NiceButton("...", Color.White, Color.FromArgb(42,54,72)) { Left = 300, Top = 102, Width = 42, Height = 32 }; browse.Click += (s,e)=>BrowseMacroFile(); left.Controls.Add(browse);
        NiceButton save = new NiceButton("저장", Color.FromArgb(43, 116, 240), Color.White) { Left = 352, Top = 102, Width = 74, Height = 32 }; save.Click += (s,e)=>SaveAll(); left.Controls.Add(save);
        macroList = new ListBox { Left = 22, Top = 150, Width = 404, Height = 198, IntegralHeight=false, BorderStyle = BorderStyle.FixedSingle, Font = new Font("맑은 고딕", 9.5f) }; macroList.DoubleClick += (s,e)=>EditMacro(); left.Controls.Add(macroList);
        countLabel = new Label { Left = 22, Top = 358, Width = 210, Height = 22, BackColor = Color.Transparent, ForeColor = Color.FromArgb(86, 102, 123), Text = "0개 매크로 기록됨." }; left.Controls.Add(countLabel);
        NiceButton up = new NiceButton("^", Color.White, Color.FromArgb(42,54,72)) { Left = 350, Top = 354, Width = 34, Height = 30 }, down = new NiceButton("v", Color.White, Color.FromArgb(42,54,72)) { Left = 392, Top = 354, Width = 34, Height = 30 };
        up.Click += (s,e)=>MoveMacro(-1); down.Click += (s,e)=>MoveMacro(1); left.Controls.Add(up); left.Controls.Add(down);
        Label actions = new Label { Left = 20, Top = 18, Width = 150, Height = 24, Text = "빠른 기능", Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(35,48,66), BackColor = Color.Transparent }; right.Controls.Add(actions);
        AddSideButton(right, "기록", 20, 56, Color.FromArgb(43,116,240), (s,e)=>ToggleRecording());
        AddSideButton(right, "추가", 124, 56, Color.FromArgb(32,181,118), (s,e)=>AddMacro());
        AddSideButton(right, "편집", 20, 104, Color.FromArgb(96,110,235), (s,e)=>EditMacro());
        AddSideButton(right, "복사", 124, 104, Color.FromArgb(94,108,128), (s,e)=>CopyMacro());
        AddSideButton(right, "삭제", 20, 152, Color.FromArgb(226,77,91), (s,e)=>DeleteMacro());
        AddSideButton(right, "설정", 124, 152, Color.FromArgb(94,108,128), (s,e)=>ShowSettings());
        AddSideButton(right, "입력상태", 20, 200, Color.White, (s,e)=>ShowInputStatus());
        AddSideButton(right, "실행상태", 124, 200, Color.White, (s,e)=>ShowRunStatus());
        AddSideButton(right, "라이선스", 20, 248, Color.White, (s,e)=>ShowLicenseInfo());
        AddSideButton(right, "종료", 124, 248, Color.White, (s,e)=>Close());
        statusLabel = new Label { Left = 20, Top = 322, Width = 198, Height = 42, BackColor = Color.Transparent, ForeColor = Color.FromArgb(92,108,128), Text = "준비 완료" }; right.Controls.Add(statusLabel);
    }
    void BuildTray() {
        ContextMenuStrip cm = new ContextMenuStrip();
        ToolStripMenuItem show = new ToolStripMenuItem("열기");
        ToolStripMenuItem run = new ToolStripMenuItem("선택 매크로 실행");
        ToolStripMenuItem stop = new ToolStripMenuItem("실행 중지");
        ToolStripMenuItem license = new ToolStripMenuItem("라이선스 정보");
        ToolStripMenuItem exit = new ToolStripMenuItem("종료");
        show.Click += (s,e)=>{ Show(); WindowState = FormWindowState.Normal; Activate(); };
        run.Click += (s,e)=>RunSelected();
        stop.Click += (s,e)=>{ stopRequested = true; statusLabel.Text = "중지 요청"; };
        license.Click += (s,e)=>{ Show(); WindowState = FormWindowState.Normal; Activate(); ShowLicenseInfo(); };
        exit.Click += (s,e)=>Close();
        cm.Items.Add(show); cm.Items.Add(run); cm.Items.Add(stop); cm.Items.Add(license); cm.Items.Add(new ToolStripSeparator()); cm.Items.Add(exit);
        trayIcon = new NotifyIcon { Text = "R Macro Studio", Icon = Icon, Visible = true, ContextMenuStrip = cm };
        trayIcon.DoubleClick += (s,e)=>{ Show(); WindowState = FormWindowState.Normal; Activate(); };
    }
    void AddSideButton(Control parent, string text, int x, int y, Color c, EventHandler h) {
        // White buttons get dark text, and every other color gets white text.
        Color fore = c == Color.White ? Color.FromArgb(42,54,72) : Color.White;
        NiceButton b = new NiceButton(text, c, fore) { Left = x, Top = y, Width = 92, Height = 34 };
        // Every side button except 기록 ends an active recording before its action. 기록 is excluded
        // because it toggles recording itself.
        b.Click += (s,e)=>{ if (recorder != null && text != "기록") StopRecording(); h(s,e); };
        parent.Controls.Add(b);
    }
    void LoadIni() {
        if (!File.Exists(iniPath)) return;
        string[] lines = File.ReadAllLines(iniPath, Encoding.Default);
        foreach (string line in lines) {
            // The value is everything after the first '=', with surrounding quotes removed.
            if (line.StartsWith("macroFileName=")) fileBox.Text = line.Substring(line.IndexOf('=')+1).Trim().Trim('"');
        }
    }
    void LoadProject() {
        if (File.Exists(projectPath)) {
            // An unreadable project file silently yields an empty project.
            try { using (FileStream fs = File.OpenRead(projectPath)) { project = (MacroProject)new XmlSerializer(typeof(MacroProject)).Deserialize(fs); } }
            catch { project = new MacroProject(); }
        }
        // The import runs only when the XML project is missing or empty and an ini file name is
        // set. That name is resolved against the application folder.
        if (project.Macros.Count == 0 && !string.IsNullOrWhiteSpace(fileBox.Text)) ImportBinaryMacroNames(Path.Combine(appDir, fileBox.Text));
        RefreshList();
    }
    void ImportBinaryMacroNames(string path) {
        if (!File.Exists(path)) {
            // If the file is not found, a file with the same name in the 키보드매크로 folder on the
            // desktop is tried.
            string desktopMacro = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "키보드매크로", Path.GetFileName(path));
            if (File.Exists(desktopMacro)) path = desktopMacro;
        }
        if (!File.Exists(path)) return;
        byte[] bytes = File.ReadAllBytes(path);
        if (TryImportFixedBinaryMacros(bytes)) return;
        string text = Encoding.Default.GetString(bytes);
        Dictionary<string,bool> names = new Dictionary<string,bool>();
        string[] tokens = new string[] { "Macro Rec.", "Macro ", "구글", "배송", "AI", "수집", "옵션", "발송" };
        foreach (string token in tokens) {
            int index = 0;
            while ((index = text.IndexOf(token, index, StringComparison.Ordinal)) >= 0) {
                // A name runs up to 60 characters and stops at the first control character. The
                // dictionary removes duplicates.
                int end = index; while (end < text.Length && end - index < 60 && text[end] >= 32) end++;
                string n = text.Substring(index, end - index).Trim(new char[] { '\0', ' ', '\r', '\n', '\t' });
                if (n.Length > 0 && n.Length < 60 && !names.ContainsKey(n)) names.Add(n,true);
                index += token.Length;
            }
        }
        foreach (string n in names.Keys) project.Macros.Add(new Macro { Name = n });
    }
    bool TryImportFixedBinaryMacros(byte[] bytes) {
        // The first four bytes hold the macro count, read with the machine's byte order. Files
        // under 300 bytes or counts outside 1..1000 are not treated as this format.
        if (bytes == null || bytes.Length < 300) return false;
        int count = BitConverter.ToInt32(bytes, 0);
        if (count <= 0 || count > 1000) return false;
        // The first strategy searches the whole file for 256-byte name fields followed by two
        // plausible hotkey codes.
        List<int> recordOffsets = FindMacroDefinitionOffsets(bytes, count);
        if (recordOffsets.Count > 0) {
            List<string> knownNames = new List<string>();
            foreach (int recordOffset in recordOffsets) knownNames.Add(ReadFixedString(bytes, recordOffset, 256).Trim());
            // Records beyond count are ignored. Each record's events run up to the next record or
            // the end of the file.
            for (int i = 0; i < recordOffsets.Count && i < count; i++) {
                int recordOffset = recordOffsets[i];
                int next = i + 1 < recordOffsets.Count ? recordOffsets[i + 1] : bytes.Length;
                string name = ReadFixedString(bytes, recordOffset, 256);
                if (string.IsNullOrWhiteSpace(name) || !IsLikelyMacroName(name)) continue;
                Macro macro = new Macro { Name = name.Trim() };
                int pos = recordOffset + 256;
                int a = BitConverter.ToInt32(bytes, pos);
                int b = BitConverter.ToInt32(bytes, pos + 4);
                if (IsLikelyHotkeyPair(a, b)) {
                    macro.StartKey = KeyNameFromVirtualKey(a);
                    macro.StopKey = KeyNameFromVirtualKey(b);
                }
                // Events start after the 8-byte hotkey pair and are clamped to the file length.
                int eventOffset = Math.Min(bytes.Length, pos + 8);
                ExtractReadableEvents(bytes, eventOffset, next - eventOffset, macro, knownNames);
                project.Macros.Add(macro);
            }
            return project.Macros.Count > 0;
        }

        // The fallback reads records one after another from offset 4 and stops at the first name
        // that does not look valid.
        int p = 4;
        int imported = 0;
        for (int idx = 0; idx < count && p + 256 <= bytes.Length; idx++) {
            string name = ReadFixedString(bytes, p, 256);
            if (string.IsNullOrWhiteSpace(name) || !IsLikelyMacroName(name)) break;
            int pos = p + 256;
            Macro macro = new Macro { Name = name.Trim() };
            int eventOffset = pos;
            if (pos + 8 <= bytes.Length) {
                int a = BitConverter.ToInt32(bytes, pos);
                int b = BitConverter.ToInt32(bytes, pos + 4);
                if (IsLikelyHotkeyPair(a, b)) {
                    string startKey = KeyNameFromVirtualKey(a);
                    string stopKey = KeyNameFromVirtualKey(b);
                    if (!string.IsNullOrEmpty(startKey)) macro.StartKey = startKey;
                    if (!string.IsNullOrEmpty(stopKey)) macro.StopKey = stopKey;
                    // The event data skips the 8 hotkey bytes only when they look like a hotkey
                    // pair.
                    eventOffset += 8;
                }
            }
            // The next record is located by scanning rather than by a stored length. If none is
            // found, the rest of the file belongs to this macro.
            int nextName = FindNextLikelyName(bytes, eventOffset);
            if (nextName > eventOffset) {
                ExtractReadableEvents(bytes, eventOffset, nextName - eventOffset, macro, null);
                p = nextName;
            } else {
                ExtractReadableEvents(bytes, eventOffset, bytes.Length - eventOffset, macro, null);
                p = bytes.Length;
            }
            project.Macros.Add(macro);
            imported++;
        }
        return imported > 0;
    }
    List<int> FindMacroDefinitionOffsets(byte[] bytes, int expectedCount) {
        List<int> offsets = new List<int>();
        // The bound keeps 256 name bytes plus 8 hotkey bytes readable.
        for (int p = 4; p + 264 <= bytes.Length; p++) {
            // A name must start at offset 4 or right after a zero byte, which avoids matching
            // inside another string.
            if (p > 4 && bytes[p - 1] != 0) continue;
            string name = ReadFixedString(bytes, p, 256);
            if (!IsLikelyMacroName(name)) continue;
            int a = BitConverter.ToInt32(bytes, p + 256);
            int b = BitConverter.ToInt32(bytes, p + 260);
            if (!IsLikelyHotkeyPair(a, b)) continue;
            offsets.Add(p);
            // Together with the loop's p++, this skips the rest of the 256-byte name field.
            p += 255;
        }
        offsets.Sort();
        // Extra matches beyond the declared count are dropped.
        if (offsets.Count > expectedCount) offsets.RemoveRange(expectedCount, offsets.Count - expectedCount);
        return offsets;
    }
    string ReadFixedString(byte[] bytes, int offset, int length) {
        int end = offset, limit = Math.Min(bytes.Length, offset + length);
        while (end < limit && bytes[end] != 0) end++;
        // The string ends at the first zero byte or at the field length, whichever comes first.
        return Encoding.Default.GetString(bytes, offset, end - offset).Trim(new char[] { '\0', ' ', '\r', '\n', '\t' });
    }
    int FindNextLikelyName(byte[] bytes, int start) {
        for (int i = start; i + 12 < bytes.Length; i++) {
            bool ascii = bytes[i] >= 32 && bytes[i] < 127;
            bool nonAscii = bytes[i] >= 128;
            if (!ascii && !nonAscii) continue;
            int length = 0;
            while (i + length < bytes.Length && length < 80 && bytes[i + length] != 0) length++;
            // Candidates must be 3 to 79 bytes long.
            if (length < 3 || length >= 80) continue;
            string candidate = Encoding.Default.GetString(bytes, i, length).Trim(new char[] { '\0', ' ', '\r', '\n', '\t' });
            if (!IsLikelyMacroName(candidate)) continue;
            // A name counts only if data 256 bytes later looks like a record header.
            if (!LooksLikeMacroRecordHeader(bytes, i + 256)) continue;
            int misses = 0;
            int p = i + length;
            while (p < bytes.Length && bytes[p] == 0 && misses < 160) { misses++; p++; }
            // At least 40 zero bytes must follow the name, as the padding of a fixed name field
            // would. Counting stops at 160.
            if (misses >= 40) return i;
        }
        return -1;
    }
    bool IsLikelyMacroName(string name) {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.Trim().Length < 2) return false;
        if (name.IndexOf("\\", StringComparison.Ordinal) >= 0) return false;
        if (name.IndexOf("/", StringComparison.Ordinal) >= 0) return false;
        string lower = name.ToLowerInvariant();
        if (lower == "png" || lower == "jpg" || lower == "jpeg" || lower == "bmp") return false;
        if (lower.EndsWith(".png") || lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".bmp")) return false;
        if (lower.EndsWith(".m") || lower.EndsWith(".exe") || lower.EndsWith(".dll")) return false;
        return true;
    }
    bool LooksLikeMacroRecordHeader(byte[] bytes, int offset) {
        if (bytes == null || offset + 12 > bytes.Length) return false;
        int a = BitConverter.ToInt32(bytes, offset);
        int b = BitConverter.ToInt32(bytes, offset + 4);
        int c = BitConverter.ToInt32(bytes, offset + 8);
        if (IsLikelyHotkeyPair(a, b)) return true;
        // Small a and b values with c or d equal to one of the listed values are also accepted as
        // a header.
        if (a >= 0 && a <= 500 && b >= 0 && b <= 10) {
            if (c == 0 || c == 2000 || c == 2009 || c == 0x00010000 || c == 0x00010007 || c == 0x00010024) return true;
            if (offset + 16 <= bytes.Length) {
                int d = BitConverter.ToInt32(bytes, offset + 12);
                if (d == 2000 || d == 2009 || d == 0x00010000 || d == 0x00010007 || d == 0x00010024) return true;
            }
        }
        return false;
    }
    bool IsLikelyHotkeyPair(int startVk, int stopVk) {
        return IsLikelyHotkeyVk(startVk) && IsLikelyHotkeyVk(stopVk);
    }
    bool IsLikelyHotkeyVk(int vk) {
        if (vk >= 0x30 && vk <= 0x39) return true; // 0-9
        if (vk >= 0x41 && vk <= 0x5A) return true; // A-Z
        if (vk >= 0x60 && vk <= 0x69) return true; // numpad 0-9
        if (vk >= 0x70 && vk <= 0x87) return true; // F1-F24
        if (vk >= 0xBA && vk <= 0xE2) return true; // common OEM punctuation keys
        // Space, Tab, Enter, Escape, Insert, Delete, Home, End, Page Up, Page Down and the four
        // arrow keys.
        if (vk == 0x20 || vk == 0x09 || vk == 0x0D || vk == 0x1B || vk == 0x2D || vk == 0x2E || vk == 0x24 || vk == 0x23 || vk == 0x21 || vk == 0x22 || vk == 0x25 || vk == 0x26 || vk == 0x27 || vk == 0x28) return true;
        return false;
    }
    void ExtractReadableEvents(byte[] bytes, int offset, int length, Macro macro, List<string> macroNames) {
        if (length <= 0 || offset < 0 || offset >= bytes.Length) return;
        int end = Math.Min(bytes.Length, offset + length);
        string text = Encoding.Default.GetString(bytes, offset, end - offset);
        int index = 0;
        // Each ".png" is extended backwards to the previous control character to recover the full
        // path. The record is taken to start at that path.
        while ((index = text.IndexOf(".png", index, StringComparison.OrdinalIgnoreCase)) >= 0) {
            int start = index;
            while (start > 0 && text[start - 1] >= 32) start--;
            string path = text.Substring(start, index + 4 - start).Trim(new char[] { '\0', ' ' });
            if (path.Length > 4) {
                MacroEvent me = new MacroEvent { Type = "ImageCondition", ImagePath = path, Tolerance = 20 };
                int recordStart = offset + start;
                int pos = recordStart + 256;
                if (pos + 12 <= bytes.Length) {
                    int a = BitConverter.ToInt32(bytes, pos);
                    int b = BitConverter.ToInt32(bytes, pos + 4);
                    int c = BitConverter.ToInt32(bytes, pos + 8);
                    // Only 1..100 replaces the default tolerance of 20.
                    int tol = a & 0xffff;
                    if (tol > 0 && tol <= 100) me.Tolerance = tol;
                    // Each int packs two 16-bit values, low then high. Example: b = 0x00C80064
                    // gives x1 = 100 and y1 = 200.
                    int x1 = b & 0xffff, y1 = (b >> 16) & 0xffff, x2 = c & 0xffff, y2 = (c >> 16) & 0xffff;
                    // The rectangle is kept only when it is non-empty, matching the check in
                    // ImageFound.
                    if (x2 > x1 && y2 > y1) { me.X = x1; me.Y = y1; me.RandomX = x2; me.RandomY = y2; }
                }
                macro.Events.Add(me);
            }
            index += 4;
        }
        if (macroNames == null) return;
        List<Tuple<int,string>> calls = new List<Tuple<int,string>>();
        foreach (string otherName in macroNames) {
            // A macro's own name is never turned into a call to itself.
            if (string.IsNullOrWhiteSpace(otherName) || otherName == macro.Name) continue;
            int nameIndex = 0;
            while ((nameIndex = text.IndexOf(otherName, nameIndex, StringComparison.Ordinal)) >= 0) {
                calls.Add(new Tuple<int,string>(nameIndex, otherName));
                nameIndex += otherName.Length;
            }
        }
        // Sorting by offset keeps calls in file order rather than name order.
        calls.Sort(delegate(Tuple<int,string> a, Tuple<int,string> b){ return a.Item1.CompareTo(b.Item1); });
        foreach (Tuple<int,string> call in calls) macro.Events.Add(new MacroEvent { Type = "Call", Text = call.Item2, Parallel = false });
    }
    string KeyNameFromVirtualKey(int vk) {
        // Only 1..255 map to a name. Digits and letters come back as single characters so
        // TryParseKeyName reads them back.
        if (vk <= 0 || vk > 255) return "";
        try {
            Keys key = (Keys)vk;
            if (vk >= 0x30 && vk <= 0x39) return ((char)vk).ToString();
            if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
            return key.ToString();
        } catch { return ""; }
    }
    /// <summary>
    /// Hotkeys are re-registered here because their ids are tied to list positions.
    /// </summary>
    void RefreshList() { macroList.Items.Clear(); foreach (Macro m in project.Macros) { string hotkeys = ""; if (!string.IsNullOrWhiteSpace(m.StartKey) || !string.IsNullOrWhiteSpace(m.StopKey)) hotkeys = " - 시작: " + (string.IsNullOrWhiteSpace(m.StartKey) ? "-" : m.StartKey) + ", 중지: " + (string.IsNullOrWhiteSpace(m.StopKey) ? "-" : m.StopKey); macroList.Items.Add(m.Name + hotkeys); } countLabel.Text = project.Macros.Count + "개 매크로 기록됨."; RegisterMacroHotkeys(); }
    Macro SelectedMacro() { int i = macroList.SelectedIndex; if (i < 0 || i >= project.Macros.Count) return null; return project.Macros[i]; }
    void SaveAll() {
        using (FileStream fs = File.Create(projectPath)) new XmlSerializer(typeof(MacroProject)).Serialize(fs, project);
        SaveIni(); statusLabel.Text = "저장 완료";
    }
    void SaveIni() {
        List<string> lines = new List<string>();
        // 123, 122 and 121 are the virtual-key codes of F12, F11 and F10, matching the hotkeys
        // registered in OnHandleCreated.
        lines.Add("[Property]"); lines.Add("macroOptions=0"); lines.Add("recOptions=415"); lines.Add("editOptions=1"); lines.Add("hangulKeyboard=0"); lines.Add("macroFileName=\"" + fileBox.Text.Replace("\"","") + "\""); lines.Add("title=\"R Macro Studio\""); lines.Add("eventDelay=33"); lines.Add("keyMacroRun=123"); lines.Add("keyMacroRecord=122"); lines.Add("keyMousePosCapture=121");
        File.WriteAllLines(iniPath, lines.ToArray(), Encoding.Default);
    }
    void BrowseMacroFile() {
        OpenFileDialog dlg = new OpenFileDialog(); dlg.Filter = "매크로 파일|*.m;*.xml|모든 파일|*.*";
        // An .xml file becomes the project path and is reloaded. Any other file replaces the
        // current macros with imported ones. Only the file name is kept in fileBox.
        if (dlg.ShowDialog(this) == DialogResult.OK) { fileBox.Text = Path.GetFileName(dlg.FileName); if (Path.GetExtension(dlg.FileName).Equals(".xml", StringComparison.OrdinalIgnoreCase)) { projectPath = dlg.FileName; LoadProject(); } else { project.Macros.Clear(); ImportBinaryMacroNames(dlg.FileName); RefreshList(); } }
    }

    void AddMacro() { Macro m = new Macro { Name = "Macro " + (project.Macros.Count + 1) }; using (MacroEditor ed = new MacroEditor(m, project)) { if (ed.ShowDialog(this) == DialogResult.OK) { project.Macros.Add(ed.Macro); RefreshList(); } } }
    /// <summary>
    /// The editor works on a clone, so cancelling leaves the stored macro unchanged.
    /// </summary>
    void EditMacro() { Macro m = SelectedMacro(); if (m == null) return; using (MacroEditor ed = new MacroEditor(m.Clone(), project)) { if (ed.ShowDialog(this) == DialogResult.OK) { project.Macros[macroList.SelectedIndex] = ed.Macro; RefreshList(); } } }
    void CopyMacro() { Macro m = SelectedMacro(); if (m == null) return; Macro c = m.Clone(); c.Name += " 복사"; project.Macros.Add(c); RefreshList(); }
    void DeleteMacro() { int i = macroList.SelectedIndex; if (i < 0) return; project.Macros.RemoveAt(i); RefreshList(); }
    /// <summary>
    /// RefreshList clears the items, so the selection is restored afterwards.
    /// </summary>
    void MoveMacro(int dir) { int i=macroList.SelectedIndex; int j=i+dir; if(i<0||j<0||j>=project.Macros.Count)return; Macro m=project.Macros[i]; project.Macros.RemoveAt(i); project.Macros.Insert(j,m); RefreshList(); macroList.SelectedIndex=j; }

    void RegisterMacroHotkeys() {
        if (!IsHandleCreated) return;
        // All slots are cleared first so that deleted or reordered macros lose their old keys. Ids
        // follow list positions.
        UnregisterMacroHotkeys();
        for (int i = 0; i < project.Macros.Count && i < 100; i++) {
            Macro m = project.Macros[i];
            Keys key;
            // F2 and F3 are skipped because they are already registered as the global start and
            // stop hotkeys.
            if (TryParseKeyName(m.StartKey, out key) && key != Keys.F2) RegisterHotKey(Handle, HK_MACRO_START_BASE + i, 0, (uint)key);
            if (TryParseKeyName(m.StopKey, out key) && key != Keys.F3) RegisterHotKey(Handle, HK_MACRO_STOP_BASE + i, 0, (uint)key);
        }
    }
    static bool TryParseKeyName(string text, out Keys key) {
        key = Keys.None;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        if (text.Length == 1) {
            char c = text[0];
            // Digits map to 0x30..0x39. Letters are uppercased because Keys.A..Keys.Z equal
            // 'A'..'Z'.
            if (c >= '0' && c <= '9') { key = (Keys)(0x30 + (c - '0')); return true; }
            if (c >= 'a' && c <= 'z') c = char.ToUpperInvariant(c);
            if (c >= 'A' && c <= 'Z') { key = (Keys)c; return true; }
        }
        if (text.StartsWith("Numpad", StringComparison.OrdinalIgnoreCase)) text = "NumPad" + text.Substring(6);
        if (string.Equals(text, "DEL", StringComparison.OrdinalIgnoreCase)) text = "Delete";
        // Two-character labels for punctuation keys are mapped to the Keys enum names.
        if (string.Equals(text, "]}", StringComparison.OrdinalIgnoreCase)) text = "OemCloseBrackets";
        if (string.Equals(text, "[{", StringComparison.OrdinalIgnoreCase)) text = "OemOpenBrackets";
        if (string.Equals(text, ";:", StringComparison.OrdinalIgnoreCase)) text = "Oem1";
        if (string.Equals(text, "'\"", StringComparison.OrdinalIgnoreCase)) text = "OemQuotes";
        if (string.Equals(text, ",<", StringComparison.OrdinalIgnoreCase)) text = "Oemcomma";
        if (string.Equals(text, ".>", StringComparison.OrdinalIgnoreCase)) text = "OemPeriod";
        if (string.Equals(text, "/?", StringComparison.OrdinalIgnoreCase)) text = "OemQuestion";
        if (string.Equals(text, "\\|", StringComparison.OrdinalIgnoreCase)) text = "OemPipe";
        // Case is ignored. Enum.TryParse also accepts numeric strings, so "65" parses as Keys.A.
        return Enum.TryParse(text, true, out key);
    }
    void UnregisterMacroHotkeys() {
        if (!IsHandleCreated) return;
        // All 100 slots are always cleared because ids from an earlier, longer list may still be
        // registered.
        for (int i = 0; i < 100; i++) {
            UnregisterHotKey(Handle, HK_MACRO_START_BASE + i);
            UnregisterHotKey(Handle, HK_MACRO_STOP_BASE + i);
        }
    }

    void ToggleRunEdit() { if (runMode.Checked) editMode.Checked = true; else runMode.Checked = true; }
    void RefreshButtons() { statusLabel.Text = runMode.Checked ? "실행 모드" : "편집 모드"; }
    void ToggleRecording() {
        if (recorder != null) { StopRecording(); return; }
        recordingMacro = new Macro { Name = "Macro Rec. " + (project.Macros.Count + 1) };
        recorder = new Recorder(ev => { recordingMacro.Events.Add(ev); statusLabel.Text = recordingMacro.Events.Count + "개 이벤트 기록 중"; });
        if (!recorder.Start()) { recorder = null; recordingMacro = null; statusLabel.Text = "기록 훅 시작 실패"; MessageBox.Show("키보드/마우스 기록 훅을 시작하지 못했습니다.\n프로그램을 관리자 권한으로 실행하면 해결될 수 있습니다.", "기록 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; } statusLabel.Text = "기록 중... F11로 종료";
    }
    void StopRecording() {
        if (recorder == null) return;
        recorder.Stop(); recorder = null;
        if (recordingMacro != null && recordingMacro.Events.Count > 0) { project.Macros.Add(recordingMacro); RefreshList(); statusLabel.Text = "기록 완료"; }
        recordingMacro = null;
    }
    void CaptureMouseEvent() { Macro m = SelectedMacro(); if (m == null) return; Point p = Cursor.Position; MacroEvent ev = new MacroEvent { Type = "Mouse", Action = "이동", X = p.X, Y = p.Y, Absolute = true }; m.Events.Add(ev); statusLabel.Text = "마우스 위치 추가: " + p.X + ", " + p.Y; }

    /// <summary>
    /// With no selection, the first macro is selected and run.
    /// </summary>
    void RunSelected() { Macro m = SelectedMacro(); if (recorder != null) StopRecording(); if (m == null && project.Macros.Count > 0) { macroList.SelectedIndex = 0; m = project.Macros[0]; } if (m == null) { statusLabel.Text = "실행할 매크로가 없습니다"; return; } RunMacro(m); }
    void RunMacro(Macro m) {
        // Edit mode blocks every run path, including macro hotkeys and tray actions.
        if (!runMode.Checked) { statusLabel.Text = "편집 모드에서는 실행 안 됨"; return; }
        if (isRunning) { statusLabel.Text = "이미 실행 중"; return; }
        // isRunning is set on the UI thread before the worker starts, so a second request arriving
        // before the thread runs is rejected.
        stopRequested = false; isRunning = true; runThread = new Thread(() => ExecuteMacro(m)); runThread.IsBackground = true; runThread.Start();
    }
    void ExecuteMacro(Macro macro) { ExecuteMacro(macro, true); }
    void ExecuteMacro(Macro macro, bool rootRun) {
        try {
            // Incremented inside try so that the matching decrement in finally always runs, even
            // when the macro body throws.
            Interlocked.Increment(ref activeRunCount);
            // A Repeat of zero or less loops until stopped. A macro with no events sleeps at least
            // 10 ms per pass so the loop does not spin.
            if (macro.Repeat <= 0) {
                while (!stopRequested) {
                    if (macro.Events.Count == 0) Thread.Sleep(Math.Max(10, project.EventDelay));
                    else ExecuteEvents(macro.Events, 0, macro.Events.Count);
                }
            } else {
                for (int i=0;i<macro.Repeat && !stopRequested;i++) ExecuteEvents(macro.Events, 0, macro.Events.Count);
            }
        } finally {
            // Runs started through Call events, including parallel ones, share this counter, so
            // only the last execution to finish clears isRunning and posts the final status.
            // BeginInvoke is needed because this finally block runs on a worker thread.
            if (Interlocked.Decrement(ref activeRunCount) <= 0) {
                activeRunCount = 0;
                isRunning = false;
                MethodInvoker done = () => statusLabel.Text = stopRequested ? "실행 중지됨" : "실행 완료";
                BeginInvoke(done);
            }
        }
    }
    void ExecuteEvents(List<MacroEvent> events, int start, int end) {
        for (int i=start; i<end && !stopRequested; i++) {
            MacroEvent ev = events[i];
            if (ev.Type == "RepeatStart") {
                // An unmatched RepeatStart runs to the end of the current range. Setting i to
                // blockEnd makes the loop's i++ step past the closing marker.
                int blockEnd = FindBlockEnd(events, i+1, end, "RepeatStart", "RepeatEnd");
                // Inside a block, a Repeat of zero or less means run once. At macro level
                // (ExecuteMacro), the same value means loop until stopped.
                int count = ev.Repeat <= 0 ? 1 : ev.Repeat;
                for (int r=0; r<count && !stopRequested; r++) ExecuteEvents(events, i+1, blockEnd);
                i = blockEnd;
                continue;
            }
            if (ev.Type == "CriticalEnter") {
                int blockEnd = FindBlockEnd(events, i+1, end, "CriticalEnter", "CriticalLeave");
                // The lock is static, so critical sections exclude one another across all macro
                // threads, including parallel Call threads.
                lock (criticalLock) ExecuteEvents(events, i+1, blockEnd);
                i = blockEnd;
                continue;
            }
            ExecuteEvent(ev);
            // The project delay follows every plain event but not block markers. A delay of 0
            // still yields the thread.
            Thread.Sleep(project.EventDelay);
        }
    }
    /// <summary>
    /// Nested openers of the same type are counted. Example: for [RepeatStart, RepeatStart,
    /// RepeatEnd, RepeatEnd], a search starting at index 1 returns 3.
    /// </summary>
    int FindBlockEnd(List<MacroEvent> events, int start, int end, string openType, string closeType) {
        int depth = 0;
        for (int i=start; i<end; i++) {
            if (events[i].Type == openType) depth++;
            if (events[i].Type == closeType) {
                if (depth == 0) return i;
                depth--;
            }
        }
        return end;
    }
    void ExecuteEvent(MacroEvent ev) {
        if (ev.Type == "Delay") ExecDelay(ev);
        if (ev.Type == "Text") ExecText(ev);
        if (ev.Type == "Keyboard") ExecKey(ev);
        if (ev.Type == "Mouse") ExecMouse(ev);
        if (ev.Type == "Condition") ExecCondition(ev);
        // A failed image or color condition sets the shared stop flag, which ends every running
        // execution.
        if (ev.Type == "ImageCondition" && !ImageFound(ev)) stopRequested = true;
        if (ev.Type == "ColorCondition" && !ColorMatches(ev)) stopRequested = true;
        if (ev.Type == "Call") ExecCall(ev);
        if (ev.Type == "StopMacro") stopRequested = true;
    }
    void ExecKey(MacroEvent ev) {
        // A probability of 0 or 100 and above means the key always fires. Example: 30 fires when
        // Next(100) returns 0..29. Random is locked because macro threads share it.
        if (ev.Probability > 0 && ev.Probability < 100) lock (random) { if (random.Next(100) >= ev.Probability) return; }
        Keys key; if (!TryParseKeyName(ev.Key, out key)) return; byte vk = (byte)key;
        // Flag 2 marks a key release. Any action other than press or release sends a press, a 20
        // ms pause and then a release.
        if (ev.Action == "누르기") keybd_event(vk,0,0,UIntPtr.Zero); else if(ev.Action=="떼기")keybd_event(vk,0,2,UIntPtr.Zero); else {keybd_event(vk,0,0,UIntPtr.Zero);Thread.Sleep(20);keybd_event(vk,0,2,UIntPtr.Zero);}
    }
    void ExecText(MacroEvent ev) {
        string text = ev.Text ?? "";
        if (text.Length == 0) return;
        if (TryTypeTextByKeys(text)) return;
        IDataObject previous = null; bool savedClipboard = false;
        try {
            // The previous clipboard is kept only when it holds text, an image, files or audio,
            // and it is restored in finally. If any clipboard step throws, the text is sent
            // through SendKeys instead.
            savedClipboard = Clipboard.ContainsText() || Clipboard.ContainsImage() || Clipboard.ContainsFileDropList() || Clipboard.ContainsAudio();
            if (savedClipboard) previous = Clipboard.GetDataObject();
            Clipboard.SetText(text);
            SendKeys.SendWait("^v");
        } catch { SendKeys.SendWait(Escape(text)); }
        finally { if (previous != null) { try { Clipboard.SetDataObject(previous); } catch { } } }
    }
    bool TryTypeTextByKeys(string text) {
        // Every character is checked before any key is sent, so text is never half-typed before
        // falling back to the clipboard. VkKeyScan returns -1 for characters the current layout
        // cannot produce.
        foreach (char ch in text) if (ch != '\r' && ch != '\n' && VkKeyScan(ch) == -1) return false;
        foreach (char ch in text) {
            if (ch == '\r') continue;
            if (ch == '\n') {
                keybd_event((byte)Keys.Enter,0,0,UIntPtr.Zero);
                keybd_event((byte)Keys.Enter,0,2,UIntPtr.Zero);
                Thread.Sleep(5);
                continue;
            }
            short code = VkKeyScan(ch);
            // The low byte is the virtual key and the high byte is the shift state: 1 is Shift, 2
            // is Ctrl and 4 is Alt. Example: '!' on a US layout gives 0x0131, which is vk 0x31
            // with Shift.
            byte vk = (byte)(code & 0xff);
            byte shift = (byte)((code >> 8) & 0xff);
            if ((shift & 1) != 0) keybd_event((byte)Keys.ShiftKey,0,0,UIntPtr.Zero);
            if ((shift & 2) != 0) keybd_event((byte)Keys.ControlKey,0,0,UIntPtr.Zero);
            if ((shift & 4) != 0) keybd_event((byte)Keys.Menu,0,0,UIntPtr.Zero);
            keybd_event(vk,0,0,UIntPtr.Zero);
            keybd_event(vk,0,2,UIntPtr.Zero);
            // Modifiers are released in the reverse order of pressing.
            if ((shift & 4) != 0) keybd_event((byte)Keys.Menu,0,2,UIntPtr.Zero);
            if ((shift & 2) != 0) keybd_event((byte)Keys.ControlKey,0,2,UIntPtr.Zero);
            if ((shift & 1) != 0) keybd_event((byte)Keys.ShiftKey,0,2,UIntPtr.Zero);
            Thread.Sleep(5);
        }
        return true;
    }
    void ExecDelay(MacroEvent ev) {
        string mode = string.IsNullOrWhiteSpace(ev.DelayMode) ? "Time" : ev.DelayMode;
        if (mode == "Clock") { WaitUntilClock(ev); return; }
        if (mode == "Key") { WaitForKey(ev); return; }
        if (mode == "Color") { WaitForColor(ev); return; }
        SleepWithStop(DelayMilliseconds(ev));
    }
    void SleepWithStop(int milliseconds) {
        // Zero or negative delays still sleep 1 ms. The 50 ms slices let a stop request end the
        // wait within about 50 ms. Example: 120 ms sleeps 50, 50 and then 20.
        int remaining = Math.Max(1, milliseconds);
        while (remaining > 0 && !stopRequested) {
            int step = Math.Min(50, remaining);
            Thread.Sleep(step);
            remaining -= step;
        }
    }
    void WaitUntilClock(MacroEvent ev) {
        DateTime now = DateTime.Now;
        DateTime target = new DateTime(now.Year, now.Month, now.Day, Clamp(ev.TargetHour, 0, 23), Clamp(ev.TargetMinute, 0, 59), Clamp(ev.TargetSecond, 0, 59));
        // A target equal to or earlier than now is moved to the same time tomorrow.
        if (target <= now) target = target.AddDays(1);
        while (!stopRequested && DateTime.Now < target) Thread.Sleep(50);
    }
    void WaitForKey(MacroEvent ev) {
        Keys key; if (!TryParseKeyName(string.IsNullOrWhiteSpace(ev.WaitKey) ? ev.Key : ev.WaitKey, out key)) return;
        while (!stopRequested) {
            // The high bit of GetAsyncKeyState means the key is down at this moment.
            bool pressed = (GetAsyncKeyState((int)key) & 0x8000) != 0;
            if (pressed && !ModifiersMatch(ev)) pressed = false;
            // In release mode the wait also ends when the required modifiers are not held, because
            // that clears pressed.
            if (ev.WaitKeyRelease ? !pressed : pressed) return;
            Thread.Sleep(25);
        }
    }
    bool ModifiersMatch(MacroEvent ev) {
        if (ev.WaitCtrl && (GetAsyncKeyState((int)Keys.ControlKey) & 0x8000) == 0) return false;
        if (ev.WaitAlt && (GetAsyncKeyState((int)Keys.Menu) & 0x8000) == 0) return false;
        if (ev.WaitShift && (GetAsyncKeyState((int)Keys.ShiftKey) & 0x8000) == 0) return false;
        return true;
    }
    void WaitForColor(MacroEvent ev) {
        while (!stopRequested) {
            if (ColorMatches(ev)) return;
            Thread.Sleep(50);
        }
    }
    int Clamp(int value, int min, int max) { if (value < min) return min; if (value > max) return max; return value; }
    int DelayMilliseconds(MacroEvent ev) {
        int baseMs = Math.Max(1, ev.DelayMs);
        if (ev.RandomPercent <= 0) return baseMs;
        lock (random) {
            // Integer percent spread. Example: a DelayMs of 1000 with RandomPercent 20 gives min
            // 800 and max 1200. Next's upper bound is exclusive, hence max + 1.
            int min = Math.Max(1, baseMs - baseMs * ev.RandomPercent / 100);
            int max = Math.Max(min, baseMs + baseMs * ev.RandomPercent / 100);
            return random.Next(min, max + 1);
        }
    }
    /// <summary>
    /// The random offset is inclusive on both sides. Example: RandomX 5 adds a value from -5 to 5.
    /// </summary>
    void ExecMouse(MacroEvent ev) { int x=ev.X,y=ev.Y; if(ev.RandomX>0||ev.RandomY>0) lock(random){ if(ev.RandomX>0)x+=random.Next(-ev.RandomX,ev.RandomX+1); if(ev.RandomY>0)y+=random.Next(-ev.RandomY,ev.RandomY+1);} SetCursorPos(x,y);
        // The flags are the standard mouse_event values: 0x0002 and 0x0004 are left down and up,
        // 0x0008 and 0x0010 are right down and up, and 0x0800 is the wheel, with Wheel as its
        // delta.
        if(ev.Action=="왼쪽 클릭"){mouse_event(0x0002,0,0,0,UIntPtr.Zero);mouse_event(0x0004,0,0,0,UIntPtr.Zero);} if(ev.Action=="왼쪽 누르기")mouse_event(0x0002,0,0,0,UIntPtr.Zero); if(ev.Action=="왼쪽 떼기")mouse_event(0x0004,0,0,0,UIntPtr.Zero); if(ev.Action=="오른쪽 클릭"){mouse_event(0x0008,0,0,0,UIntPtr.Zero);mouse_event(0x0010,0,0,0,UIntPtr.Zero);} if(ev.Action=="오른쪽 누르기")mouse_event(0x0008,0,0,0,UIntPtr.Zero); if(ev.Action=="오른쪽 떼기")mouse_event(0x0010,0,0,0,UIntPtr.Zero); if(ev.Action=="휠")mouse_event(0x0800,0,0,(uint)ev.Wheel,UIntPtr.Zero); }
    /// <summary>
    /// The first macro whose name equals Text is called. A parallel call runs on its own background
    /// thread but still counts toward activeRunCount.
    /// </summary>
    void ExecCall(MacroEvent ev) { Macro target = null; foreach (Macro m in project.Macros) if (m.Name == ev.Text) { target = m; break; } if (target == null) return; if (ev.Parallel) { new Thread(() => ExecuteMacro(target, false)) { IsBackground = true }.Start(); } else { ExecuteMacro(target, false); } }
    bool ImageFound(MacroEvent ev) {
        if (string.IsNullOrWhiteSpace(ev.ImagePath) || !File.Exists(ev.ImagePath)) return false;
        Rectangle vs = SystemInformation.VirtualScreen;
        Rectangle area = vs;
        // For image searches, X,Y and RandomX,RandomY act as the left-top and right-bottom corners
        // of the search area. The area is used only when right > left and bottom > top. An area
        // that does not intersect the screen falls back to the whole virtual screen.
        if (ev.RandomX > ev.X && ev.RandomY > ev.Y) {
            area = Rectangle.FromLTRB(ev.X, ev.Y, ev.RandomX, ev.RandomY);
            area.Intersect(vs);
            if (area.Width <= 0 || area.Height <= 0) area = vs;
        }
        using (Bitmap screen = new Bitmap(area.Width, area.Height))
        using (Graphics g = Graphics.FromImage(screen))
        using (Bitmap needle = new Bitmap(ev.ImagePath)) {
            // The area is in virtual-screen coordinates, so its origin can be negative on
            // multi-monitor setups.
            g.CopyFromScreen(area.Location, Point.Empty, area.Size);
            // A tolerance below 5 is raised to 5 for image matching only. Color matching uses the
            // value as given.
            int tol = Math.Max(5, ev.Tolerance);
            // This is a coarse grid scan. Example: a 120 px wide needle is tried only every 10 px
            // in both directions, so positions between grid points are never tested.
            int step = Math.Max(1, needle.Width / 12);
            for (int y = 0; y <= screen.Height - needle.Height; y += step) {
                for (int x = 0; x <= screen.Width - needle.Width; x += step) {
                    if (QuickMatch(screen, needle, x, y, tol)) return true;
                }
            }
        }
        return false;
    }
    bool QuickMatch(Bitmap screen, Bitmap needle, int sx, int sy, int tol) {
        int samples = 0, same = 0;
        // About an 8 by 8 grid of needle pixels is compared. Example: an 80x80 needle gives 64
        // samples, and a match needs 64*85/100 = 54 of them.
        int stepX = Math.Max(1, needle.Width / 8), stepY = Math.Max(1, needle.Height / 8);
        for (int y = 0; y < needle.Height; y += stepY) for (int x = 0; x < needle.Width; x += stepX) {
            Color a = screen.GetPixel(sx + x, sy + y), b = needle.GetPixel(x, y);
            samples++;
            if (Math.Abs(a.R - b.R) <= tol && Math.Abs(a.G - b.G) <= tol && Math.Abs(a.B - b.B) <= tol) same++;
        }
        return samples > 0 && same >= samples * 85 / 100;
    }
    bool ColorMatches(MacroEvent ev) {
        Rectangle screen = SystemInformation.VirtualScreen;
        // A point outside the virtual screen never matches.
        if (ev.X < screen.Left || ev.X >= screen.Right || ev.Y < screen.Top || ev.Y >= screen.Bottom) return false;
        using (Bitmap bmp = new Bitmap(1, 1)) {
            using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(ev.X, ev.Y, 0, 0, new Size(1, 1));
            Color c = bmp.GetPixel(0, 0);
            return Math.Abs(c.R - ev.R) <= ev.Tolerance && Math.Abs(c.G - ev.G) <= ev.Tolerance && Math.Abs(c.B - ev.B) <= ev.Tolerance;
        }
    }
    void ExecCondition(MacroEvent ev) {
        bool ok = false;
        // RetryCount counts extra tries. Example: RetryCount 2 with a 500 ms interval checks up to
        // 3 times with 2 waits, and there is no wait after the last check.
        int attempts = Math.Max(0, ev.RetryCount), interval = Math.Max(0, ev.RetryIntervalMs);
        for (int i = 0; i <= attempts && !stopRequested; i++) {
            ok = ev.ConditionMode == "Image" ? ImageFound(ev) : ColorMatches(ev);
            if (ev.ConditionInvert) ok = !ok;
            if (ok) break;
            if (i < attempts && interval > 0) SleepWithStop(interval);
        }
        // An empty FailureAction or "Stop" halts all runs. Any other value lets the macro
        // continue.
        if (!ok && (string.IsNullOrWhiteSpace(ev.FailureAction) || ev.FailureAction == "Stop")) stopRequested = true;
    }
    string Escape(string s) { return (s ?? "").Replace("+", "{+}").Replace("^", "{^}").Replace("%", "{%}").Replace("~", "{~}").Replace("{", "{{}").Replace("}", "{}}"); }
    void ShowSettings() { MessageBox.Show("설정 파일: "+iniPath+"\n저장 파일: "+projectPath+"\nOpenCV DLL은 같은 폴더에 보관됩니다.", "설정"); }
    void ShowInputStatus() { MessageBox.Show("F11 기록, F10 마우스 위치 추가, F12 실행/편집 전환", "입력상태"); }
    void ShowRunStatus() { MessageBox.Show(runThread!=null && runThread.IsAlive ? "실행 중" : "대기 중", "실행상태"); }
    void ShowLicenseInfo() { using (LicenseInfoDialog dlg = new LicenseInfoDialog()) dlg.ShowDialog(this); }

    Bitmap MakeLogo(int size) {
        Bitmap bmp = new Bitmap(size,size);
        using(Graphics g=Graphics.FromImage(bmp)){ g.SmoothingMode=SmoothingMode.AntiAlias; using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(0,0,size,size),Color.FromArgb(30,132,235),Color.FromArgb(82,116,245),45f)) using(SolidBrush w=new SolidBrush(Color.White)) using(Font f=new Font("Segoe UI",size*.52f,FontStyle.Bold)){ g.FillEllipse(b,0,0,size-1,size-1); StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}; g.DrawString("R",f,w,new RectangleF(0,-2,size,size),sf);}}
        return bmp;
    }
    Icon MakeIcon() { using(Bitmap b=MakeLogo(32)) { return Icon.FromHandle(b.GetHicon()); } }
}

using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class LicenseGate {
    const string Caption = "R Macro Studio 라이선스", Unreachable = "라이선스 서버에 연결할 수 없습니다.";
    static readonly string licensePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.dat");
    internal static string Server { get { return ConfigurationManager.AppSettings["LicenseServer"]; } }

    internal static string Post(string action, params string[] fields) {
        NameValueCollection values = new NameValueCollection();
        for (int i = 0; i + 1 < fields.Length; i += 2) values.Add(fields[i], fields[i + 1]);
        using (WebClient client = new WebClient()) return Encoding.UTF8.GetString(client.UploadValues(new Uri(new Uri(Server), action), values)).Trim();
    }
    static string[] LocalLicense() {
        if (!File.Exists(licensePath)) return null;
        string[] lines = File.ReadAllLines(licensePath, Encoding.UTF8);
        return lines.Length < 2 ? null : lines;
    }
    public static bool EnsureLicensed() {
        string msg;
        if (LocalLicense() != null) {
            if (CheckCurrentSession(out msg)) return true;
            if (IsNetworkFailure(msg)) { MessageBox.Show(msg, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
            ClearLocalLicense();
        }
        while (true) {
            string key;
            using (SimpleDialog f = new SimpleDialog("라이선스 등록", 360, 130)) {
                TextBox box = new TextBox { Left = 18, Top = 44, Width = 320 };
                f.Controls.Add(new Label { Left = 18, Top = 18, Width = 320, Text = "라이선스 키를 입력하세요." });
                f.Controls.Add(box);
                if (f.ShowDialog() != DialogResult.OK) return false;
                key = box.Text.Trim();
            }
            if (key.Length == 0) { MessageBox.Show("라이선스 키를 입력해주세요.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); continue; }
            string answer;
            try { answer = Post("activate", "key", key, "machine", Environment.MachineName); }
            catch (WebException) { MessageBox.Show(Unreachable, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
            string[] lines = answer.Split('\n');
            if (lines[0].Trim() == "OK" && lines.Length > 1) { File.WriteAllLines(licensePath, new string[] { key, lines[1].Trim() }, Encoding.UTF8); return true; }
            MessageBox.Show(answer.Length == 0 ? "라이선스가 거부되었습니다." : answer, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
    public static bool CheckCurrentSession(out string message) {
        string[] license = LocalLicense();
        if (license == null) { message = "저장된 라이선스가 없습니다. 프로그램을 다시 실행해 라이선스를 등록해주세요."; return false; }
        try { message = Post("session", "key", license[0], "session", license[1], "machine", Environment.MachineName); }
        catch (WebException) { message = Unreachable; return false; }
        return message == "OK";
    }
    public static bool IsNetworkFailure(string message) { return message == Unreachable; }
    public static void ClearLocalLicense() { if (File.Exists(licensePath)) File.Delete(licensePath); }
    public static void LogUsage(string kind, string detail) {
        ThreadPool.QueueUserWorkItem(state => { try { Post("usage", "kind", kind, "detail", detail, "machine", Environment.MachineName); } catch { } });
    }
    internal static string Describe() {
        string[] license = LocalLicense();
        string key = license == null ? "없음" : license[0].Substring(0, Math.Min(4, license[0].Length)) + "****";
        return "라이선스 키: " + key + "\n세션: " + (license == null ? "없음" : license[1]) + "\n라이선스 서버: " + Server + "\n버전: " + Assembly.GetExecutingAssembly().GetName().Version;
    }
}

public static class UpdateManager {
    public static bool CheckForUpdates() {
        string[] answer;
        Version current = Assembly.GetExecutingAssembly().GetName().Version, newest;
        try { answer = LicenseGate.Post("version", "version", current.ToString()).Split('\n'); }
        catch (WebException) { return false; }
        if (answer.Length < 2 || !Version.TryParse(answer[0].Trim(), out newest) || newest <= current) return false;
        if (MessageBox.Show("새 버전 " + newest + "이(가) 있습니다. 지금 업데이트하시겠습니까?", "R Macro Studio 업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", answer[1].Trim()); else Process.Start(answer[1].Trim());
        return true;
    }
}

public class LicenseInfoDialog : SimpleDialog {
    public LicenseInfoDialog() : base("라이선스 정보", 420, 160) {
        Controls.Add(new Label { Left = 18, Top = 18, Width = 384, Height = 90, Text = LicenseGate.Describe() });
    }
}

using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LicenseTests {
    static string LicenseFile { get { return Path.Combine(Ui.Dir, "license.dat"); } }

    [Fact]
    public void StartAsksForAKeyAndEndsWhenTheServerRefuses() {
        using (new LicenseServer()) {
            File.WriteAllLines(LicenseFile, new[] { "OLD-KEY", "old-session" });
            bool licensed = true;
            var shown = Ui.Answer(() => licensed = LicenseGate.EnsureLicensed(), Ui.Enter(""), Ui.Ok, Ui.Enter("ABCD-1234"), Ui.Ok);
            Assert.False(licensed);
            Assert.Equal("R Macro Studio 라이선스: 라이선스 키를 입력해주세요.", shown[1]);
            Assert.Equal("R Macro Studio 라이선스: 라이선스 키가 유효하지 않습니다: ABCD-1234", shown[3]);
            Assert.False(File.Exists(LicenseFile));
        }
    }

    [Fact]
    public void StartEndsWhenTheServerCannotBeReached() {
        bool licensed = true;
        var shown = Ui.Answer(() => licensed = LicenseGate.EnsureLicensed(), Ui.Enter("ABCD-1234"), Ui.Ok);
        Assert.False(licensed);
        Assert.Equal("R Macro Studio 라이선스: 라이선스 서버에 연결할 수 없습니다.", shown[1]);
        licensed = true;
        Ui.Answer(() => licensed = LicenseGate.EnsureLicensed(), f => f.DialogResult = DialogResult.Cancel);
        Assert.False(licensed);
    }

    [Fact]
    public void UpdateIsOfferedOnlyWhenTheServerHasANewerVersion() {
        using (new LicenseServer("99.0", "http://127.0.0.1:1/setup.exe")) {
            bool updating = true;
            var shown = Ui.Answer(() => updating = UpdateManager.CheckForUpdates(), f => f.DialogResult = DialogResult.No);
            Assert.False(updating);
            Assert.StartsWith("R Macro Studio 업데이트: 새 버전 99.0", shown[0]);
            Ui.Answer(() => updating = UpdateManager.CheckForUpdates(), f => f.DialogResult = DialogResult.Yes);
            Assert.True(updating);
        }
        using (new LicenseServer("0.9", "http://127.0.0.1:1/setup.exe")) Assert.False(UpdateManager.CheckForUpdates());
        using (new LicenseServer()) Assert.False(UpdateManager.CheckForUpdates());
        Assert.False(UpdateManager.CheckForUpdates());
    }

    [Fact]
    public void UsageReportsReachTheServer() {
        using (LicenseServer server = new LicenseServer()) {
            LicenseGate.LogUsage("app_start", "프로그램 실행");
            Ui.WaitFor(() => { lock (server.Lines) return server.Lines.Any(l => l.StartsWith("usage app_start ") && l.EndsWith(" 프로그램 실행")); });
        }
    }

    [Fact]
    public void SessionMonitorClosesTheWindowWhenRefusedButNotWhenUnreachable() {
        Ui.With(window => {
            File.WriteAllLines(LicenseFile, new[] { "ABCD-1234", "session" });
            Timer monitor = Ui.Get<Timer>(window, "licenseSessionTimer");
            Assert.Equal(60000, monitor.Interval);
            Ui.Answer(() => Ui.Call(monitor, "OnTick", EventArgs.Empty));
            Assert.True(window.Visible);
            File.Delete(LicenseFile);
            var shown = Ui.Answer(() => Ui.Call(monitor, "OnTick", EventArgs.Empty), Ui.Ok);
            Assert.StartsWith("R Macro Studio 라이선스: 저장된 라이선스가 없습니다.", shown[0]);
            Ui.WaitFor(() => window.IsDisposed || !window.Visible);
        });
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public class SimpleDialog : Form {
    public SimpleDialog(string title, int width, int height) {
        Text = title; ClientSize = new Size(width, height); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("맑은 고딕", 9f);
        Button ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Left = width - 176, Top = height - 34, Width = 78, Height = 26 };
        Button cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Left = width - 90, Top = height - 34, Width = 78, Height = 26 };
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
    }
}

public class SurfacePanel : Panel {
    readonly int radius;
    public SurfacePanel(int radius) { this.radius = radius; DoubleBuffered = true; }
    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        if (radius <= 0 || Width <= 2 * radius || Height <= 2 * radius) return;
        using (GraphicsPath path = new GraphicsPath()) {
            int d = radius * 2;
            path.AddArc(0, 0, d, d, 180, 90); path.AddArc(Width - d, 0, d, d, 270, 90);
            path.AddArc(Width - d, Height - d, d, d, 0, 90); path.AddArc(0, Height - d, d, d, 90, 90);
            path.CloseFigure();
            Region = new Region(path);
        }
    }
}

public class NiceButton : Button {
    public NiceButton(string text, Color back, Color fore) {
        Text = text; BackColor = back; ForeColor = fore; FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand;
        FlatAppearance.BorderColor = back == Color.White ? Color.FromArgb(200, 210, 224) : back;
    }
}

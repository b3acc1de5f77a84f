/*
 * Runs a WinForms window that hosts WebView2 and shows a local web app served from the "offline"
 * folder beside the executable under the virtual host aim1.local. The constructor builds the
 * browser and a status panel covering it, then Start runs once the form is shown. Start creates
 * the browser profile, maps the folder, installs navigation, permission and download handlers, and
 * navigates to startUrl. The status label shows startup errors and failed loads, and clicking it
 * retries the navigation.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class Client: Form {
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    /// <summary>
    /// If the first call throws, for instance because the entry point is absent, it falls back to
    /// the older process-wide call, and a failure there is ignored too.
    /// </summary>
    static void EnableDpi() { try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { try { SetProcessDPIAware(); } catch {} } }
    [STAThread] static void Main(string[] args) { EnableDpi(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Client(args)); }
    const string Platform = "https://app.platform.example/";
    WebView2 view;
    Panel status;
    Label description;
    string startUrl;
    Client(string[] args) {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Text = "AI大数据平台 · 在线版"; Width = 1480; Height = 980; MinimumSize = new Size(1050, 720); StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(245, 248, 252); Font = new Font("Microsoft YaHei UI", 10); Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        view = new WebView2 { Dock = DockStyle.Fill }; Controls.Add(view);
        status = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
        description = new Label { Text = "正在连接项目工作空间…", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(90, 115, 150), Font = new Font(Font.FontFamily, 15) };
        status.Controls.Add(description); Controls.Add(status); status.BringToFront();
        startUrl = Platform;
        Text = "AI大数据平台 · 单机版";
        // This value is what Start navigates to and retries. Because it contains aim1.local, Start
        // picks the OfflineProfile folder.
        startUrl = "https://aim1.local/index.html";
        Shown += async (s, e) => await Start();
    }
    bool Allowed(Uri u) { return u.Scheme == "https" && u.Host == "aim1.local"; }
    async System.Threading.Tasks.Task Start() {
        try {
            // Each mode keeps its own WebView2 user data folder, here
            // LocalApplicationData\AIM1\OfflineProfile.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIM1", startUrl.Contains("aim1.local") ? "OfflineProfile" : "CloudProfile");
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false; view.CoreWebView2.Settings.IsStatusBarEnabled = false; view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline");
            // The exception goes to the catch below, which shows its message in the status label.
            if (!File.Exists(Path.Combine(folder, "index.html"))) throw new Exception("未找到单机版应用资源，请重新安装完整客户端。");
            // This mapping must exist before Navigate below, or aim1.local would not resolve to
            // the folder.
            view.CoreWebView2.SetVirtualHostNameToFolderMapping("aim1.local", folder, CoreWebView2HostResourceAccessKind.DenyCors);
            view.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            view.CoreWebView2.ServerCertificateErrorDetected += (s, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            // Addresses that fail to parse count as disallowed and are cancelled.
            view.CoreWebView2.NavigationStarting += (s, e) => { Uri u; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || !Allowed(u)) e.Cancel = true; };
            // No popup window ever opens; allowed targets load in the same view instead.
            view.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; Uri u; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && Allowed(u)) view.CoreWebView2.Navigate(u.AbsoluteUri); };
            view.CoreWebView2.NavigationCompleted += (s, e) => {
                if (e.IsSuccess) { status.Hide(); view.Focus(); return; }
                status.Show(); status.BringToFront();
                description.Text = ConnectionMessage(e.WebErrorStatus.ToString());
                description.Cursor = Cursors.Hand;
            };
            // Registered once, so each click starts one retry of startUrl.
            description.Click += (s, e) => { description.Text = "正在重新连接…"; view.CoreWebView2.Navigate(startUrl); };
            view.CoreWebView2.DownloadStarting += (s, e) => {
                // The dialog suggests the file name WebView2 proposed. Cancelling it cancels the
                // download.
                using (SaveFileDialog dialog = new SaveFileDialog()) { dialog.FileName = Path.GetFileName(e.ResultFilePath); dialog.Title = "保存平台文件"; if (dialog.ShowDialog(this) == DialogResult.OK) e.ResultFilePath = dialog.FileName; else e.Cancel = true; }
            };
            view.CoreWebView2.Navigate(startUrl);
        } catch (Exception ex) { description.Text = "客户端启动未完成\n\n请确认已安装 Microsoft Edge WebView2 Runtime。\n" + ex.Message; }
    }
    /// <summary>
    /// The code is the WebErrorStatus name passed in from NavigationCompleted.
    /// </summary>
    string ConnectionMessage(string code) {
        return "本机页面未能打开\n\n请确认安装文件完整，或重新安装单机版。\n诊断代码：" + code + "\n\n点击此处重试";
    }
}

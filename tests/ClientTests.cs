/*
 * Starts the client form through Ui and judges it by the text of its controls. The tests check
 * that the offline start page shows once the status panel hides, and that a foreign host leaves
 * the page as it was. They also check that a missing local page shows the status panel with a
 * diagnostic code, and that clicking the description brings the page back.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ClientTests {
    /// <summary>
    /// Gathers each child's text followed by its own children's, depth first, one per line, so two
    /// states of the page compare as plain strings.
    /// </summary>
    static string Shown(Control control) {
        return string.Join("\n", control.Controls.Cast<Control>().Select(c => c.Text + Shown(c)));
    }

    [Fact]
    public void OpensTheOfflineStartPage() {
        using (Form client = Ui.Create("Client, AI大数据平台")) {
            Panel status = Ui.Get<Panel>(client, "status");
            Ui.Until(() => !status.Visible);
            Assert.Equal("https://aim1.local/index.html", Ui.Get<string>(client, "startUrl"));
            Assert.Contains("AI大数据平台 · 单机版", Shown(Ui.Get<WebView2>(client, "view")));
        }
    }

    [Fact]
    public void StaysOnTheOfflineHostAndRetriesAMissingPage() {
        using (Form client = Ui.Create("Client, AI大数据平台")) {
            Panel status = Ui.Get<Panel>(client, "status");
            Label description = Ui.Get<Label>(client, "description");
            WebView2 view = Ui.Get<WebView2>(client, "view");
            Ui.Until(() => !status.Visible);
            string page = Shown(view);

            view.CoreWebView2.Navigate("https://www.example.com/");
            Assert.False(status.Visible);
            Assert.Equal(page, Shown(view));

            view.CoreWebView2.Navigate("https://aim1.local/missing.html");
            Ui.Until(() => status.Visible);
            Assert.Matches(@"本机页面未能打开[\s\S]*诊断代码：\w+", description.Text);

            Ui.Call(typeof(Control), description, "OnClick", EventArgs.Empty);
            Ui.Until(() => !status.Visible);
            Assert.Equal(page, Shown(view));
        }
    }
}

// Stand-in for the WebView2 control and its Edge runtime, which exist only on Windows. The client is built
// with this file in place of the Microsoft.Web.WebView2 package everywhere else. It renders no HTML: a page
// of a mapped host is shown as its text and its links; there is no network, no script and no TLS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2: Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the call completes at once, whereas the
        /// library's control starts its browser process with that environment's folders.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2WebErrorStatus { HostNameNotResolved, FileNotFound }

    public class CoreWebView2Environment {
        /// <summary>
        /// Only the user data folder is created here, and the browser folder is ignored. No runtime
        /// is looked for, whereas the library fails when it finds no installed runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs: EventArgs {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs: EventArgs {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs: EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs: EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs: EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs: EventArgs {
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2 {
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24) };

        public CoreWebView2Settings Settings { get; private set; }
#pragma warning disable CS0067 // nothing here raises these two: no scripts, no TLS
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        internal CoreWebView2(Control view) {
            Settings = new CoreWebView2Settings();
            view.Controls.Add(page);
        }

        /// <summary>
        /// The access kind is ignored here.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
            hosts[hostName] = Path.GetFullPath(folderPath);
        }

        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // This stub raises every navigation event inside this call, before it returns, whereas
            // the library's Navigate returns first and raises them later on the message loop.
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            Uri address = new Uri(uri);
            string folder;
            if (!hosts.TryGetValue(address.Host, out folder)) { Complete(false, CoreWebView2WebErrorStatus.HostNameNotResolved); return; }
            string file = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
            if (!File.Exists(file)) { Complete(false, CoreWebView2WebErrorStatus.FileNotFound); return; }
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension == ".html" || extension == ".htm") {
                Show(address, File.ReadAllText(file));
                // This enum has only two members, so success reports the first,
                // HostNameNotResolved, whereas the library's enum has many, with Unknown first.
                Complete(true, 0);
                return;
            }
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var download = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(downloads, Path.GetFileName(file)) };
            if (DownloadStarting != null) DownloadStarting(this, download);
            if (download.Cancel) return;
            Directory.CreateDirectory(Path.GetDirectoryName(download.ResultFilePath));
            File.Copy(file, download.ResultFilePath, true);
        }

        void Complete(bool success, CoreWebView2WebErrorStatus status) {
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
        }

        void Follow(Uri target, bool blank) {
            if (!blank) { Navigate(target.AbsoluteUri); return; }
            // Handled is never read and nothing opens, whereas the library opens a popup window
            // when no handler sets Handled.
            if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri });
        }

        // The page's text, line by line, with its links in place; each link is resolved against the page and keeps whether it asks for a new window.
        void Show(Uri address, string html) {
            Match body = Regex.Match(html, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (body.Success) html = body.Groups[1].Value;
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            page.Controls.Clear();
            int at = 0;
            foreach (Match a in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)) {
                AddText(html.Substring(at, a.Index - at));
                at = a.Index + a.Length;
                Uri target;
                if (!Uri.TryCreate(address, Attribute(a.Groups[1].Value, "href"), out target)) { AddText(a.Groups[2].Value); continue; }
                bool blank = Attribute(a.Groups[1].Value, "target") == "_blank";
                var link = new LinkLabel { Text = Text(a.Groups[2].Value).Trim(), AutoSize = true };
                link.LinkClicked += (s, e) => Follow(target, blank);
                page.Controls.Add(link);
            }
            AddText(html.Substring(at));
        }

        void AddText(string html) {
            string[] lines = Text(html).Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                if (lines[i].Trim() != "") page.Controls.Add(new Label { Text = lines[i].Trim(), AutoSize = true });
                if (i < lines.Length - 1 && page.Controls.Count > 0) page.SetFlowBreak(page.Controls[page.Controls.Count - 1], true);
            }
        }

        static string Text(string html) {
            html = Regex.Replace(html, @"\s+", " ");
            html = Regex.Replace(html, @"<br\b[^>]*>|</(p|div|li|tr|h[1-6])>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]*>", ""));
        }

        static string Attribute(string tag, string name) {
            Match value = Regex.Match(tag, name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(value.Groups[2].Value + value.Groups[3].Value + value.Groups[4].Value);
        }
    }
}

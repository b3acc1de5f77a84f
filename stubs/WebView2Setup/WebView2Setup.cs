// Stand-in for Microsoft's WebView2 runtime installer (MicrosoftEdgeWebview2Setup.exe), put into Setup's payload off Windows:
// "/silent /install" registers the stand-in runtime of stubs/WebView2 where Setup's RuntimeReady() looks for it.
using System;
using Microsoft.Win32;

static class WebView2Setup {
    static int Main(string[] args) {
        if (Array.IndexOf(args, "/install") < 0) return 1;
        // Only a version value is written; no runtime is installed.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) key.SetValue("pv", "1.0.0.0");
        return 0;
    }
}

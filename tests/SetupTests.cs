/*
 * Drives the setup form in its --verify mode against throwaway temp folders, and calls its static
 * Cleanup by reflection. The install must match its SHA-256 list and its file list. A folder
 * holding other files, or a new empty one, is refused, while one holding an earlier file list is
 * taken. Cleanup keeps files it did not list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class SetupTests {
    static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "aim1-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Each file's content is its own relative path, so no two files are alike and none is empty.
    /// </summary>
    static string Write(string folder, string relative) {
        string file = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, relative);
        return file;
    }

    /// <summary>
    /// The three clicks must open no message box, and the form must reach step 4 within Ui.Until's
    /// limit.
    /// </summary>
    [Fact]
    public void VerifyInstallPutsEveryPayloadFileInPlace() {
        string root = NewFolder();
        using (Form setup = Ui.Create("Setup, Setup", "--verify=" + root)) {
            Button next = Ui.Get<Button>(setup, "next");
            Assert.Empty(Ui.Answering(() => {
                next.PerformClick();
                next.PerformClick();
                Assert.True(Ui.Get<CheckBox>(setup, "shortcut").Checked);
                next.PerformClick();
                Ui.Until(() => Ui.Get<int>(setup, "step") == 4);
            }));
        }
        string installed = Path.Combine(root, "单机版");
        // Each line is 64 lowercase hex digits, two spaces, then a relative path, so the path
        // starts at index 66 (64 + 2).
        string[] payload = File.ReadAllLines(Path.Combine(installed, "payload.sha256"));
        Assert.Contains(payload, line => line.EndsWith("  offline/index.html"));
        foreach (string line in payload) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(File.ReadAllBytes(Path.Combine(installed, line.Substring(66))));
                Assert.Equal(line.Substring(0, 64), BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
            }
        }
        // Sorted relative paths must equal the sorted list exactly, so the list names itself and
        // the uninstaller, and nothing unlisted lies in the folder.
        string[] files = Directory.GetFiles(installed, "*", SearchOption.AllDirectories).Select(f => f.Substring(installed.Length + 1)).OrderBy(f => f).ToArray();
        Assert.Contains("卸载程序.exe", files);
        Assert.Equal(files, File.ReadAllLines(Path.Combine(installed, "mirelia-files.txt")).OrderBy(f => f));
        Assert.True(File.Exists(Path.Combine(root, "AI大数据平台（单机版）.lnk")));
    }

    [Fact]
    public void TakesOnlyAFolderOfItsOwn() {
        string root = NewFolder();
        string taken = Path.GetDirectoryName(Write(root, Path.Combine("其他", "资料.txt")));
        string earlier = Path.GetDirectoryName(Write(root, Path.Combine("单机版", "mirelia-files.txt")));
        using (Form setup = Ui.Create("Setup, Setup", "--verify=" + root)) {
            Button next = Ui.Get<Button>(setup, "next");
            next.PerformClick();
            Func<string, string[]> choose = folder => Ui.Answering(() => { Ui.Get<TextBox>(setup, "path").Text = folder; next.PerformClick(); }).ToArray();

            Assert.Equal(new[] { "安装未完成" }, choose(taken));
            Assert.Equal(new[] { "安装未完成" }, choose(NewFolder()));
            // Both refusals keep the form on step 1, while the folder with an earlier file list is
            // taken without a box and moves it to step 2.
            Assert.Equal(1, Ui.Get<int>(setup, "step"));
            Assert.Empty(choose(earlier));
            Assert.Equal(2, Ui.Get<int>(setup, "step"));
        }
    }

    [Fact]
    public void CleanupRemovesWhatItInstalledAndKeepsTheUsersFiles() {
        string installed = NewFolder();
        string[] listed = { "AI大数据平台.exe", Path.Combine("offline", "index.html"), "mirelia-files.txt" };
        foreach (string file in listed) Write(installed, file);
        File.WriteAllLines(Path.Combine(installed, "mirelia-files.txt"), listed);
        string kept = Write(installed, "我的笔记.txt");
        // Runs the true command and waits for it, so Cleanup gets the id of a process that has
        // already ended.
        Process ended = Process.Start("true");
        ended.WaitForExit();

        Assert.Equal(new[] { "卸载完成" }, Ui.Answering(() => Ui.Call(Type.GetType("Setup, Setup"), null, "Cleanup", new object[] { new[] { "--cleanup", ended.Id.ToString(), installed } })));
        // Entries include folders, so the emptied offline folder must be gone too, leaving only
        // the user's note.
        Assert.Equal(new[] { kept }, Directory.GetFileSystemEntries(installed));
    }
}

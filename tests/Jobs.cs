/*
 * Drives the App form end to end, as a user or the system would. Each test makes a temporary
 * folder tree with Tree and starts App on it, with App.Dir pointed at a second fresh folder so the
 * saved index and roots file land there. It then waits for the build by pumping the WinForms
 * message loop on the test thread. Protected and private members such as OnKeyDown, WndProc, Main
 * and the tray field are reached by reflection. The tests share the static App.TestMode and
 * App.Dir and the process PATH, and the assembly attribute makes them run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaTo.Tests {
  // One test a job, through App as the program joins it. Needs a display (xvfb-run).
  public class Jobs {
    /// <summary>
    /// Covers public and non-public, instance and static members, so one flag set finds Main,
    /// WndProc, OnKeyDown and the tray field alike.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // A fresh folder; names ending in "/" are folders, the others files holding "x".
    public static string Tree(params string[] names) {
      // The GUID in "N" form is 32 hex digits with no dashes, so each call gets its own folder
      // under the temp path.
      var root = Path.Combine(Path.GetTempPath(), "oblato-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(root);
      foreach (var n in names) {
        var p = Path.Combine(root, n);
        // For "a/b.txt" the parent "a" is made before the file is written, and for "Program
        // Files/" the whole path is made. CreateDirectory does nothing on a folder that already
        // exists, so names that share a parent are fine.
        Directory.CreateDirectory(n.EndsWith("/") ? p : Path.GetDirectoryName(p));
        // Each file holds one byte, so sizes are tiny unless a test overwrites the file, as Job04
        // does.
        if (!n.EndsWith("/")) File.WriteAllText(p, "x");
      }
      return root;
    }

    /// <summary>
    /// Polls done and runs queued window messages between checks with DoEvents, so BeginInvoke
    /// callbacks and timers aimed at this thread still fire while the test waits.
    /// </summary>
    static void Pump(Func<bool> done) {
      var sw = Stopwatch.StartNew();
      while (!done()) {
        // Throwing here turns a hung build into a failed test after 30 seconds instead of a run
        // that never ends.
        Assert.True(sw.Elapsed.TotalSeconds < 30, "timed out");
        Application.DoEvents(); Thread.Sleep(20);
      }
    }
    // Runs act and waits until App says the index is ready.
    static void Until(App a, Action act) { bool done = false; a.Ready = () => done = true; act(); Pump(() => done); }

    /// <summary>
    /// Gives App an empty data folder, shows the form and starts it on one root. It returns only
    /// after Ready has fired.
    /// </summary>
    static App Started(string root) {
      // App.Dir is static, so any App made later in the same test, as in Job03, reads and writes
      // this same folder.
      App.TestMode = false; App.Dir = Tree();
      var a = new App();
      Until(a, () => { a.Show(); a.Start(new[] { root }, false); });
      return a;
    }
    /// <summary>
    /// Single throws unless the form holds exactly one Label, and the same holds for the TextBox in
    /// Box.
    /// </summary>
    static string Status(App a) { return a.Controls.OfType<Label>().Single().Text; }
    static TextBox Box(App a) { return a.Controls.OfType<TextBox>().Single(); }
    /// <summary>
    /// Reads Items[i] for every index below VirtualListSize, so each row is fetched from App as the
    /// virtual list would fetch it for display.
    /// </summary>
    static string[] Names(App a) { return Enumerable.Range(0, a.lv.VirtualListSize).Select(i => a.lv.Items[i].Text).ToArray(); }
    /// <summary>
    /// Calls the protected OnKeyDown directly, so key handling runs without focus or a real
    /// keyboard. Keys.Control | Keys.Return arrives as one KeyData value.
    /// </summary>
    static void Key(Control c, Keys k) { typeof(Control).GetMethod("OnKeyDown", Any).Invoke(c, new object[] { new KeyEventArgs(k) }); }
    static ToolStripItem TrayItem(App a, string text) {
      var tray = (NotifyIcon)typeof(App).GetField("tray", Any).GetValue(a);
      // Matches on the start of the text, so a label with more words after it still matches. A
      // null Text counts as empty, and Single fails if zero or several items match.
      return tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => (i.Text ?? "").StartsWith(text));
    }
    static string Shell(string dir, string name, string body) {
      var p = Path.Combine(dir, name);
      File.WriteAllText(p, "#!/bin/sh\n" + body + "\n");
      // Waits for chmod to finish so the script can be run as soon as this returns.
      Process.Start("chmod", "+x " + p).WaitForExit();
      return p;
    }

    [Fact]
    public void Job01_MainReadsTheRootsFileAndBuildsOnceTheFormHasItsHandle_TrayStartsHidden() {
      // Main runs once a process: under Mono its named mutex outlives it. The shown window is Job11's.
      var root = Tree("a.txt");
      App.TestMode = true; App.Dir = Tree();
      // The blank second line must be dropped: the assertion below expects Roots to hold only
      // root.
      File.WriteAllLines(Path.Combine(App.Dir, "file-search-roots.txt"), new[] { root, " " });
      App seen = null; bool shown = true; int ticks = 0;
      // Before the mend the build thread's BeginInvoke ran before the handle existed and threw; a build
      // made once before makes that thread quick enough to meet it.
      new Index().Build(new[] { root }, CancellationToken.None, n => { });
      // Main does not return until the form closes, so the checks run from a timer on the same
      // thread. The timer records the form and its visibility, then closes it so that Main can
      // return.
      var t = new System.Windows.Forms.Timer { Interval = 100 };
      t.Tick += delegate {
        var a = Application.OpenForms.OfType<App>().FirstOrDefault(x => x.Roots.Contains(root));
        // && binds tighter than ||, so the timer keeps waiting while no form has the root, for the
        // first five ticks, and while the index does not hold exactly one item and fewer than 100
        // ticks have passed.
        if (a == null || ++ticks < 5 || a.Idx.Items.Count != 1 && ticks < 100) return;
        t.Stop(); seen = a; shown = a.Visible; a.Close();
      };
      t.Start();
      typeof(App).GetMethod("Main", Any).Invoke(null, new object[] { new[] { "--tray" } });
      Assert.Equal(new[] { root }, seen.Roots);
      Assert.Single(seen.Idx.Items);
      Assert.False(shown);
    }

    [Fact]
    public void Job02_BuildSkipsSkipDirsAndLinksAndSavesTheIndex() {
      // Only "書類" and its file should survive. node_modules, AppData, .git and Program Files are
      // all folders that Logic.SkipDir names.
      var root = Tree("書類/見積.xlsx", "node_modules/x.js", "AppData/Local/c.pdf", ".git/config", "Program Files/");
      // The symbolic link points back at "書類". Had it been followed, 見積.xlsx would have been
      // listed twice.
      Process.Start("ln", "-s \"" + Path.Combine(root, "書類") + "\" \"" + Path.Combine(root, "link") + "\"").WaitForExit();
      var a = Started(root);
      Assert.Equal(new[] { "書類", "見積.xlsx" }, a.Idx.Items.Select(i => i.Name));
      var saved = new Index();
      Assert.True(saved.Load(Path.Combine(App.Dir, "file-search.idx")));
      Assert.Equal(2, saved.Items.Count);
      Assert.StartsWith("2 件の名前", Status(a));
    }

    [Fact]
    public void Job03_StartFromTheSavedIndexSearchesItWhileTheRebuildRuns() {
      var root = Tree("old.txt");
      Started(root);  // leaves the saved index behind
      File.Delete(Path.Combine(root, "old.txt"));
      // b shares the App.Dir that Started filled, so it finds the saved index that still lists
      // old.txt.
      var b = new App(); b.Show();
      // Holding the index lock keeps the rebuild from swapping its list in meanwhile.
      Until(b, () => { lock (b.Idx.Lock) {
        b.Start(new[] { root }, true);
        Assert.StartsWith("1 件（前回の一覧）", Status(b));
        b.SetQuery("old"); Assert.Equal(new[] { "old.txt" }, Names(b));
      } });
      // After the lock is released the rebuild swaps in the list without old.txt, and the same
      // query now finds nothing.
      Assert.Empty(Names(b));
    }

    [Fact]
    public void Job04_SearchAsYouTypeListsRowsAndCapsAt3000() {
      // 3001 log files are one more than the result cap.
      var root = Tree(new[] { "書類/ネコ請求書.pdf", "書類/請求メモ.txt" }.Concat(Enumerable.Range(0, 3001).Select(i => "大量/f" + i + ".log")).ToArray());
      File.WriteAllBytes(Path.Combine(root, "書類", "ネコ請求書.pdf"), new byte[2048]);
      var a = Started(root);
      // The half-width kana, the full-width space and the upper-case extension must all fold, so
      // only ネコ請求書.pdf matches. 請求メモ.txt fails the ext filter.
      Box(a).Text = "ﾈｺ　請求 ext:PDF";
      Pump(() => a.lv.VirtualListSize == 1);
      var row = a.lv.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
      Assert.Equal("ネコ請求書.pdf", row[0]);
      Assert.Equal(Path.Combine(root, "書類"), row[1]);
      // The 2048 bytes written above are shown as "2 KB".
      Assert.Equal("2 KB", row[2]);
      Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d$", row[3]);
      Assert.Matches(@"^1 件（\d+ms）$", Status(a));
      a.SetQuery("folder:");
      // folder: keeps only folders, which are shown with a folder sign. The names are sorted here
      // so that the check does not depend on the list's ranking.
      Assert.Equal(new[] { "📁 大量", "📁 書類" }, Names(a).OrderBy(n => n, StringComparer.Ordinal));
      a.SetQuery("f ext:log");
      // 3001 names match, but the list holds 3000 and the status says there are more.
      Assert.Equal(3000, a.lv.VirtualListSize);
      Assert.StartsWith("3,000 件以上", Status(a));
    }

    [Fact]
    public void Job05_EnterOpensTheFirstHitAndDownMovesIntoTheList() {
      var root = Tree();
      // The script touches a file named after its own path ($0), so the appearance of that file
      // proves that Enter launched it.
      var script = Shell(root, "run.sh", "touch \"$0.ran\"");
      var a = Started(root);
      a.SetQuery("run.sh");
      Key(a, Keys.Return);
      Pump(() => File.Exists(script + ".ran"));
      Key(Box(a), Keys.Down);
      Assert.Equal(new[] { 0 }, a.lv.SelectedIndices.Cast<int>());
    }

    [Fact]
    public void Job06_CtrlEnterOrAVanishedResultOpensTheFolderInExplorer() {
      var root = Tree("a.txt", "b.txt");
      var bin = Tree(); var said = Path.Combine(bin, "said");
      // A fake explorer.exe goes first on PATH and appends its arguments to said, one line per
      // call.
      Shell(bin, "explorer.exe", "echo \"$@\" >> \"" + said + "\"");
      var path = Environment.GetEnvironmentVariable("PATH");
      Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
      try {
        var a = Started(root);
        a.SetQuery("a.txt");
        Key(a, Keys.Control | Keys.Return);
        a.SetQuery("b.txt");
        // b.txt is deleted before Enter, so opening it falls back to showing its folder, just as
        // Ctrl+Enter does for a.txt.
        File.Delete(Path.Combine(root, "b.txt"));
        Key(a, Keys.Return);
        Pump(() => File.Exists(said) && File.ReadAllLines(said).Length == 2);
        // The lines are sorted because the two launches may finish in either order.
        Assert.Equal(new[] { "/select," + Path.Combine(root, "a.txt"), "/select," + Path.Combine(root, "b.txt") }, File.ReadAllLines(said).OrderBy(l => l, StringComparer.Ordinal));
      } finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void Job07_MenuCopiesTheResultsPath() {
      var root = Tree("写真/IMG_0001.jpg");
      var a = Started(root);
      a.SetQuery("img");
      // Picks the third item of the list's context menu by position.
      a.lv.ContextMenuStrip.Items[2].PerformClick();
      Assert.Equal(Path.Combine(root, "写真", "IMG_0001.jpg"), Clipboard.GetText());
    }

    [Fact]
    public void Job08_WatcherShowsNewAndDeletedNamesAndSavesAgain() {
      var root = Tree("写真/");
      var a = Started(root);
      var p = Path.Combine(root, "写真", "新しい旅行.png");
      File.WriteAllText(p, "x");
      // The query is rerun on each round because the watcher's change lands some time after the
      // file is written.
      Pump(() => { a.SetQuery("旅行"); return a.lv.VirtualListSize == 1; });
      var saved = new Index();
      // The saved file is reread until it holds two items: the folder and the new file.
      Pump(() => saved.Load(Path.Combine(App.Dir, "file-search.idx")) && saved.Items.Count == 2);
      File.Delete(p);
      Pump(() => { a.SetQuery("旅行"); return a.lv.VirtualListSize == 0; });
    }

    [Fact]
    public void Job09_RootsDialogRemovesARootSavesTheFileAndRebuilds() {
      var keep = Tree("keep.txt"); var drop = Tree("drop.txt");
      var a = Started(keep);
      // A second Start with both roots, so the index holds both before the dialog removes one.
      Until(a, () => a.Start(new[] { keep, drop }, false));
      // The timer works the dialog "探す場所" while the tray click is still inside it. It selects the
      // second root, drop, then removes it and confirms.
      var t = new System.Windows.Forms.Timer { Interval = 100 };
      t.Tick += delegate {
        var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "探す場所");
        if (f == null) return;
        t.Stop();
        f.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
        f.Controls.OfType<Button>().Single(b => b.Text == "－ 外す").PerformClick();
        f.Controls.OfType<Button>().Single(b => b.Text == "決める").PerformClick();
      };
      t.Start();
      Until(a, () => TrayItem(a, "探す場所").PerformClick());
      Assert.Equal(new[] { keep }, File.ReadAllLines(Path.Combine(App.Dir, "file-search-roots.txt")));
      Assert.Equal(new[] { "keep.txt" }, a.Idx.Items.Select(i => i.Name));
    }

    [Fact]
    public void Job10_TrayRebuildsTheIndex() {
      var root = Tree("a.txt");
      var a = Started(root);
      File.WriteAllText(Path.Combine(root, "b.txt"), "x");
      // The rebuild must pick up b.txt, which was written after the first build.
      Until(a, () => TrayItem(a, "一覧を作り直す").PerformClick());
      Assert.Equal(2, a.Idx.Items.Count);
    }

    [Fact]
    public void Job11_HotkeyAndMenuShowTheWindow_EscapeAndCloseHideIt() {
      var a = Started(Tree("a.txt"));
      Key(a, Keys.Escape); Assert.False(a.Visible);
      // 0x0312 is the Windows WM_HOTKEY message, sent here with hotkey id 1.
      var m = Message.Create(a.Handle, 0x0312, new IntPtr(1), IntPtr.Zero);
      typeof(App).GetMethod("WndProc", Any).Invoke(a, new object[] { m });
      Assert.True(a.Visible);
      // Close only hides the form. It stays undisposed so that the tray item can show it again.
      a.Close(); Assert.False(a.Visible); Assert.False(a.IsDisposed);
      TrayItem(a, "さがす").PerformClick(); Assert.True(a.Visible);
    }

    [Fact]
    public void Job12_StartupMenuRemovesTheShortcut() {
      var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ネコさがし.lnk");
      // An empty file is enough, since only whether the shortcut exists is checked.
      File.WriteAllText(lnk, "");
      var a = Started(Tree("a.txt"));
      var item = (ToolStripMenuItem)TrayItem(a, "Windows の起動時に動かす");
      Assert.True(item.Checked);
      item.PerformClick();
      Assert.False(File.Exists(lnk));
    }
  }
}

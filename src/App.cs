/*
 * Indexes file and folder names under a list of root folders and searches them as the user types,
 * showing hits in a virtual list inside a form that lives in the tray. The first build runs on a
 * background thread, optionally starting from the saved index, and then hands control back to the
 * UI thread through BeginInvoke. After that, file system watchers queue changed directories, and a
 * debounce timer rescans them on the thread pool, saves the index and refreshes the search. The
 * roots list and the index are kept under local app data. A named mutex allows one instance, and
 * Ctrl+Alt+F or the tray icon brings the window back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace OblaTo
{
    /// <summary>ネコさがし本体。名前だけをインデックスして打つそばから探す。</summary>
    class App : Form
    {
        /// <summary>
        /// Both the saved index path and the roots list path are built from this folder; the folder
        /// is created explicitly only when roots are written.
        /// </summary>
        public static string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools");
        static string IdxP { get { return Path.Combine(Dir, "file-search.idx"); } }
        static string RootsP { get { return Path.Combine(Dir, "file-search-roots.txt"); } }

        public readonly Index Idx = new Index();
        public List<string> Roots = new List<string>();
        readonly TextBox q = new TextBox();
        /// <summary>
        /// In virtual mode, rows are built on demand from res, so VirtualListSize must be reset
        /// whenever res is replaced, as Search does.
        /// </summary>
        public readonly ListView lv = new ListView
        {
            View = View.Details, FullRowSelect = true, VirtualMode = true,
            Dock = DockStyle.Fill, HideSelection = false,
        };
        readonly Label status = new Label
        {
            Dock = DockStyle.Bottom, Height = 24,
            Padding = new Padding(8, 4, 0, 0), ForeColor = System.Drawing.Color.DimGray,
        };
        /// <summary>
        /// The current hits, replaced wholesale by Search on the UI thread; Sel and
        /// RetrieveVirtualItem both index into it.
        /// </summary>
        List<Item> res = new List<Item>();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly List<FileSystemWatcher> fws = new List<FileSystemWatcher>();
        /// <summary>
        /// Watcher callbacks add to this set from their own threads while the rescan tick drains it
        /// on the UI thread, so every access locks the set; case-insensitive keys queue a folder
        /// only once however its path is cased.
        /// </summary>
        readonly HashSet<string> dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each watcher event restarts this timer, so rescanning waits for 1.2 seconds with no new
        /// events.
        /// </summary>
        readonly System.Windows.Forms.Timer rescanT = new System.Windows.Forms.Timer { Interval = 1200 };
        readonly System.Windows.Forms.Timer typeT = new System.Windows.Forms.Timer { Interval = 120 };
        public static bool TestMode;  // 自動テスト中は、隠したりホットキーを登録したりしない
        /// <summary>
        /// Called on the UI thread after a build finishes, watchers are started and the first
        /// search has run.
        /// </summary>
        public Action Ready;

        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);

        /// <summary>
        /// 使い終わったら、作業用にたまったメモリを OS に戻す。
        /// </summary>
        public static void Trim()
        {
            try
            {
                GC.Collect();
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle,
                    new IntPtr(-1), new IntPtr(-1));
            }
            catch (Exception) { }
        }

        public App()
        {
            Text = "ネコさがし";
            Font = new System.Drawing.Font("Yu Gothic UI", 10F);
            ClientSize = new System.Drawing.Size(820, 520);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            KeyPreview = true;
            ShowInTaskbar = true;
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { }

            q.Dock = DockStyle.Top;
            q.Font = new System.Drawing.Font("Yu Gothic UI", 13F);
            q.BorderStyle = BorderStyle.FixedSingle;
            lv.Columns.Add("名前", 300);
            lv.Columns.Add("場所", 330);
            lv.Columns.Add("大きさ", 80, HorizontalAlignment.Right);
            lv.Columns.Add("更新日", 110);
            lv.RetrieveVirtualItem += delegate(object s, RetrieveVirtualItemEventArgs e)
            {
                // e.ItemIndex stays inside res because VirtualListSize equals res.Count; the place
                // column looks the folder up by the item's Dir number in Idx.Dirs.
                var it = res[e.ItemIndex];
                e.Item = new ListViewItem(new[] {
                    (it.IsDir ? "📁 " : "") + it.Name, Idx.Dirs[it.Dir],
                    Logic.Size(it.Size), new DateTime(it.Ticks).ToString("yyyy/MM/dd HH:mm") });
            };
            Controls.Add(lv); Controls.Add(q); Controls.Add(status);

            var ctx = new ContextMenuStrip();
            ctx.Items.Add("開く（Enter）", null, delegate { Open(false); });
            ctx.Items.Add("場所を開く（Ctrl+Enter）", null, delegate { Open(true); });
            ctx.Items.Add("場所の文字をコピー", null, delegate
            { var it = Sel(); if (it != null) Clipboard.SetText(Idx.FullPath(it)); });
            lv.ContextMenuStrip = ctx;

            // 打つたびに探すと遅れる。少しだけ待ってからまとめて探す。
            q.TextChanged += delegate { typeT.Stop(); typeT.Start(); };
            typeT.Tick += delegate { typeT.Stop(); Search(); };
            q.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Down moves focus from the box to the list and selects the first hit, so the
                // arrow keys continue inside the results.
                if (e.KeyCode == Keys.Down && res.Count > 0)
                {
                    lv.Focus(); lv.SelectedIndices.Clear(); lv.SelectedIndices.Add(0); e.Handled = true;
                }
            };
            // KeyPreview lets the form see Enter before the focused control; Ctrl+Enter opens the
            // location instead of the item.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { Open(e.Control); e.Handled = true; e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape && !TestMode) Hide();
            };
            lv.DoubleClick += delegate { Open(false); };
            rescanT.Tick += delegate
            {
                // The set is copied and cleared under the lock, so events that arrive during the
                // rescan land in the emptied set and schedule another tick.
                rescanT.Stop(); string[] fs; lock (dirty) { fs = dirty.ToArray(); dirty.Clear(); }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    foreach (var p in fs) Idx.Rescan(p);
                    try { Idx.Save(IdxP); } catch (Exception) { }
                    // The refresh runs on the UI thread and only when something is typed; an empty
                    // box has nothing to redo.
                    BeginInvoke(new Action(delegate { if (q.Text != "") Search(); }));
                });
            };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // The close box only hides the window; other close reasons, such as
                // Application.Exit from the tray menu, let the form close.
                if (e.CloseReason == CloseReason.UserClosing && !TestMode) { e.Cancel = true; Hide(); }
            };
        }

        /// <summary>
        /// With nothing selected, this falls back to the top hit, so Enter in the search box opens
        /// it; it returns null when there are no hits.
        /// </summary>
        Item Sel() { return lv.SelectedIndices.Count > 0 ? res[lv.SelectedIndices[0]] : res.FirstOrDefault(); }

        void Open(bool folder)
        {
            var it = Sel(); if (it == null) return;
            var p = Idx.FullPath(it);
            try
            {
                // Explorer with /select is used when the location is asked for or when the path no
                // longer exists; for example, a file deleted since indexing still opens its
                // folder.
                if (folder || !File.Exists(p) && !Directory.Exists(p))
                    Process.Start("explorer.exe", "/select,\"" + p + "\"");
                else Process.Start(p);
            }
            catch (Exception) { status.Text = "開けませんでした"; }
        }

        public void Search()
        {
            var qr = Logic.Parse(q.Text, DateTime.Now);
            var sw = Stopwatch.StartNew();
            // Hits are capped at 3000. The status then says "以上", because there may be more.
            res = Logic.Empty(qr) ? new List<Item>() : Idx.Find(qr, 3000);
            lv.VirtualListSize = res.Count; lv.Invalidate();
            status.Text = Logic.Empty(qr)
                ? Idx.Items.Count.ToString("#,0") + " 件の名前から探します（ext:pdf size:>1mb date:week folder: も使えます）"
                : res.Count.ToString("#,0") + (res.Count >= 3000 ? " 件以上" : " 件") + "（" + sw.ElapsedMilliseconds + "ms）";
        }
        public void SetQuery(string t) { q.Text = t; Search(); }

        /// <summary>
        /// Each call, including a rebuild from the tray or after editing roots, starts a new
        /// builder thread. fromSaved loads the previous index first so searching works while the
        /// rebuild runs, and roots that no longer exist are dropped before building.
        /// </summary>
        public void Start(IEnumerable<string> roots, bool fromSaved)
        {
            Roots = roots.Where(Directory.Exists).ToList();
            if (fromSaved && Idx.Load(IdxP))
                status.Text = Idx.Items.Count.ToString("#,0") + " 件（前回の一覧）。最新にしています…";
            else
                status.Text = "名前の一覧を作っています…（初めの1回だけ。数十秒かかることがあります）";
            new Thread(delegate()
            {
                var sw = Stopwatch.StartNew();
                // The progress callback runs on the builder thread, so the status update is
                // marshalled to the UI thread.
                Idx.Build(Roots, CancellationToken.None, delegate(int n)
                { BeginInvoke(new Action(delegate { status.Text = "名前の一覧を作っています… " + n.ToString("#,0") + " 件"; })); });
                try { Idx.Save(IdxP); } catch (Exception) { }
                BeginInvoke(new Action(delegate
                {
                    Watch(); Search();
                    status.Text = Idx.Items.Count.ToString("#,0") + " 件の名前（" + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0") + "秒で一覧）。打つそばから探します";
                    Trim();
                    if (Ready != null) Ready();
                }));
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// Old watchers are disposed first so repeated Start calls do not stack duplicate events; a
        /// root whose watcher cannot be created is skipped without notice.
        /// </summary>
        void Watch()
        {
            foreach (var w in fws) w.Dispose();
            fws.Clear();
            foreach (var r in Roots) try
            {
                var w = new FileSystemWatcher(r)
                {
                    IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    InternalBufferSize = 65536,
                };
                FileSystemEventHandler h = delegate(object s, FileSystemEventArgs e)
                {
                    // The parent folder of the changed entry is queued, not the entry itself; a
                    // rename reports its new path.
                    var d = Path.GetDirectoryName(e.FullPath);
                    lock (dirty) dirty.Add(d);
                    BeginInvoke(new Action(delegate { rescanT.Stop(); rescanT.Start(); }));
                };
                w.Created += h; w.Deleted += h; w.Renamed += delegate(object s, RenamedEventArgs e) { h(s, e); };
                // When the watcher reports an error, the whole root is queued, because individual
                // changes may have been lost.
                w.Error += delegate(object s, ErrorEventArgs e) { lock (dirty) dirty.Add(r); };
                w.EnableRaisingEvents = true; fws.Add(w);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cancelling leaves everything unchanged. OK writes the roots one per line and rebuilds
        /// from scratch instead of from the saved index.
        /// </summary>
        void EditRoots()
        {
            using (var f = new Form { Text = "探す場所", Font = Font, ClientSize = new System.Drawing.Size(460, 260), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                var lb = new ListBox { Left = 10, Top = 10, Width = 330, Height = 200, HorizontalScrollbar = true };
                lb.Items.AddRange(Roots.ToArray());
                var add = new Button { Text = "＋ 足す", Left = 350, Top = 10, Width = 100 };
                var rm = new Button { Text = "－ 外す", Left = 350, Top = 44, Width = 100 };
                var ok = new Button { Text = "決める", Left = 350, Top = 220, Width = 100, DialogResult = DialogResult.OK };
                add.Click += delegate
                {
                    using (var d = new FolderBrowserDialog())
                        if (d.ShowDialog(f) == DialogResult.OK && !lb.Items.Contains(d.SelectedPath)) lb.Items.Add(d.SelectedPath);
                };
                rm.Click += delegate { if (lb.SelectedIndex >= 0) lb.Items.RemoveAt(lb.SelectedIndex); };
                f.Controls.AddRange(new Control[] { lb, add, rm, ok, new Label { Text = "AppData・Windows などは自動で除きます", Left = 10, Top = 222, AutoSize = true, ForeColor = System.Drawing.Color.DimGray } });
                f.AcceptButton = ok;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    var rs = lb.Items.Cast<string>().ToList();
                    try { Directory.CreateDirectory(Dir); File.WriteAllLines(RootsP, rs); } catch (Exception) { }
                    Start(rs, false);
                }
            }
        }
        /// <summary>
        /// Returns the user profile plus every ready fixed drive whose name does not start with C;
        /// for example, fixed drives C:\ and D:\ give the profile folder and D:\.
        /// </summary>
        public static List<string> DefaultRoots()
        {
            return new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }
                .Concat(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed
                    && d.IsReady && !d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase)).Select(d => d.Name)).ToList();
        }

        protected override void WndProc(ref Message m)
        {
            // 0x0312 is WM_HOTKEY; any registered hotkey message shows the search window.
            if (m.Msg == 0x0312) { ShowFind(); return; }   // Ctrl+Alt+F
            base.WndProc(ref m);
        }
        public void ShowFind()
        {
            Show(); WindowState = FormWindowState.Normal;
            Activate(); q.Focus(); q.SelectAll();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (TestMode) return;
            // The hotkey is registered with id 1 on this form's handle, and the tray icon is set
            // up only outside test mode.
            RegisterHotKey(Handle, 1, 0x4000 | 0x0002 | 0x0001, 0x46); // NOREPEAT|CTRL|ALT, F
            tray.Icon = Icon; tray.Text = "ネコさがし（Ctrl+Alt+F）"; tray.Visible = true;
            tray.MouseClick += delegate(object s, MouseEventArgs ev) { if (ev.Button == MouseButtons.Left) ShowFind(); };
            var m = new ContextMenuStrip();
            m.Items.Add("さがす（Ctrl+Alt+F）", null, delegate { ShowFind(); });
            m.Items.Add("探す場所…", null, delegate { ShowFind(); EditRoots(); });
            // The rebuild keeps the current roots and ignores the saved index.
            m.Items.Add("一覧を作り直す", null, delegate { Start(Roots, false); });
            m.Items.Add(new ToolStripSeparator());
            // The check state follows the shortcut: read when the menu is built and again after each toggle.
            m.Items.Add(new ToolStripMenuItem("Windows の起動時に動かす", null, delegate(object s, EventArgs ev) { Startup(!File.Exists(Lnk())); ((ToolStripMenuItem)s).Checked = File.Exists(Lnk()); }) { Checked = File.Exists(Lnk()) });
            // The tray icon is hidden before exiting. Exit's close reason is not UserClosing, so
            // FormClosing does not cancel it.
            m.Items.Add("終わる", null, delegate { tray.Visible = false; Application.Exit(); });
            tray.ContextMenuStrip = m;
        }
        static string Lnk() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ネコさがし.lnk"); }
        /// <summary>
        /// Turning startup on creates a shortcut in the Startup folder through late-bound
        /// WScript.Shell COM calls, pointing at this executable with --tray so it starts hidden;
        /// errors are swallowed, so the menu check re-reads whether the file exists.
        /// </summary>
        void Startup(bool on)
        {
            try
            {
                if (!on) { File.Delete(Lnk()); return; }
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { Lnk() });
                sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Application.ExecutablePath });
                sc.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "--tray" });
                sc.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch (Exception) { }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // -4 is the per-monitor-aware-v2 context; the call sits in try because the function is
            // absent on older Windows.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
            Application.EnableVisualStyles();
            // Test runs return their own exit code before the mutex, so they can run next to a
            // live instance.
            if (args.Length >= 2 && (args[0] == "--selftest" || args[0] == "--sample"))
                return SelfTest.Run(args);
            bool first;
            // The named mutex is held for the app's lifetime by the using block; first is false
            // when another process already owns it.
            using (var mu = new Mutex(true, "SolsavikFileSearch", out first))
            {
                if (!first) { MessageBox.Show("ネコさがしはもう動いています（Ctrl+Alt+F）", "ネコさがし"); return 0; }
                var app = new App();
                List<string> roots;
                // Blank lines are skipped, and a missing or unreadable file falls back to the
                // defaults; an existing but empty file gives no roots.
                try { roots = File.ReadAllLines(RootsP).Where(x => x.Trim() != "").ToList(); }
                catch (Exception) { roots = DefaultRoots(); }
                // Start waits for Load so the window handle exists before the builder thread calls
                // BeginInvoke.
                app.Load += delegate { app.Start(roots, true); };
                // With --tray, the form starts minimized and hides on its first Shown, leaving
                // only the tray icon.
                if (args.Contains("--tray"))
                { app.WindowState = FormWindowState.Minimized; app.Shown += delegate { app.Hide(); }; }
                Application.Run(app);
            }
            return 0;
        }
    }
}

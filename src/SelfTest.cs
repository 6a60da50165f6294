/*
 * Runs an end-to-end check of the App window against a folder tree built under args[1], printing
 * OK or NG for each check and exiting with the number of failures. Matching files sit inside
 * AppData and node_modules to check that skipped folders stay out, and 20,000 empty files add
 * volume. Checks run when App first calls Ready; with --sample a screenshot goes to args[2] and
 * the process exits before the saved-index and watcher checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace OblaTo {
  static class SelfTest {
    public static int Run(string[] args) {
      string root = Path.Combine(args[1], "oblato-test");
      if (Directory.Exists(root)) Directory.Delete(root, true);
      string[] dirs = { "書類\\2026", "写真", "AppData\\Local", "node_modules\\x" };
      foreach (var d in dirs) Directory.CreateDirectory(Path.Combine(root, d));
      string[] files = { "書類\\2026\\ネコ請求書_10月.pdf", "書類\\2026\\請求書の書き方.docx", "書類\\見積書.xlsx",
                         "写真\\IMG_0001.jpg", "AppData\\Local\\請求書キャッシュ.pdf", "node_modules\\x\\請求.js" };
      foreach (var f in files) File.WriteAllText(Path.Combine(root, f), "x");
      // 2万件のファイルも置く（数百万のかわりに）
      for (int i = 0; i < 20000; i++) {
        if (i % 1000 == 0) Directory.CreateDirectory(Path.Combine(root, "大量", "d" + (i / 1000)));
        File.WriteAllText(Path.Combine(root, "大量", "d" + (i / 1000), "file_" + i + ".txt"), "");
      }

      App.Dir = Path.Combine(args[1], "oblato-data"); App.TestMode = true;
      // ng counts failed checks and becomes the exit code.
      int ng = 0; Action<bool, string> ok = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };
      // The window sits off screen, so the test runs without showing it.
      var a = new App { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
      int step = 0; var sw = Stopwatch.StartNew();

      a.Ready = () => {
        step++;
        if (step == 1) {
          // More than 20000 is expected: the 20000 files plus the 20 folders under 大量 and the rest
          // of the tree.
          ok(a.Idx.Items.Count > 20000, "一覧を作った: " + a.Idx.Items.Count + " 件（" + sw.ElapsedMilliseconds + "ms）");
          var t0 = Stopwatch.StartNew();
          // The measured time covers both queries; only the second one's results are checked.
          a.SetQuery("せいきゅう ext:pdf"); a.SetQuery("請求 ext:pdf");
          long ms = t0.ElapsedMilliseconds;
          var hits = Enumerable.Range(0, a.lv.VirtualListSize).Select(i => a.lv.Items[i].Text).ToList();
          ok(hits.Count == 1 && hits[0].Contains("ネコ請求書"),
            "「請求 ext:pdf」で1件（AppData・node_modules は除く）: " + string.Join(",", hits) + "（" + ms + "ms）");
          // Passes only if Norm folds the katakana name ネコ to hiragana.
          a.SetQuery("ねこ"); ok(a.lv.VirtualListSize == 1, "ひらがなでカタカナの名前");
          a.SetQuery("file_19999"); ok(a.lv.VirtualListSize == 1, "2万件の中から1件");

          // 見た目のけんさ
          if (args[0] == "--sample") {
            a.SetQuery("請求");
            Application.DoEvents();
            var bmp = new Bitmap(a.Width, a.Height);
            a.DrawToBitmap(bmp, new Rectangle(0, 0, a.Width, a.Height));
            bmp.Save(args[2]);
            Environment.Exit(0); return;
          }

          // 一覧をファイルにして、再起動してもあるか
          var idx2 = new Index();
          ok(idx2.Load(Path.Combine(App.Dir, "file-search.idx")) && idx2.Items.Count == a.Idx.Items.Count, "保存した一覧を読み直せる");

          // 見張り：あとから足したファイルが出てくる
          File.WriteAllText(Path.Combine(root, "写真", "新しい旅行.png"), "x");
          // The 2.5-second wait gives the watcher time to rescan 写真 before the query is checked.
          var t = new System.Windows.Forms.Timer { Interval = 2500 };
          t.Tick += (s2, e2) => {
            t.Stop();
            a.SetQuery("旅行");
            ok(a.lv.VirtualListSize == 1, "あとから足したファイルも見張りで見つかる");
            App.Trim();
            Thread.Sleep(300);
            var p = Process.GetCurrentProcess(); p.Refresh();
            Console.WriteLine("mem_mb=" + (p.WorkingSet64 / 1048576.0).ToString("0.0") + "（" + a.Idx.Items.Count + " 件）");
            try { Directory.Delete(root, true); Directory.Delete(App.Dir, true); } catch { }
            Console.WriteLine(ng == 0 ? "OK selftest" : "NG selftest " + ng);
            // The process ends here, so the return after Application.Run is not the test result.
            Environment.Exit(ng);
          };
          t.Start();
        }
      };
      a.Shown += (s, e) => a.Start(new[] { root }, false);
      Application.Run(a);
      return 0;
    }
  }
}

/*
 * Turns a search text into a Query and decides which Items match and in what order. Parse reads
 * ext:, size:, date: and folder: tokens as filters and normalizes the rest into words with Norm,
 * the same function Index uses for item and folder keys, so Match can compare with plain ordinal
 * search. Score ranks hits by how the first plain word fits the name, then by modification time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaTo {
  public class Query {
    public List<string>    Words = new List<string>();  // そのまま包含検索（AND）
    public List<string>    Exts  = new List<string>();  // ".pdf" など。"|" の形もバラす
    /// <summary>
    /// -1 means no limit; Parse sets MinSize for size:&gt; and unsigned sizes, MaxSize for
    /// size:&lt;.
    /// </summary>
    public long            MinSize = -1, MaxSize = -1;
    public DateTime?       Since;                       // この時刻より後
    public bool            PathWords;                   // 言葉の中にパスが入っていたら、場所も見る
    public bool            DirsOnly;
  }

  // 表記の違いを吸収する
  public static class Logic {
    public static string Norm(string s) {
      if (string.IsNullOrEmpty(s)) return s ?? "";
      // まず今のままの形で試す
      bool plain = true;
      // A string of characters up to 126 with no capital letter is returned as it is, with no new
      // string made.
      foreach (char c in s) if (c > 126 || (c >= 'A' && c <= 'Z')) { plain = false; break; }
      if (plain) return s;
      var t = s.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
      var sb = new StringBuilder(t.Length);
      // Katakana U+30A1 to U+30F6 are shifted down by 96 into hiragana, so ネコ and ねこ both become
      // ねこ.
      foreach (char c in t) sb.Append(c >= 12449 && c <= 12534 ? (char)(c - 96) : c);
      string o = sb.ToString();
      return o != s ? o : s;
    }

    public static Query Parse(string text, DateTime now) {
      var q = new Query();
      // Tokens are split on ASCII and ideographic spaces; NFKC makes full-width prefixes such as
      // ｅｘｔ： readable below.
      foreach (var raw in (text ?? "").Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries)) {
        var n = raw.Normalize(NormalizationForm.FormKC);
        var low = n.ToLowerInvariant();
        if (low.StartsWith("ext:")) {
          // E.g. ext:*.pdf|doc gives .pdf and .doc, so Match can test name endings.
          q.Exts.AddRange(low.Substring(4).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                             .Select(e => "." + e.TrimStart('.', '*')));
        } else if (low.StartsWith("size:")) {
          var m = Regex.Match(low.Substring(5), @"^([<>])?(\d+(?:\.\d+)?)(kb|mb|gb|b)?$");
          if (m.Success) {
            long unit = Unit(m.Groups[3].Value);
            // E.g. size:>1.5mb gives 1.5 × 1048576 = 1572864 as MinSize; a token that fails the
            // pattern sets nothing.
            long bytes = (long)(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * unit);
            if (m.Groups[1].Value == "<") q.MaxSize = bytes; else q.MinSize = bytes;
          }
        } else if (low.StartsWith("date:")) {
          var d = low.Substring(5);
          // Periods count back from midnight today; an unknown value sets Since to null, clearing
          // an earlier date: token.
          q.Since = d == "today" || d == "今日" ? now.Date
                  : d == "week" || d == "今週" ? now.Date.AddDays(-7)
                  : d == "month" || d == "今月" ? now.Date.AddDays(-31)
                  : d == "year" ? (DateTime?)now.Date.AddDays(-365)
                  : null;
        } else if (low == "folder:" || low == "フォルダ:") {
          q.DirsOnly = true;
        } else {
          if (n.Contains("\\") || n.Contains("/")) q.PathWords = true;
          // Slashes become backslashes so the word can be found in the folder key joined with a
          // backslash.
          q.Words.Add(Norm(n.Replace('/', '\\')));
        }
      }
      return q;
    }
    static long Unit(string u) { return u == "kb" ? 1024 : u == "mb" ? 1 << 20 : u == "gb" ? 1 << 30 : 1; }

    public static bool Empty(Query q) {
      return q.Words.Count == 0 && q.Exts.Count == 0 && q.MinSize < 0 && q.MaxSize < 0 && q.Since == null && !q.DirsOnly;
    }

    /// <summary>
    /// Folders never pass an ext: or size: filter.
    /// </summary>
    public static bool Match(Query q, Item it, string dirKey) {
      if (q.DirsOnly && !it.IsDir) return false;
      if (q.Exts.Count > 0) {
        if (it.IsDir) return false;
        bool ok = false; foreach (var e in q.Exts) if (it.Name.EndsWith(e, StringComparison.OrdinalIgnoreCase)) { ok = true; break; }
        if (!ok) return false;
      }
      if (q.MinSize >= 0 && (it.IsDir || it.Size < q.MinSize)) return false;
      if (q.MaxSize >= 0 && (it.IsDir || it.Size > q.MaxSize)) return false;
      if (q.Since != null && it.Ticks < q.Since.Value.Ticks) return false;
      foreach (var w in q.Words) {
        // E.g. the word 2026\ねこ is found in the folder key ending 書類\2026, then a backslash, then
        // ねこ請求書_10月.pdf.
        if (w.IndexOf('\\') >= 0) {
          if ((dirKey + "\\" + it.Key).IndexOf(w, StringComparison.Ordinal) < 0) return false;
        } else if (it.Key.IndexOf(w, StringComparison.Ordinal) < 0) return false;
      }
      return true;
    }

    // 並べ方
    public static long Score(Query q, Item it) {
      long sc = 0;
      string kw = q.Words.FirstOrDefault(w => w.IndexOf('\\') < 0);
      if (kw != null) {
        if (it.Key.StartsWith(kw, StringComparison.Ordinal)) sc += 2000;
        string st = it.Key.LastIndexOf('.') > 0 ? it.Key.Substring(0, it.Key.LastIndexOf('.')) : it.Key;
        if (st == kw) sc += 3000;
      }
      // The name part is 0, 2000, 3000 or 5000 and scales to 0, about 6.7e9, 1e10 or about 1.7e10,
      // while Ticks/1e9 stays under 3.2e9 for any DateTime, so name fit always outranks age and
      // newer items break ties.
      return sc * 10000000000000 / 3000 / 1000 + it.Ticks / 1000000000;
    }

    public static string Size(long b) {
      // Folders carry Size -1 and get an empty string.
      if (b < 0) return "";
      if (b < 1024) return b + " B";
      if (b < 1 << 20) return (b / 1024.0).ToString("0") + " KB";
      if (b < 1 << 30) return (b / 1048576.0).ToString("0.0") + " MB";
      return (b / 1073741824.0).ToString("0.00") + " GB";
    }

    // 写さないところ。隠しフォルダも1つずつ決めておく
    public static bool SkipDir(string name) {
      // Lowercasing makes the comparison case-insensitive; ScanOne passes only folder names here.
      string n = (name ?? "").ToLowerInvariant();
      return n == "$recycle.bin" || n == "system volume information" || n == "windows" || n == "program files" ||
             n == "program files (x86)" || n == "programdata" || n == "node_modules" || n == ".git" ||
             n == "appdata" || n == "$windows.~ws" || n == "$windows.~bt" || n == "__pycache__";
    }
  }
}

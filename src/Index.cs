/*
 * Keeps an in-memory list of files and folders under the given roots and shares it with searching
 * threads through one lock. Build walks the roots depth-first into a separate Index and swaps the
 * finished lists in, Rescan refreshes one folder in place under the lock, and Save and Load keep
 * the list in a binary file. Each Item stores only its name and a number into Dirs, and DirKeys
 * holds that folder's normalized form at the same number, so FullPath and Find join the two back
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace OblaTo {
  public class Item {
    public string Name;          // 表示用の名前
    public string Key;           // 検索用（正規化済み）
    public int    Dir;           // Index.Dirs の番号
    public long   Size;          // フォルダは -1
    public long   Ticks;         // 更新日時
    public bool   IsDir;
  }

  // ファイルの一覧。スキャンも検索もここでやる。
  public class Index {
    public List<string> Dirs = new List<string>();
    public List<string> DirKeys = new List<string>();
    public List<Item>   Items = new List<Item>();
    readonly object lk = new object();
    Dictionary<string, int> dirId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public object Lock { get { return lk; } }

    /// <summary>
    /// Returns the folder's known number, or appends it to Dirs and DirKeys and returns the new
    /// last index, keeping dirId, Dirs and DirKeys in step; outside Build's private Index it runs
    /// under the lock, since it changes shared lists.
    /// </summary>
    int DirOf(string d) {
      int v;
      if (dirId.TryGetValue(d, out v)) return v;
      v = Dirs.Count; Dirs.Add(d); DirKeys.Add(Logic.Norm(d)); dirId[d] = v;
      return v;
    }

    /// <summary>
    /// Adds the direct children of d to into, tagged with d's folder number; when next is given,
    /// subfolders are pushed onto it so the caller keeps walking. An unreadable folder ends the
    /// loop but keeps the entries added so far.
    /// </summary>
    void ScanOne(string d, List<Item> into, Stack<string> next) {
      int di = DirOf(d);
      try {
        foreach (var e in new DirectoryInfo(d).EnumerateFileSystemInfos()) {
          // Entries with the System attribute are skipped unless their name starts with a dot.
          if ((e.Attributes & FileAttributes.System) != 0 && !e.Name.StartsWith(".")) continue;
          bool isd = (e.Attributes & FileAttributes.Directory) != 0;
          if (isd && Logic.SkipDir(e.Name)) continue;
          if (isd && (e.Attributes & FileAttributes.ReparsePoint) != 0) continue; // つなぎ
          into.Add(new Item { Name = e.Name, Key = Logic.Norm(e.Name), Dir = di,
                              IsDir = isd, Size = isd ? -1 : ((FileInfo)e).Length,
                              Ticks = e.LastWriteTime.Ticks });
          if (isd && next != null) next.Push(e.FullName);
        }
      } catch { /* 権限・掃除中 */ }
    }

    // 起動時：いちど作る
    public void Build(IEnumerable<string> roots, CancellationToken ct, Action<int> progress) {
      var all = new List<Item>(); var nx = new Index();
      // The new list starts from the old folder numbers, so rows already on screen keep their folders.
      lock (lk) { nx.Dirs.AddRange(Dirs); nx.DirKeys.AddRange(DirKeys); nx.dirId = new Dictionary<string, int>(dirId, dirId.Comparer); }
      var q = new Stack<string>(roots.Where(Directory.Exists));
      // On cancellation the loop stops, and the entries gathered so far are still swapped in
      // below.
      while (q.Count > 0 && !ct.IsCancellationRequested) {
        nx.ScanOne(q.Pop(), all, q);
        // This runs after each folder and fires only when the count lies 0 to 49 above a multiple
        // of 5000, e.g. at 10012, so a folder that jumps past that window reports nothing.
        if (progress != null && all.Count % 5000 < 50) progress(all.Count);
      }
      // Only the finished list and its folders are swapped in under the lock, so searches keep seeing
      // the old list until the build ends.
      lock (lk) { Dirs = nx.Dirs; DirKeys = nx.DirKeys; dirId = nx.dirId; Items = all; }
    }

    // 見張りが呼ぶ：その場所一つだけやり直す
    public void Rescan(string d) {
      // A deleted folder only loses the entries tagged with its number; the number itself stays in
      // Dirs.
      if (!Directory.Exists(d)) { lock (lk) { int gone; if (dirId.TryGetValue(d, out gone)) Items.RemoveAll(i => i.Dir == gone); } return; }
      var fresh = new List<Item>(); var more = new Stack<string>();
      lock (lk) {
        int id = DirOf(d);
        ScanOne(d, fresh, null);
        // Subfolder names known before this rescan: only subfolders missing from this set are
        // walked to the bottom, while known ones keep their old entries.
        var oldDirs = new HashSet<string>(Items.Where(i => i.Dir == id && i.IsDir).Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
        Items.RemoveAll(i => i.Dir == id);
        foreach (var i in fresh) if (i.IsDir && !oldDirs.Contains(i.Name)) more.Push(Path.Combine(d, i.Name));
        Items.AddRange(fresh);
        // まだ知らないサブフォルダは、底まで
        while (more.Count > 0) {
          var tmp = new List<Item>(); ScanOne(more.Pop(), tmp, more);
          Items.AddRange(tmp);
        }
      }
    }

    public string FullPath(Item it) { return Path.Combine(Dirs[it.Dir], it.Name); }

    // いちどつくった一覧は、あした歩かない
    public void Save(string path) {
      lock (lk) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var tmp = path + ".tmp";
        using (var w = new BinaryWriter(File.Create(tmp), System.Text.Encoding.UTF8)) {
          // Layout: marker, folder count, folders, item count, then Name, Dir, Size, Ticks and
          // IsDir per item; Key is not stored, and Load recomputes it with Norm.
          w.Write("OBLATO1");
          w.Write(Dirs.Count);
          foreach (var d in Dirs) w.Write(d);
          w.Write(Items.Count);
          foreach (var it in Items) { w.Write(it.Name); w.Write(it.Dir); w.Write(it.Size); w.Write(it.Ticks); w.Write(it.IsDir); }
        }
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
      }
    }
    public bool Load(string path) {
      try {
        using (var r = new BinaryReader(File.OpenRead(path), System.Text.Encoding.UTF8)) {
          // A wrong marker, a short file or any read error returns false and leaves the current
          // list as it was, because nothing is swapped in until every item has been read.
          if (r.ReadString() != "OBLATO1") return false;
          int nd = r.ReadInt32(); var dirs = new List<string>(nd);
          for (int i = 0; i < nd; i++) dirs.Add(r.ReadString());
          int ni = r.ReadInt32(); var items = new List<Item>(ni);
          for (int i = 0; i < ni; i++) {
            var name = r.ReadString();
            // Object initializers run left to right, so Dir, Size, Ticks and IsDir are read in the
            // order Save wrote them.
            items.Add(new Item { Name = name, Key = Logic.Norm(name), Dir = r.ReadInt32(), Size = r.ReadInt64(), Ticks = r.ReadInt64(), IsDir = r.ReadBoolean() });
          }
          lock (lk) { Dirs = dirs; DirKeys = dirs.Select(Logic.Norm).ToList(); dirId.Clear(); for (int i = 0; i < dirs.Count; i++) dirId[dirs[i]] = i; Items = items; }
        }
        return true;
      } catch { return false; }
    }

    public List<Item> Find(Query q, int max) {
      var hits = new List<Item>();
      lock (lk) {
        // Only matching holds the lock; scoring and sorting run on the hits. OrderByDescending is
        // stable, so equal scores keep list order before Take cuts at max.
        foreach (var it in Items) if (Logic.Match(q, it, DirKeys[it.Dir])) hits.Add(it);
      }
      return hits.OrderByDescending(i => Logic.Score(q, i)).Take(max).ToList();
    }
  }
}

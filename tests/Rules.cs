/*
 * Checks the parts that need no window. Logic.Parse turns a query string into words and filters,
 * Logic.Match and Logic.Score test and rank an Item against them, Logic.Norm folds names into
 * search keys, and Index builds, saves, loads and rescans lists from folders made by Jobs.Tree.
 * Every Parse call gets the fixed Now, so the date filters resolve to a known day.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace OblaTo.Tests {
  // The rules the jobs rest on: Logic and Index without a window.
  public class Rules {
    /// <summary>
    /// The time of day is not midnight, so the day filters are checked against Now.Date rather than
    /// Now.
    /// </summary>
    static readonly DateTime Now = new DateTime(2026, 12, 13, 15, 0, 0);
    static Item It(string name, long size = 10, bool dir = false, DateTime? at = null) {
      // Folders get Size -1, which Logic.Size formats as empty and size filters reject.
      return new Item { Name = name, Key = Logic.Norm(name), Size = dir ? -1 : size, IsDir = dir, Ticks = (at ?? Now).Ticks };
    }

    [Fact]
    public void Parse_ReadsExtSizeDateFolderAndPathWords() {
      var q = Logic.Parse("ｴﾋﾞ　Memo ext:.PDF|*.docx size:>1.5mb date:week folder: 書類/2026", Now);
      // The half-width "ｴﾋﾞ" folds to "えび", "Memo" is lower-cased, and the "/" in "書類/2026"
      // becomes "\" and sets PathWords.
      Assert.Equal(new[] { "えび", "memo", "書類\\2026" }, q.Words);
      Assert.Equal(new[] { ".pdf", ".docx" }, q.Exts);
      // 1.5mb is 1.5 × 1024 × 1024 = 1572864. A MaxSize of -1 means there is no upper limit.
      Assert.Equal(1572864, q.MinSize); Assert.Equal(-1, q.MaxSize);
      Assert.Equal(Now.Date.AddDays(-7), q.Since);
      Assert.True(q.DirsOnly); Assert.True(q.PathWords);
      Assert.Equal(10240, Logic.Parse("size:<10kb", Now).MaxSize);
      Assert.Equal(Now.Date, Logic.Parse("date:今日", Now).Since);
    }

    [Fact]
    public void Parse_BadSizeIsIgnoredAndABadDateCancelsAnEarlierOne() {
      // The bad size sets neither bound. The later bad date clears the Since that date:today set,
      // so nothing is left to filter on.
      var q = Logic.Parse("size:big date:today date:someday", Now);
      Assert.Equal(-1, q.MinSize); Assert.Equal(-1, q.MaxSize);
      Assert.Null(q.Since);
      Assert.True(Logic.Empty(q));
    }

    [Fact]
    public void Match_AppliesEveryFilterAndPathWordsSeeTheFolder() {
      // 2 << 20 is 2097152 bytes, above size:>1mb, and two days old, within date:week.
      var pdf = It("ネコ請求書.PDF", 2 << 20, at: Now.AddDays(-2));
      Assert.True(Logic.Match(Logic.Parse("ねこ 請求 ext:pdf size:>1mb date:week", Now), pdf, "c:\\書類"));
      Assert.False(Logic.Match(Logic.Parse("ねこ 見積", Now), pdf, "c:\\書類"));
      Assert.False(Logic.Match(Logic.Parse("size:<1mb", Now), pdf, "c:\\書類"));
      Assert.False(Logic.Match(Logic.Parse("date:today", Now), pdf, "c:\\書類"));
      Assert.False(Logic.Match(Logic.Parse("folder:", Now), pdf, "c:\\書類"));
      var dir = It("書類", dir: true);
      // "フォルダ:" is taken as folder:, and 書 matches 書類.
      Assert.True(Logic.Match(Logic.Parse("フォルダ: 書", Now), dir, "c:"));
      Assert.False(Logic.Match(Logic.Parse("ext:pdf", Now), dir, "c:"));
      Assert.False(Logic.Match(Logic.Parse("size:>0", Now), dir, "c:"));
      // The path word matches because it is checked against the folder c:\書類 together with the
      // name.
      Assert.True(Logic.Match(Logic.Parse("書類/ねこ", Now), pdf, "c:\\書類"));
      Assert.False(Logic.Match(Logic.Parse("写真/ねこ", Now), pdf, "c:\\書類"));
    }

    [Fact]
    public void Score_PutsTheExactStemFirstThenPrefixThenNewer() {
      var q = Logic.Parse("cat", Now);
      var items = new[] { It("my cat.txt", at: Now), It("catalog.txt", at: Now.AddDays(-9)), It("cats.txt", at: Now.AddDays(-1)), It("cat.txt", at: Now.AddYears(-5)) };
      // cat.txt ranks first despite its age because its stem is exactly "cat". cats.txt and
      // catalog.txt both start with cat, and the newer one wins. my cat.txt only contains the
      // word, so it comes last although it is the newest.
      Assert.Equal(new[] { "cat.txt", "cats.txt", "catalog.txt", "my cat.txt" }, items.OrderByDescending(i => Logic.Score(q, i)).Select(i => i.Name));
    }

    [Fact]
    public void Size_And_Norm_FormatAndFold() {
      Assert.Equal(new[] { "", "1023 B", "2 KB", "1.5 MB", "2.00 GB" },
        new[] { -1L, 1023, 2048, 1572864, 2L << 30 }.Select(Logic.Size));
      Assert.Equal("ねこのabc123", Logic.Norm("ネコのＡＢＣ１２３"));
      Assert.Equal("ぱそこん", Logic.Norm("ﾊﾟｿｺﾝ"));
      var plain = "plain.txt";
      // A name with nothing to fold comes back as the same string instance.
      Assert.Same(plain, Logic.Norm(plain));
    }

    [Fact]
    public void SkipDir_NamesTheSkippedFoldersInAnyCase() {
      Assert.All(new[] { "Node_Modules", "AppData", ".git", "$Recycle.Bin", "Program Files (x86)", "__pycache__" }, n => Assert.True(Logic.SkipDir(n)));
      // Only whole folder names count, not parts of them, and null is accepted and gives false.
      Assert.All(new[] { "modules", "git", "Program", null }, n => Assert.False(Logic.SkipDir(n)));
    }

    [Fact]
    public void SaveAndLoad_KeepTheList_ABadHeaderLeavesItAsItWas() {
      var root = Jobs.Tree("書類/ネコ.pdf", "a.txt");
      var idx = new Index(); idx.Build(new[] { root }, CancellationToken.None, null);
      // The "data" folder does not exist yet, so Save has to create it.
      var file = Path.Combine(Jobs.Tree(), "data", "file-search.idx");
      idx.Save(file);
      var back = new Index();
      Assert.True(back.Load(file));
      Assert.Equal(idx.Items.Select(idx.FullPath), back.Items.Select(back.FullPath));
      Assert.Equal("ねこ.pdf", back.Items.Single(i => i.Name == "ネコ.pdf").Key);
      File.WriteAllText(file, "NOTANINDEX");
      // A bad header or a missing file returns false and leaves the three items loaded earlier:
      // 書類, ネコ.pdf and a.txt.
      Assert.False(back.Load(file));
      Assert.False(back.Load(file + ".missing"));
      Assert.Equal(3, back.Items.Count);
    }

    [Fact]
    public void Rescan_WalksANewSubfolderAndDropsAVanishedFoldersNames() {
      var root = Jobs.Tree("old/x.txt");
      var idx = new Index(); idx.Build(new[] { root }, CancellationToken.None, null);
      Directory.CreateDirectory(Path.Combine(root, "new", "deep"));
      File.WriteAllText(Path.Combine(root, "new", "deep", "y.txt"), "y");
      // A rescan of the root reaches y.txt two new folders down.
      idx.Rescan(root);
      Assert.Equal(Path.Combine(root, "new", "deep", "y.txt"), idx.FullPath(idx.Find(Logic.Parse("y.txt", Now), 10).Single()));
      Directory.Delete(Path.Combine(root, "old"), true);
      // A rescan of the vanished folder drops every name that was under it.
      idx.Rescan(Path.Combine(root, "old"));
      Assert.Empty(idx.Find(Logic.Parse("x.txt", Now), 10));
    }

    [Fact]
    public void Build_KeepsTheOldListSearchableWithItsFoldersUntilTheSwap() {
      var root = Jobs.Tree("a/needle.txt", "b/c/other.txt");
      var idx = new Index(); idx.Build(new[] { root, Jobs.Tree("x/y/") }, CancellationToken.None, null);
      var q = Logic.Parse("needle", Now); int seen = 0; var shown = idx.Find(q, 10).Single();
      // Progress runs on the build's own thread, in the middle of the walk.
      idx.Build(new[] { root }, CancellationToken.None, n => {
        Assert.Equal(Path.Combine(root, "a", "needle.txt"), idx.FullPath(idx.Find(q, 10).Single())); seen++;
      });
      Assert.NotEqual(0, seen);
      Assert.Equal(Path.Combine(root, "a", "needle.txt"), idx.FullPath(idx.Find(q, 10).Single()));
      // An item taken from the old list still resolves to its full path after the swap.
      Assert.Equal(Path.Combine(root, "a", "needle.txt"), idx.FullPath(shown));
    }
  }
}

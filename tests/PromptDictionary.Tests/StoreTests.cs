/*
 * Tests for the memo store, dictionary entry tags and the image folder with its thumbnail cache.
 * Each test builds its stores in a fresh temporary folder from NewDir. Persistence is checked by
 * opening a second MemoStore on the same folder and reading back what the first one wrote.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace PromptDictionary.Tests
{
    public class StoreTests
    {
        private static string NewDir()
        {
            // A new GUID per call gives each test its own empty folder, so stores from different
            // tests never read each other's memo.json.
            string dir = Path.Combine(Path.GetTempPath(), "pdstore_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Import_NormalisesToCrLf_RefusesEmptyUnlessAllowed()
        {
            var store = new MemoStore(NewDir());
            // Import trims the text and turns lone LF and CR into CRLF, so " a\nb\rc \n" becomes
            // three lines with no outer spaces.
            Assert.Equal("a\r\nb\r\nc", store.Import(" a\nb\rc \n").Text);
            // Whitespace-only text gives null and adds nothing unless allowEmpty is passed, so the
            // reloaded store sees only the two accepted imports.
            Assert.Null(store.Import(" \r\n "));
            Assert.NotNull(store.Import("", allowEmpty: true));
            Assert.Equal(2, new MemoStore(Path.GetDirectoryName(store.JsonPath)).Items.Count);
        }

        [Fact]
        public void Draw_LeastDrawn_AvoidsCurrent_UsesPool_SkipsTrash()
        {
            var store = new MemoStore(NewDir());
            var a = store.Import("a");
            var b = store.Import("b");
            var c = store.Import("c"); c.DrawCount = 1;
            var d = store.Import("d"); store.MoveToTrash(d);
            // With a as the current item, b is picked every time: it has the lowest DrawCount (0
            // against c's 1), and d is in the trash.
            for (int i = 0; i < 20; i++) Assert.Same(b, store.Draw(a));
            // When a pool is passed, only its members are candidates, and trashed d is still
            // skipped.
            Assert.Same(c, store.Draw(null, new[] { c, d }.ToList()));
            store.MoveToTrash(a); store.MoveToTrash(b); store.MoveToTrash(c);
            // With every item trashed there is nothing left to draw, so the result is null.
            Assert.Null(store.Draw(null));
        }

        [Fact]
        public void Trash_RestorePurgeEmpty_RemoveImages()
        {
            string dir = NewDir();
            var store = new MemoStore(dir);
            var a = store.Import("a");
            var b = store.Import("b");
            var c = store.Import("c");
            foreach (var it in new[] { a, b })
                it.Images.Add(store.Images.AddBytes(new byte[] { 1, 2, 3 }, "image/png"));
            // Image paths are taken before trashing so the test can check that the files are gone
            // afterwards.
            string imgA = store.ImagePath(a.Images[0]), imgB = store.ImagePath(b.Images[0]);
            foreach (var it in new[] { a, b, c }) store.MoveToTrash(it);
            Assert.NotNull(c.TrashedAt);
            // Restoring clears both the Trashed flag and the TrashedAt timestamp that trashing
            // set.
            store.RestoreFromTrash(c);
            Assert.False(c.Trashed);
            Assert.Null(c.TrashedAt);

            store.Purge(a);
            Assert.False(File.Exists(imgA));
            // EmptyTrash returns how many items it removed: only b, because a was already purged
            // and c was restored.
            Assert.Equal(1, store.EmptyTrash());
            Assert.False(File.Exists(imgB));
            Assert.Equal(new[] { "c" }, new MemoStore(dir).Items.Select(i => i.Text));
        }

        [Fact]
        public void LastAdded_FallsBackToNewestNotTrashed()
        {
            string dir = NewDir();
            var store = new MemoStore(dir);
            var a = store.Import("a"); a.AddedAt = "2026-01-02 00:00:00";
            var b = store.Import("b"); b.AddedAt = "2026-01-01 00:00:00";
            var c = store.Import("c"); c.AddedAt = "2025-12-31 00:00:00";
            // c is returned even though its AddedAt sorts earliest, because it was the item
            // imported last.
            Assert.Same(c, store.LastAdded());
            store.MoveToTrash(c);
            // Once that item is trashed, the live item with the greatest AddedAt is chosen, and
            // after Save a reloaded store gives the same answer.
            Assert.Same(a, store.LastAdded());
            store.Save();
            Assert.Equal("a", new MemoStore(dir).LastAdded().Text);
        }

        [Fact]
        public void BrokenMemoJson_StartsEmpty_KeepsItAsBak()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "memo.json"), "{ broken");
            var store = new MemoStore(dir);
            Assert.Empty(store.Items);
            store.Import("new");
            Assert.Single(new MemoStore(dir).Items);
            // The unreadable memo.json is left intact as a memo.json.*.bak copy, while the new
            // import is saved normally.
            Assert.Equal("{ broken", File.ReadAllText(Directory.GetFiles(dir, "memo.json.*.bak").Single()));
        }

        [Fact]
        public void Tags_SplitTrimDedupe_HasTag_MatchesEachField()
        {
            var entry = new DictEntry("赤髪", "red hair", "明るい");
            // Tags split on both ',' and '、', are trimmed, and drop empty pieces. Duplicates are
            // compared case-insensitively, and the first spelling is kept, so "color" is dropped
            // after "COLOR".
            entry.SetTagText(" 色, 髪、色 ,COLOR, color,, ");
            Assert.Equal(new[] { "色", "髪", "COLOR" }, entry.Tags);
            Assert.Equal("色, 髪, COLOR", entry.TagText());
            Assert.True(entry.HasTag("Color"));
            Assert.False(entry.HasTag("赤"));
            // Matches is a case-insensitive substring test over the label, value, note and tags. A
            // whitespace-only keyword matches everything.
            Assert.All(new[] { "赤", "RED", "明る", "col", "  " }, k => Assert.True(entry.Matches(k)));
            Assert.False(entry.Matches("青"));

            var memo = new MemoItem { Text = "海の絵", Url = "https://example.com/sea", Comment = "夏" };
            memo.SetTagText("風景");
            // For a memo the searched fields are the text, URL, comment and tags.
            Assert.All(new[] { "海", "EXAMPLE", "夏", "風" }, k => Assert.True(memo.Matches(k)));
            Assert.False(memo.Matches("山"));
        }

        [Fact]
        public void AddBytes_ExtensionFromMime()
        {
            var folder = new ImageFolder(NewDir());
            var ext = new[] { "image/jpeg", "image/gif", "image/webp", "image/bmp", "image/png", null }
                .Select(m => Path.GetExtension(folder.AddBytes(new byte[] { 1 }, m)));
            // Known image MIME types map to their usual extension, and a null type falls back to
            // ".png".
            Assert.Equal(new[] { ".jpg", ".gif", ".webp", ".bmp", ".png", ".png" }, ext);
            Assert.Null(folder.AddBytes(new byte[0], "image/png"));
        }

        [Fact]
        public void Thumbnail_WrittenSmall_ReusedWhileNewer_DeletedWithImage()
        {
            var folder = new ImageFolder(NewDir());
            string name;
            using (var big = new Bitmap(1000, 500)) name = folder.Add(big);
            var thumbs = new ThumbCache(folder);
            string cached = thumbs.PathFor(name);
            // The thumbnail keeps the aspect ratio with its longer side at 256, so 1000×500
            // becomes 256×128.
            using (var t = thumbs.Get(name)) Assert.Equal(new Size(256, 128), t.Size);
            Assert.Equal(Path.Combine(folder.Dir, ".thumb", Path.GetFileNameWithoutExtension(name) + ".jpg"), cached);

            using (var other = new Bitmap(10, 10)) other.Save(cached); // 原寸より新しいうちは、これを使う
            using (var t = thumbs.Get(name)) Assert.Equal(new Size(10, 10), t.Size);
            File.SetLastWriteTimeUtc(cached, DateTime.UtcNow.AddHours(-1));
            // Once the cached file is older than the original, it is regenerated at full thumbnail
            // size.
            using (var t = thumbs.Get(name)) Assert.Equal(new Size(256, 128), t.Size);

            folder.Delete(name);
            Assert.False(File.Exists(folder.PathOf(name)));
            // Deleting an image also deletes its cached thumbnail.
            Assert.False(File.Exists(cached));
        }
    }
}

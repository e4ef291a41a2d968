/*
 * Keeps memo records in memo.json and their images under memo_images. MemoStore loads the file
 * when constructed and rewrites the whole JSON after every change. Deletion first sets a trash
 * flag; only Purge and EmptyTrash remove items and delete their image files. ImageFolder stores
 * images under fresh GUID names. ThumbCache keeps downscaled JPEG copies in a .thumb subfolder and
 * rebuilds them when the original is newer. Draw picks randomly among the least-shown items, and
 * MarkDrawn records a showing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PromptDictionary
{
    // 1件分のデータ。本文・出典URL・拾ってきたコメントを1レコードに保持し、
    // 検索用タグを付けられるよう Tags を持つ。
    public class MemoItem
    {
        /// <summary>
        /// Each new item gets a fresh 32-hex-digit GUID in "N" format, with no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Text { get; set; }
        public string Url { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Import writes this as fixed-width "yyyy-MM-dd HH:mm:ss" text. Because of that format,
        /// the plain string sorts in LastAdded order the items chronologically.
        /// </summary>
        public string AddedAt { get; set; }
        public int DrawCount { get; set; }      // 探す枠で表示した回数
        public List<string> Images { get; set; } = new List<string>();
        public List<string> Tags { get; set; } = new List<string>();

        public bool Trashed { get; set; }       // ごみ箱行き（既定=false。既存JSONは未出現→false）
        public string TrashedAt { get; set; }

        // ---- タグ（カンマ区切りの1行として編集/表示する ＝ DictEntry 流儀）----
        public string TagText() =>
            (Tags == null || Tags.Count == 0) ? "" : string.Join(", ", Tags);
        public void SetTagText(string s)
        {
            // Uses the same splitting rules as DictEntry: ',' or '、' separators, trimmed, blanks
            // dropped, duplicates removed case-insensitively.
            Tags = (s ?? "").Split(new[] { ',', '、' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        public bool HasTag(string tag) =>
            Tags != null && !string.IsNullOrEmpty(tag) &&
            Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

        /// <summary>キーワード(部分一致)検索。本文・出典・コメント・検索用タグを対象。</summary>
        public bool Matches(string keyword)
        {
            // A blank keyword matches everything. The search fields here are Text, Comment, Url
            // and the tags.
            if (string.IsNullOrWhiteSpace(keyword)) return true;
            var k = keyword.Trim();
            Func<string, bool> has = s => !string.IsNullOrEmpty(s) && s.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0;
            return has(Text) || has(Comment) || has(Url)
                || (Tags != null && Tags.Any(t => has(t)));
        }

        // ---- 表示用 ----

        /// <summary>一覧の見出し。先頭の数十文字を改行除去して詰めて返す。</summary>
        public string Headline(int max = 60)
        {
            // Each CR and LF becomes one space and nothing is collapsed, so "a\r\nb" turns into "a
            // b". Text longer than max is cut and gets "…", so 61 characters become 60 plus the
            // ellipsis.
            var t = (Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (t.Length == 0) t = "(本文なし)";
            return t.Length <= max ? t : t.Substring(0, max) + "…";
        }

        /// <summary>タイルの表示文。コメント優先、無ければ本文の冒頭。</summary>
        public string TileText(int max = 90)
        {
            // Comment wins unless it is blank. Line breaks are normalized to "\n" but kept, so the
            // tile can show several lines.
            string src = string.IsNullOrWhiteSpace(Comment) ? (Text ?? "") : Comment;
            var t = src.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            if (t.Length == 0) return "(空)";
            return t.Length <= max ? t : t.Substring(0, max) + "…";
        }

        /// <summary>本文を1行化する（改行を空白へ畳む）。プロンプト出力用。</summary>
        public string SingleLineText()
        {
            var t = (Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
            // Lines are trimmed, empty ones dropped, and the rest joined with spaces. The regex
            // then collapses any remaining run of two or more whitespace characters, so "a\n\n  b
            // c" becomes "a b c".
            t = string.Join(" ", t.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0));
            return Regex.Replace(t, @"\s{2,}", " ");
        }
    }

    public class ImageFolder
    {
        public string Dir { get; private set; }
        public ImageFolder(string dir) { Dir = dir; }

        /// <summary>
        /// A null name becomes "", so the result is the folder path itself.
        /// </summary>
        public string PathOf(string fileName) =>
            Path.Combine(Dir, fileName ?? "");

        // Bitmap で新規生成して PNG 保存（GDI+ 経由でメタを正規化）
        public string Add(Image img)
        {
            if (img == null) return null;
            try
            {
                Directory.CreateDirectory(Dir);
                var name = Guid.NewGuid().ToString("N") + ".png";
                // Redraws the image into a new Bitmap before saving it as PNG. Returns only the
                // GUID file name, or null on any failure; callers store that name, not a full
                // path.
                using (var bmp = new Bitmap(img))
                    bmp.Save(Path.Combine(Dir, name), ImageFormat.Png);
                return name;
            }
            catch { return null; }
        }

        // 生バイト列をそのまま書き出し（拡張子はMIMEから推定）
        public string AddBytes(byte[] data, string mimeType)
        {
            if (data == null || data.Length == 0) return null;
            try
            {
                Directory.CreateDirectory(Dir);
                string ext = ".png";
                var m = (mimeType ?? "").ToLowerInvariant();
                // The extension is chosen by substring checks in this order, so "image/jpeg" gives
                // ".jpg". An unknown or null MIME type falls back to ".png". The bytes are written
                // unchanged either way.
                if (m.Contains("jpeg") || m.Contains("jpg")) ext = ".jpg";
                else if (m.Contains("gif")) ext = ".gif";
                else if (m.Contains("webp")) ext = ".webp";
                else if (m.Contains("bmp")) ext = ".bmp";

                var name = Guid.NewGuid().ToString("N") + ext;
                File.WriteAllBytes(Path.Combine(Dir, name), data);
                return name;
            }
            catch { return null; }
        }

        // 既存ファイルを新しい名前で複製
        public string AddFromFile(string srcPath)
        {
            try
            {
                if (!File.Exists(srcPath)) return null;
                Directory.CreateDirectory(Dir);
                var ext = Path.GetExtension(srcPath);
                // Keeps the source extension, or uses ".png" if there is none. Copy runs with
                // overwrite off, so an existing target makes it throw, and the method returns
                // null.
                var name = Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(ext) ? ".png" : ext);
                File.Copy(srcPath, Path.Combine(Dir, name), false);
                return name;
            }
            catch { return null; }
        }

        // 別フォルダの同名画像を複製（コピー世代分離）
        public string CopyFrom(ImageFolder other, string fileName)
        {
            if (other == null || string.IsNullOrEmpty(fileName)) return null;
            // The copy gets a new GUID name, so the two folders never share a file, and deleting
            // one copy leaves the other intact.
            return AddFromFile(other.PathOf(fileName));
        }

        public void Delete(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;
            try
            {
                var p = PathOf(fileName);
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
            // 同名サムネ（.thumb/同basename.jpg）も掃除
            try
            {
                // Builds the thumbnail path the same way ThumbCache.PathFor does. The two deletes
                // sit in separate try blocks, so the thumbnail is still removed when deleting the
                // original fails.
                var jpg = Path.Combine(Dir, ThumbCache.DIR_NAME, Path.GetFileNameWithoutExtension(fileName) + ".jpg");
                if (File.Exists(jpg)) File.Delete(jpg);
            }
            catch { }
        }

        // ファイルをロックしない読み込み
        public static Image LoadUnlocked(string fullPath)
        {
            try
            {
                // GDI+ needs the source stream alive for as long as an image made from it is used.
                // Copying into a new Bitmap lets the stream close, so the file isn't held open.
                // The caller owns and disposes the result; null means the file could not be read.
                using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                using (var img = Image.FromStream(fs))
                    return new Bitmap(img); // fs閉鎖前に完全クローン
            }
            catch { return null; }
        }
    }

    // ---- サムネ専用キャッシュ ----------------------------------------------------
    //  原寸を片側 SIZE px に縮小して .thumb に JPEG で保存し、以降はそれを読み込む。
    public class ThumbCache
    {
        public const string DIR_NAME = ".thumb";
        public const int SIZE = 256;

        private readonly ImageFolder _src;
        private readonly string _dir; // 原寸フォルダ直下の .thumb

        public ThumbCache(ImageFolder src)
        {
            _src = src;
            _dir = Path.Combine(src.Dir, DIR_NAME);
        }

        public string PathFor(string fileName)
        {
            // Only the base name is kept and ".jpg" is appended, so "x.png" maps to
            // ".thumb/x.jpg".
            var baseName = Path.GetFileNameWithoutExtension(fileName ?? "");
            return Path.Combine(_dir, baseName + ".jpg");
        }

        public Image Get(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            var tp = PathFor(fileName);
            var sp = _src.PathOf(fileName);
            try
            {
                if (File.Exists(tp))
                {
                    // The cached thumbnail is used when it is at least as new as the original, or
                    // when the original is gone. In every other case, including a failed load,
                    // Create runs; it returns null if the original is missing.
                    if (!File.Exists(sp) || File.GetLastWriteTimeUtc(tp) >= File.GetLastWriteTimeUtc(sp))
                    {
                        var cached = ImageFolder.LoadUnlocked(tp);
                        if (cached != null) return cached;
                    }
                }
            }
            catch { }
            return Create(sp, tp);
        }

        // 原寸を片側 SIZE の割合(比率不変)でリサイズし JPEG 保存、結果をロックしないCloneで返す
        private Image Create(string srcPath, string thumbPath)
        {
            try
            {
                if (!File.Exists(srcPath)) return null;
                using (var fs = new FileStream(srcPath, FileMode.Open, FileAccess.Read))
                using (var orig = Image.FromStream(fs))
                {
                    // The longer side is scaled to SIZE but never enlarged. 1024×512 gives ratio
                    // 0.25 and 256×128, while 200×100 stays 200×100. Max(1, …) keeps thin images
                    // drawable: 5000×10 gives 256×1 instead of a zero height.
                    var ratio = Math.Min(1.0, (double)SIZE / Math.Max(orig.Width, orig.Height));
                    var nw = Math.Max(1, (int)(orig.Width * ratio));
                    var nh = Math.Max(1, (int)(orig.Height * ratio));

                    var bmp = new Bitmap(nw, nh);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // JPEG has no alpha channel, so transparent areas are filled white rather
                        // than turning black.
                        g.Clear(Color.White);
                        g.DrawImage(orig, 0, 0, nw, nh);
                    }

                    // Serializes thumbnail writes on this instance when several threads call Get.
                    // A failed save is ignored, and the bitmap is still returned.
                    lock (_saveLock)
                    {
                        try
                        {
                            Directory.CreateDirectory(_dir);
                            bmp.Save(thumbPath, ImageFormat.Jpeg);
                        }
                        catch { }
                    }
                    return bmp; // 新規 Bitmap なので fs 解放後でも描画OK
                }
            }
            catch { return null; }
        }

        private readonly object _saveLock = new object();
    }

    public class MemoBook
    {
        public List<MemoItem> Items { get; set; } = new List<MemoItem>();
    }

    // ---- CRUD・画像はこのストア経由（永続化・画像配置は当層の責務）----
    public class MemoStore
    {
        public string JsonPath { get; private set; }
        public string ImageDir { get; private set; }
        private ImageFolder _images;

        private MemoBook _book = new MemoBook();
        public List<MemoItem> Items => _book.Items; // 表示用一覧

        private readonly Random _rnd = new Random();
        /// <summary>
        /// Set only when an existing memo.json failed to load. Save then copies the file aside
        /// before overwriting it with the empty book.
        /// </summary>
        private bool _readFailed; // 読めなかった memo.json は、最初の Save の前に別名で残す

        public MemoStore(string baseDir)
        {
            JsonPath = Path.Combine(baseDir, "memo.json");
            ImageDir = Path.Combine(baseDir, "memo_images");
            _images = new ImageFolder(ImageDir);
            Load();
        }

        // ---- 永続化（読めなければ空で起動。読めなかったファイルは最初の Save の前に .bak として残す）----
        public void Load()
        {
            try
            {
                if (File.Exists(JsonPath))
                {
                    var json = File.ReadAllText(JsonPath, Encoding.UTF8);
                    // A file holding JSON null yields a new empty book. Null lists are replaced
                    // with empty ones, so other members can iterate Items, Images and Tags without
                    // checks.
                    _book = JsonConvert.DeserializeObject<MemoBook>(json) ?? new MemoBook();
                    if (_book.Items == null) _book.Items = new List<MemoItem>();
                    foreach (var it in _book.Items)
                    {
                        if (it.Images == null) it.Images = new List<string>();
                        if (it.Tags == null) it.Tags = new List<string>();
                    }
                    return;
                }
            }
            catch { _readFailed = true; /* 読めなければ空で起動 */ }
            _book = new MemoBook();
        }

        public void Save()
        {
            try
            {
                if (_readFailed && File.Exists(JsonPath))
                    File.Copy(JsonPath, JsonPath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak");
                _readFailed = false;
                File.WriteAllText(JsonPath,
                    JsonConvert.SerializeObject(_book, Formatting.Indented),
                    Encoding.UTF8);
            }
            catch { /* 致命傷にしない */ }
        }

        // raw: 本文、url/comment: 拾ってきた付加情報（無ければnull）。
        // allowEmpty: trueなら本文が空でも追加（画像ペイン操作は本文なしでも入れる要件）
        public MemoItem Import(string raw, string url = null, string comment = null, bool allowEmpty = false)
        {
            // Blank text is rejected unless allowEmpty is set. Stored text is CRLF-normalized and
            // trimmed, and the book is saved at once.
            if (!allowEmpty && string.IsNullOrWhiteSpace(raw)) return null;
            var item = new MemoItem
            {
                // CRLF へ正規化
                Text = ToCrLf(raw ?? "").Trim(),
                Url = url,
                Comment = comment,
                AddedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            _book.Items.Add(item);
            _lastAdded = item;
            Save();
            return item;
        }

        // 最後に追加した1件（起動後の追加が無ければ追加日時が最も新しい1件）
        private MemoItem _lastAdded;
        public MemoItem LastAdded()
        {
            // The remembered item counts only while it is still in the book and not trashed.
            // Otherwise the newest non-trashed item by AddedAt is returned, or null if there is
            // none.
            if (_lastAdded != null && _book.Items.Contains(_lastAdded) && !_lastAdded.Trashed) return _lastAdded;
            return _book.Items.Where(i => !i.Trashed).OrderByDescending(i => i.AddedAt ?? "").FirstOrDefault();
        }

        // 改行コードを CRLF へ
        public static string ToCrLf(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Normalizing to "\n" first keeps CRLF from doubling: "a\r\nb\rc\nd" becomes
            // "a\r\nb\r\nc\r\nd".
            return s.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        }

        // 無作為に引く。出てきた回数(DrawCount)が最も少ない枚から無作為1枚。
        // current が最小群に属し他に候補があればそれを除く（全0件の初回連打でも連続回避）。
        // pool を渡すと、その集合の無ごみ箱の中から引く（絞り込み）。未指定は全件。
        public MemoItem Draw(MemoItem current, List<MemoItem> pool = null)
        {
            // A null or empty pool means the whole book; trashed items are excluded in both cases.
            var all = (pool != null && pool.Count > 0)
                ? pool.Where(i => !i.Trashed).ToList()
                : _book.Items.Where(i => !i.Trashed).ToList();
            if (all.Count == 0) return null;
            int min = all.Min(i => i.DrawCount);
            var cands = all.Where(i => i.DrawCount == min).ToList();
            // With counts A=0, B=0, C=1 and current A, the candidates become [B]. If only A has 0,
            // the single candidate is kept even though it is current.
            if (cands.Count > 1 && current != null) cands.Remove(current);
            if (cands.Count == 0) cands = all;
            // Draw does not change DrawCount. The caller must call MarkDrawn so the item leaves
            // the least-drawn group.
            return cands[_rnd.Next(cands.Count)];
        }

        public void MarkDrawn(MemoItem item)
        {
            if (item == null) return; item.DrawCount++; Save();
        }

        // ---- ごみ箱（削除はここ経由の退避。物理消去は Purge のみ）----
        public void MoveToTrash(MemoItem item)
        {
            if (item == null || item.Trashed) return;
            // Only flags the item, so its images stay on disk until Purge or EmptyTrash.
            item.Trashed = true; item.TrashedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); Save();
        }

        public void RestoreFromTrash(MemoItem item)
        {
            if (item == null || !item.Trashed) return;
            item.Trashed = false; item.TrashedAt = null; Save();
        }

        // 物理消去。付属の画像ファイルも消す
        public void Purge(MemoItem item)
        {
            if (item == null) return;
            // Image files are deleted before the item is removed. ImageFolder.Delete swallows
            // errors, so a file that cannot be deleted does not stop the removal.
            foreach (var f in new List<string>(item.Images)) DeleteImageFile(f);
            _book.Items.Remove(item);
            Save();
        }

        public int EmptyTrash()
        {
            // The query is materialized first because removing from Items while enumerating a live
            // query over it would throw. Save runs only if something was removed, and the return
            // value is the number removed.
            var dead = _book.Items.Where(i => i.Trashed).ToList();
            foreach (var it in dead)
            {
                foreach (var f in new List<string>(it.Images)) DeleteImageFile(f);
                _book.Items.Remove(it);
            }
            if (dead.Count > 0) Save();
            return dead.Count;
        }

        public List<MemoItem> TrashedItems =>
            _book.Items.Where(i => i.Trashed).OrderByDescending(i => i.TrashedAt ?? "").ToList();

        public List<string> AllTags() =>
            _book.Items.Where(i => !i.Trashed && i.Tags != null)
                .SelectMany(i => i.Tags).Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();

        public int Count => _book.Items.Count(i => !i.Trashed); // ごみ箱を除く件数
        /// <summary>
        /// Counts non-trashed items that Draw has never been marked as showing.
        /// </summary>
        public int UnseenCount => _book.Items.Count(i => !i.Trashed && i.DrawCount == 0); // 未出現数
        public int TrashCount => _book.Items.Count(i => i.Trashed);

        // ---- 画像（ImageFolder へ委譲）----
        public ImageFolder Images => _images;
        public string ImagePath(string fileName) => _images.PathOf(fileName);
        public string AddImage(Image img) => _images.Add(img);
        public string AddImageFromFile(string srcPath) => _images.AddFromFile(srcPath);
        public void DeleteImageFile(string fileName) => _images.Delete(fileName);

        // ImageFolder.LoadUnlocked への中継
        public static Image LoadImageUnlocked(string path) => ImageFolder.LoadUnlocked(path);
    }
}

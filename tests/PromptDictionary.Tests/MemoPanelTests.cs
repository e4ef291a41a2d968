/*
 * UI tests for the memo panel (ネタ帳) of the dictionary window and for the HTTP receiver that feeds
 * it. Helpers open the memo by selecting the tree's first node and read the store, the current
 * item and the tile order from private fields. Others pick a tile by raising a mouse-down and post
 * JSON to the receiver port while the UI keeps pumping. Tests seed items through MemoStore.Import,
 * then drive buttons, dialogs and keys, and check both the store and the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PromptDictionary.Tests
{
    public class MemoPanelTests
    {
        // ネタ帳（ツリーの最上段）を開いて、そのパネルを返す
        private static MemoPanel OpenMemo(PromptDictForm form)
        {
            var tree = Ui.Field<TreeView>(form, "_tree");
            // The memo is node 0 of the tree. Pump lets the selection handler finish before the
            // panel field is read.
            tree.SelectedNode = tree.Nodes[0];
            Ui.Pump();
            return Ui.Field<MemoPanel>(form, "_memoPanel");
        }

        private static MemoStore Store(PromptDictForm form) => Ui.Field<MemoStore>(form, "_memo");

        private static MemoItem Current(MemoPanel panel) => Ui.Field<MemoItem>(panel, "_current");

        /// <summary>
        /// Each tile carries its MemoItem in Tag, so the control order gives the displayed order of
        /// items.
        /// </summary>
        private static MemoItem[] Tiles(MemoPanel panel) =>
            Ui.Field<FlowLayoutPanel>(panel, "_listFlow").Controls.Cast<Control>().Select(c => (MemoItem)c.Tag).ToArray();

        // 一覧のタイルを押して選ぶ
        private static void Pick(MemoPanel panel, MemoItem item) =>
            Ui.Raise(Ui.Field<FlowLayoutPanel>(panel, "_listFlow").Controls.Cast<Control>().First(c => c.Tag == item),
                "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));

        // 受信口へ POST する（返事を待つ間も画面側を回す）
        internal static KeyValuePair<int, string> Post(string json, string origin = null)
        {
            // The request runs on a pool thread so this thread can keep pumping UI messages inside
            // WaitFor.
            var t = Task.Run(async () =>
            {
                using (var http = new HttpClient())
                {
                    // With origin null no Origin header is sent, which the receiver accepts.
                    if (origin != null) http.DefaultRequestHeaders.Add("Origin", origin);
                    var r = await http.PostAsync("http://127.0.0.1:" + MemoReceiver.PORT + "/",
                        new StringContent(json, Encoding.UTF8, "application/json"));
                    return new KeyValuePair<int, string>((int)r.StatusCode, await r.Content.ReadAsStringAsync());
                }
            });
            // WaitFor allows up to 30000 ms before giving up.
            Ui.WaitFor(() => t.IsCompleted, 30000);
            // 終わる前に Result で待つと、画面側へ Invoke する受信スレッドと互いに待って止まる
            Assert.True(t.IsCompleted, "受信口が答えない");
            return t.Result;
        }

        /// <summary>
        /// Encodes a blank 4×3 PNG as base64, the form in which the receiver takes images.
        /// </summary>
        internal static string PngBase64()
        {
            using (var bmp = new Bitmap(4, 3))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // 17. 📋 貼り付けて取り込み → 本文(クリップボード)・URL・メモで1件。空の本文は断る
        [Fact]
        public void Import_FromClipboard_AddsMemo_EmptyBodyRefused()
        {
            var form = Ui.Open();
            try
            {
                var panel = OpenMemo(form);
                // The \n in the clipboard text is stored as \r\n, as asserted below.
                Clipboard.SetText("夕焼けの海\nwide shot");
                Ui.When("貼り付けて取り込み", dlg =>
                {
                    var boxes = Ui.All(dlg).OfType<TextBox>().ToList();
                    // boxes[0] holds the body taken from the clipboard, and boxes[1] and boxes[2]
                    // are the URL and the comment.
                    boxes[1].Text = "https://example.com/x";
                    boxes[2].Text = "いい構図";
                    Ui.Click(dlg, "OK");
                });
                Ui.Click(panel, "📋 貼り付けて取り込み");
                var item = Store(form).Items.Single();
                Assert.Equal("夕焼けの海\r\nwide shot", item.Text);
                Assert.Equal("https://example.com/x", item.Url);
                Assert.Equal("いい構図", item.Comment);

                var seen = new List<string>();
                Ui.When("貼り付けて取り込み", dlg =>
                {
                    // A body made only of spaces counts as empty.
                    Ui.All(dlg).OfType<TextBox>().First().Text = "  ";
                    Ui.Click(dlg, "OK");
                });
                Ui.Answer("取り込み", DialogResult.OK, seen);
                Ui.Click(panel, "📋 貼り付けて取り込み");
                // Still one item, because the refused import added nothing.
                Assert.Single(Store(form).Items);
                Assert.Contains("本文が空だった", seen.Single());
            }
            finally { Ui.Close(form); }
        }

        // 19. ホイールはネタ帳のタイル一覧を回す
        [Fact]
        public void Wheel_ScrollsMemoTiles()
        {
            var form = Ui.Open();
            try
            {
                // 80 imports give more tiles than fit, so the list can scroll.
                for (int i = 0; i < 80; i++) Store(form).Import("ネタ " + i);
                var panel = OpenMemo(form);
                var tiles = Ui.Field<FlowLayoutPanel>(panel, "_listFlow");
                Assert.Equal(80, tiles.Controls.Count);
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                Cursor.Position = buffer.PointToScreen(new Point(10, 10));
                int before = tiles.AutoScrollPosition.Y;
                // Delta -120 is one notch down, and the check accepts a move of 100 to 120 pixels.
                var m = Message.Create(buffer.Handle, 0x020A, (IntPtr)(-120 << 16), IntPtr.Zero);
                Assert.True(Application.FilterMessage(ref m));
                Assert.InRange(before - tiles.AutoScrollPosition.Y, 100, 120); // 1ノッチぶん下へ
            }
            finally { Ui.Close(form); }
        }

        // 25. 🗑 ゴミ箱：元に戻す・完全に削除（画像も）・ゴミ箱を空にする・Escape で閉じる
        [Fact]
        public void Trash_RestorePurgeEmpty()
        {
            var form = Ui.Open();
            try
            {
                var store = Store(form);
                var a = store.Import("A");
                var b = store.Import("B");
                var c = store.Import("C");
                // The image is stored and its name attached to a, so purging a must remove the
                // file.
                string img = store.Images.AddBytes(Convert.FromBase64String(PngBase64()), "image/png");
                a.Images.Add(img);
                // All three go to the trash, so the button label shows 3.
                foreach (var it in new[] { a, b, c }) store.MoveToTrash(it);
                var panel = OpenMemo(form);

                bool closed = false;
                Ui.When("ゴミ箱", dlg =>
                {
                    var list = Ui.All(dlg).OfType<ListView>().Single();
                    Func<MemoItem, ListViewItem> row = m => list.Items.Cast<ListViewItem>().Single(li => li.Tag == m);
                    Assert.Equal(3, list.Items.Count);
                    // b is restored and a purged, which leaves only c for 空にする to remove.
                    row(b).Selected = true;
                    Ui.Click(dlg, "元に戻す");
                    row(a).Selected = true;
                    // Each destructive step asks for confirmation, answered Yes before the click.
                    Ui.Answer("ゴミ箱", DialogResult.Yes);
                    Ui.Click(dlg, "完全に削除");
                    Assert.Single(list.Items);
                    Ui.Answer("ゴミ箱", DialogResult.Yes);
                    Ui.Click(dlg, "ゴミ箱を空にする");
                    Assert.Empty(list.Items);
                    Ui.DialogKey(dlg, Keys.Escape);
                    closed = true;
                });
                Ui.Click(panel, "🗑 ゴミ箱 (3)");
                Assert.True(closed);
                // Only b is back in Items, with its Trashed flag cleared.
                Assert.Equal(new[] { b }, store.Items);
                Assert.False(b.Trashed);
                // The image file of the purged item is gone from disk.
                Assert.False(File.Exists(store.ImagePath(img)));
            }
            finally { Ui.Close(form); }
        }

        // 28. 拡張機能からの受信：文字・URL・画像で1件、append-image で最後のネタに画像を足す
        [Fact]
        public void Receiver_AddsMemoWithImage_ThenAppendsImage()
        {
            var form = Ui.Open();
            try
            {
                string png = PngBase64();
                // No Origin header is sent, so the origin check passes.
                var r = Post("{\"text\":\"青い空\",\"url\":\"https://example.com/p\",\"image\":\"" + png + "\",\"imageType\":\"image/png\"}");
                Assert.Equal(200, r.Key);
                var item = Store(form).Items.Single();
                Assert.Equal("青い空", item.Text);
                Assert.Equal("https://example.com/p", item.Url);
                Assert.True(File.Exists(Store(form).ImagePath(item.Images.Single())));
                Assert.True(Ui.Field<MemoPanel>(form, "_memoPanel").Visible); // 既定は前面に出してネタ帳を見せる

                // append-image adds to the existing memo. The declared type image/jpeg gives a
                // stored name ending in .jpg even though the bytes are PNG.
                r = Post("{\"mode\":\"append-image\",\"image\":\"" + png + "\",\"imageType\":\"image/jpeg\"}");
                Assert.Equal(200, r.Key);
                Assert.Single(Store(form).Items);
                Assert.EndsWith(".jpg", item.Images[1]);

                // A body that fails to parse gets 400.
                r = Post("not json");
                Assert.Equal(400, r.Key);
            }
            finally { Ui.Close(form); }
        }

        // 受信で断る場合：読めない画像・足す先のない append-image・空。何も入らない。裏で受けるときは表示を変えない
        [Fact]
        public void Receiver_RefusalsAndBackgroundMode()
        {
            var form = Ui.Open();
            try
            {
                // %%% is not valid base64, so the image is refused.
                Assert.Equal("画像を読み取れませんでした", Post("{\"text\":\"x\",\"image\":\"%%%\"}").Value);
                // The store is still empty, so append-image has nothing to add to.
                Assert.Equal("追加先のネタがありません", Post("{\"mode\":\"append-image\",\"image\":\"" + PngBase64() + "\"}").Value);
                // A URL with no text and no image counts as nothing to send.
                Assert.Equal("送るものがありません", Post("{\"url\":\"https://example.com/\"}").Value);
                Assert.Equal("拡張機能からでないので受け取りません", Post("{\"text\":\"x\"}", "https://example.com").Value);
                Assert.Empty(Store(form).Items);
                // None of the refused requests created the image directory.
                Assert.False(Directory.Exists(Store(form).ImageDir));

                Ui.Field<MemoPanel>(form, "_memoPanel").OnReceive = MemoPanel.ReceiveAction.Background;
                Assert.Equal(200, Post("{\"text\":\"裏で\"}", "chrome-extension://abcdefgh").Key);
                Assert.Single(Store(form).Items);
                Assert.Equal("表情", Ui.Field<TreeView>(form, "_tree").SelectedNode.Text);
                // The new item shows up once the memo is opened afterwards.
                Assert.Equal("裏で", Tiles(OpenMemo(form)).Single().Text);
            }
            finally { Ui.Close(form); }
        }

        // 18. 🎲 ガチャ：引いた回数が最も少ないものから引き、数える
        [Fact]
        public void Gacha_DrawsLeastDrawn_AndCounts()
        {
            var form = Ui.Open();
            try
            {
                var store = Store(form);
                var items = new[] { "a", "b", "c" }.Select(t => store.Import(t)).ToArray();
                // a and c have each been drawn once and b never, so b is the only least-drawn
                // item.
                items[0].DrawCount = items[2].DrawCount = 1;
                var panel = OpenMemo(form);
                Ui.Click(panel, "🎲 ガチャ");
                Assert.Same(items[1], Current(panel));
                Assert.Equal(1, items[1].DrawCount);
                // 未評価 counts items never drawn, and after b's draw that is 0.
                Assert.Equal("全 3 件 ／ 未評価 0 件", Ui.Field<Label>(panel, "_lblCount").Text);
            }
            finally { Ui.Close(form); }
        }

        // 19. 一覧：並べ替え・タグ・キーワード・未評価のみ・画像あり・解除・タイルの大きさ・件数
        [Fact]
        public void List_SortFilterAndTileSize()
        {
            var form = Ui.Open();
            try
            {
                var store = Store(form);
                // AddedAt is set by hand so the order is fixed: a is oldest and c newest.
                var a = store.Import("海の絵"); a.AddedAt = "2026-01-01 00:00:00"; a.SetTagText("風景");
                var b = store.Import("山の絵"); b.AddedAt = "2026-01-02 00:00:00"; b.DrawCount = 2; b.SetTagText("風景");
                var c = store.Import("猫"); c.AddedAt = "2026-01-03 00:00:00"; c.Images.Add("x.png"); c.DrawCount = 1;
                var panel = OpenMemo(form);
                // The default sort is newest first: c, b, a.
                Assert.Equal(new[] { c, b, a }, Tiles(panel));
                Ui.Field<ComboBox>(panel, "_cmbSort").SelectedIndex = 1;
                // Index 1 sorts oldest first.
                Assert.Equal(new[] { a, b, c }, Tiles(panel));
                Ui.Field<ComboBox>(panel, "_cmbSort").SelectedIndex = 2;
                // Index 2 sorts by draw count ascending: a has 0, c has 1, b has 2.
                Assert.Equal(new[] { a, c, b }, Tiles(panel));

                Ui.Field<ComboBox>(panel, "_cmbTagFilter").SelectedItem = "風景";
                Assert.Equal(new[] { a, b }, Tiles(panel));
                // Tag 風景 keeps a and b. Of those only a has never been drawn, so 未評価 is 1.
                Assert.Equal("表示 2 件 ／ 全 3 件 ／ 未評価 1 件", Ui.Field<Label>(panel, "_lblCount").Text);
                var filter = Ui.Field<TextBox>(panel, "_txtFilter");
                filter.Text = "山";
                Ui.Key(filter, Keys.Return);
                Assert.Equal(new[] { b }, Tiles(panel));
                Ui.Click(panel, "解除");
                Ui.Field<CheckBox>(panel, "_chkUnseen").Checked = true;
                // The unseen filter keeps only a, the item with draw count 0.
                Assert.Equal(new[] { a }, Tiles(panel));
                Ui.Click(panel, "解除");
                Ui.Field<CheckBox>(panel, "_chkHasImg").Checked = true;
                // Only c has an image.
                Assert.Equal(new[] { c }, Tiles(panel));

                Ui.Field<ComboBox>(panel, "_cmbTile").SelectedIndex = 0;
                // Tile index 0 gives a width of 84.
                Assert.Equal(84, Ui.Field<FlowLayoutPanel>(panel, "_listFlow").Controls[0].Width);
            }
            finally { Ui.Close(form); }
        }

        // 20. タイルを選ぶと詳細。編集で ● 未保存、💾 保存 で保存しました。未保存のまま離れると尋ねる
        [Fact]
        public void Detail_EditSaveAndLeaveAsks()
        {
            var form = Ui.Open();
            try
            {
                var store = Store(form);
                var a = store.Import("海");
                var b = store.Import("山");
                var panel = OpenMemo(form);
                Pick(panel, a);
                var text = Ui.Field<TextBox>(panel, "_txtText");
                var dirty = Ui.Field<Label>(panel, "_lblDirty");
                Assert.Equal("海", text.Text);
                text.Text = "青い海";
                // Text split at the ideographic comma and the space gives the two tags 夏 and 青.
                Ui.Field<TextBox>(panel, "_txtTags").Text = "夏、 青";
                Assert.Equal("● 未保存", dirty.Text);
                Ui.Click(panel, "💾 保存");
                Assert.Equal("保存しました", dirty.Text);
                // A fresh MemoStore on BaseDir reads the file, showing the save reached disk.
                Assert.Equal(new[] { "夏", "青" }, new MemoStore(Ui.BaseDir).Items[0].Tags);

                text.Text = "深い海";
                // Yes to the leave prompt saves the pending edit to a before b becomes current.
                Ui.Answer("ネタ帳", DialogResult.Yes);
                Pick(panel, b);
                Assert.Same(b, Current(panel));
                Assert.Equal("深い海", a.Text);
            }
            finally { Ui.Close(form); }
        }

        // 21. 画像：クリップボードのファイルを貼り付け、ファイルのドロップ、クリックで拡大、右クリックで削除
        [Fact]
        public void Images_PasteDropViewDelete()
        {
            var form = Ui.Open();
            try
            {
                var store = Store(form);
                var a = store.Import("絵");
                var panel = OpenMemo(form);
                Pick(panel, a);
                // The file gets a random name in the temp folder.
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                File.WriteAllBytes(file, Convert.FromBase64String(PngBase64()));
                // Mono のクリップボードは画像そのものを同じプロセスへ返さないので、ファイルの一覧で貼る
                Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { file });
                // メモの欄にいるときの Ctrl+V は文字の貼り付けで、画像は足さない。ツリーにいるときは画像を足す
                Ui.Field<TextBox>(panel, "_txtComment").Focus();
                Ui.Key(form, Keys.Control | Keys.V);
                Assert.Empty(a.Images);
                Ui.Field<TreeView>(form, "_tree").Focus();
                Ui.Key(form, Keys.Control | Keys.V);
                Assert.Single(a.Images);
                // The button adds the same file as a second image, and the drop below adds a
                // third.
                Ui.Click(panel, "＋ 画像を貼り付け");
                var flow = Ui.Field<FlowLayoutPanel>(panel, "_imgFlow");
                Ui.Raise(flow, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal(3, a.Images.Count);
                var thumbs = flow.Controls.OfType<PictureBox>().ToArray();
                Assert.Equal(3, thumbs.Length);

                // A left mouse-up on the second thumbnail opens a viewer titled with that image's
                // name.
                Ui.Raise(thumbs[1], "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));
                Ui.Pump();
                var viewer = Application.OpenForms.Cast<Form>().Single(f => f.Text == "画像 - " + a.Images[1]);
                viewer.Close();

                // The path is taken before deleting, while the name is still in Images.
                string gone = store.ImagePath(a.Images[0]);
                Ui.Answer("確認", DialogResult.Yes);
                // A right mouse-up asks for confirmation, then removes the first image and its
                // file.
                Ui.Raise(thumbs[0], "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 2, 2, 0));
                Assert.Equal(2, a.Images.Count);
                Assert.False(File.Exists(gone));
            }
            finally { Ui.Close(form); }
        }

        // 22. 📖 登録：本文を1行・メモとURLを注記・タグ・画像を写して辞書へ。メモはゴミ箱へ。キャンセルなら残す
        [Fact]
        public void Register_ToDictionary_OrCancel()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                var store = Store(form);
                // The body has a line break followed by indentation, and the memo also has a URL
                // and a comment.
                var a = store.Import("blue sky,\n  white clouds", "https://example.com/s", "空の絵");
                a.SetTagText("空");
                a.Images.Add(store.Images.AddBytes(Convert.FromBase64String(PngBase64()), "image/png"));
                var b = store.Import("keep me");
                var panel = OpenMemo(form);
                Pick(panel, a);
                string prompt = null, note = null;
                Ui.When("ネタ帳から辞書に登録", dlg =>
                {
                    var boxes = Ui.All(dlg).OfType<TextBox>().ToList();
                    prompt = boxes[1].Text; note = boxes[2].Text;
                    boxes[0].Text = "青空";
                    Ui.All(dlg).OfType<ComboBox>().First().SelectedIndex = 1;
                    Ui.Click(dlg, "OK");
                });
                Ui.Click(panel, "📖 登録");
                // The line break and its indentation become a single space in the one-line prompt.
                Assert.Equal("blue sky, white clouds", prompt);
                // The note is the comment, then the URL on the next line.
                Assert.Equal("空の絵\r\nhttps://example.com/s", note);
                var entry = Ui.Saved(form).Categories[1].Entries.Last();
                Assert.Equal("青空", entry.Label);
                Assert.Equal(new[] { "空" }, entry.Tags);
                string dictImages = Path.Combine(Path.GetDirectoryName(Ui.Field<string>(form, "_dictPath")), "dict_images");
                // The image is copied into dict_images beside the dictionary file.
                Assert.True(File.Exists(Path.Combine(dictImages, entry.Images.Single())));
                // The registered memo is moved to the trash.
                Assert.True(a.Trashed);

                Pick(panel, b);
                Ui.When("ネタ帳から辞書に登録", dlg => Ui.Click(dlg, "キャンセル"));
                Ui.Click(panel, "📖 登録");
                Assert.False(b.Trashed);
                // Cancel leaves 髪 at four entries: the three original words plus 青空.
                Assert.Equal(4, Ui.Saved(form).Categories[1].Entries.Count);
            }
            finally { Ui.Close(form); }
        }

        // 23. ▶ 送る で本文をバッファへ足す / 24. 🗑 破棄 でゴミ箱へ、残りから引き直す
        [Fact]
        public void SendToBuffer_ThenDiscard()
        {
            var form = Ui.Open();
            try
            {
                var store = Store(form);
                var a = store.Import("1girl");
                var b = store.Import("sunset");
                var panel = OpenMemo(form);
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                buffer.Text = "masterpiece";
                Pick(panel, a);
                Ui.Click(panel, "▶ 送る");
                // The body is added on a new line after the existing buffer text.
                Assert.Equal("masterpiece\r\n1girl", buffer.Text);
                Ui.Click(panel, "🗑 破棄");
                Assert.True(a.Trashed);
                // After the discard, the next current item is drawn from what is left, which is
                // only b.
                Assert.Same(b, Current(panel));
                Assert.Equal(new[] { b }, Tiles(panel));
            }
            finally { Ui.Close(form); }
        }

        // 26. URL 開く：http/https 以外は断る
        [Fact]
        public void OpenUrl_RefusesOtherSchemes()
        {
            var form = Ui.Open();
            try
            {
                // The URL uses the file scheme.
                var a = Store(form).Import("x", "file:///etc/passwd");
                var panel = OpenMemo(form);
                Pick(panel, a);
                var seen = new List<string>();
                Ui.Answer("URLを開く", DialogResult.OK, seen);
                Ui.Click(panel, "開く");
                // A message box with the refusal appears instead of anything being opened.
                Assert.Equal("http:// または https:// で始まるURLのみ開けます。", seen.Single());
            }
            finally { Ui.Close(form); }
        }

        // 27. 受信ボタンのメニュー：受け取り方を選ぶ、promptdict: の登録と解除
        [Fact]
        public void ReceiveMenu_ModesAndUrlScheme()
        {
            var form = Ui.Open();
            try
            {
                var panel = OpenMemo(form);
                var items = Ui.Field<ToolStripMenuItem[]>(panel, "_mnuReceiveItems");
                // Item 1 selects ShowBehind, and the button text changes to match.
                items[1].PerformClick();
                Assert.Equal(MemoPanel.ReceiveAction.ShowBehind, panel.OnReceive);
                Assert.Equal("受信でネタ帳表示", Ui.Field<Button>(panel, "_btnReceive").Text);

                var auto = Ui.Field<ToolStripMenuItem>(panel, "_mnuAutoLaunch");
                // Checking the item writes the promptdict handler under the current user's
                // Software\Classes key, whose open command ends with the quoted %1 argument.
                auto.PerformClick();
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\promptdict\shell\open\command"))
                    Assert.EndsWith("\" \"%1\"", (string)k.GetValue(""));
                Assert.True(auto.Checked);
                // Unchecking it removes the whole promptdict key.
                auto.PerformClick();
                Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\promptdict"));
                Assert.False(auto.Checked);
            }
            finally { Ui.Close(form); }
        }
    }
}

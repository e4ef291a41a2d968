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
            tree.SelectedNode = tree.Nodes[0];
            Ui.Pump();
            return Ui.Field<MemoPanel>(form, "_memoPanel");
        }

        private static MemoStore Store(PromptDictForm form) => Ui.Field<MemoStore>(form, "_memo");

        // 受信口へ POST する（返事を待つ間も画面側を回す）
        internal static KeyValuePair<int, string> Post(string json)
        {
            var t = Task.Run(async () =>
            {
                using (var http = new HttpClient())
                {
                    var r = await http.PostAsync("http://127.0.0.1:" + MemoReceiver.PORT + "/",
                        new StringContent(json, Encoding.UTF8, "application/json"));
                    return new KeyValuePair<int, string>((int)r.StatusCode, await r.Content.ReadAsStringAsync());
                }
            });
            Ui.WaitFor(() => t.IsCompleted);
            return t.Result;
        }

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
                Clipboard.SetText("夕焼けの海\nwide shot");
                Ui.When("貼り付けて取り込み", dlg =>
                {
                    var boxes = Ui.All(dlg).OfType<TextBox>().ToList();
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
                    Ui.All(dlg).OfType<TextBox>().First().Text = "  ";
                    Ui.Click(dlg, "OK");
                });
                Ui.Answer("取り込み", DialogResult.OK, seen);
                Ui.Click(panel, "📋 貼り付けて取り込み");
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
                for (int i = 0; i < 80; i++) Store(form).Import("ネタ " + i);
                var panel = OpenMemo(form);
                var tiles = Ui.Field<FlowLayoutPanel>(panel, "_listFlow");
                Assert.Equal(80, tiles.Controls.Count);
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                Cursor.Position = buffer.PointToScreen(new Point(10, 10));
                int before = tiles.AutoScrollPosition.Y;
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
                string img = store.Images.AddBytes(Convert.FromBase64String(PngBase64()), "image/png");
                a.Images.Add(img);
                foreach (var it in new[] { a, b, c }) store.MoveToTrash(it);
                var panel = OpenMemo(form);

                bool closed = false;
                Ui.When("ゴミ箱", dlg =>
                {
                    var list = Ui.All(dlg).OfType<ListView>().Single();
                    Func<MemoItem, ListViewItem> row = m => list.Items.Cast<ListViewItem>().Single(li => li.Tag == m);
                    Assert.Equal(3, list.Items.Count);
                    row(b).Selected = true;
                    Ui.Click(dlg, "元に戻す");
                    row(a).Selected = true;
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
                Assert.Equal(new[] { b }, store.Items);
                Assert.False(b.Trashed);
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
                var r = Post("{\"text\":\"青い空\",\"url\":\"https://example.com/p\",\"image\":\"" + png + "\",\"imageType\":\"image/png\"}");
                Assert.Equal(200, r.Key);
                var item = Store(form).Items.Single();
                Assert.Equal("青い空", item.Text);
                Assert.Equal("https://example.com/p", item.Url);
                Assert.True(File.Exists(Store(form).ImagePath(item.Images.Single())));
                Assert.True(Ui.Field<MemoPanel>(form, "_memoPanel").Visible); // 既定は前面に出してネタ帳を見せる

                r = Post("{\"mode\":\"append-image\",\"image\":\"" + png + "\",\"imageType\":\"image/jpeg\"}");
                Assert.Equal(200, r.Key);
                Assert.Single(Store(form).Items);
                Assert.EndsWith(".jpg", item.Images[1]);

                r = Post("not json");
                Assert.Equal(400, r.Key);
            }
            finally { Ui.Close(form); }
        }
    }
}

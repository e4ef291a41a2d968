/*
 * UI tests for the dictionary window, each driving a PromptDictForm through the Ui helpers. The
 * helpers open the form on given dictionary JSON, reach private controls by field name, and
 * simulate clicks, keys and raised events. Replies to dialogs and message boxes are registered
 * with Ui.When or Ui.Answer before the step that opens them. Results are read back through
 * Ui.Saved. Each test closes its form in finally. The launch test calls the program's private Main
 * by reflection. The settings test opens a second form with keepSettings to check values carried
 * over.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace PromptDictionary.Tests
{
    /// <summary>
    /// Several tests use files in Ui.BaseDir, namely dictionary.json and dict_window.json, which
    /// the launch test deletes and the settings test reads.
    /// </summary>
    public class MainWindowTests
    {
        /// <summary>
        /// Builds dictionary JSON with one category of the given number of words, labelled 語0, 語1 …
        /// with values w0, w1 …, in comma mode after. Dict(300) gives a list tall enough to scroll.
        /// </summary>
        private static string Dict(int words) =>
            "{\"Categories\":[{\"Name\":\"多い\",\"Entries\":[" +
            string.Join(",", Enumerable.Range(0, words).Select(i => "{\"Label\":\"語" + i + "\",\"Value\":\"w" + i + "\"}")) +
            "]}],\"CommaMode\":\"after\"}";

        // 1. promptdict: の起動URLで始めると既定の辞書。辞書が無ければ 表情 の3語
        [Fact]
        public void Start_WithLaunchUrl_OpensDefaultDictionaryWithSeedCategory()
        {
            // Removing both files makes Main start with no saved dictionary and no window
            // settings, which is the case that yields the seed category checked below.
            File.Delete(Path.Combine(Ui.BaseDir, "dictionary.json"));
            File.Delete(Path.Combine(Ui.BaseDir, "dict_window.json"));
            string path = null, cat = null;
            string[] words = null;
            // The form's state is read inside the handler because Main does not return until the
            // form has closed.
            Ui.When(f => f is PromptDictForm, f =>
            {
                path = Ui.Field<string>(f, "_dictPath");
                cat = Ui.Field<TreeView>(f, "_tree").SelectedNode.Text;
                words = Ui.All(Ui.Field<FlowLayoutPanel>(f, "_wordPanel")).OfType<Button>().Select(b => b.Text).ToArray();
                f.Close(); // Application.Run が自分で抜ける
            });
            // Main is private and static, so it is found by reflection on the form's assembly. The
            // argument is a promptdict: launch URL.
            var main = typeof(PromptDictForm).Assembly.GetType("PromptDictionary.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            main.Invoke(null, new object[] { new[] { "promptdict:open" } });

            Assert.Equal(Path.Combine(Ui.BaseDir, "dictionary.json"), path);
            Assert.Equal("表情", cat);
            Assert.Equal(new[] { "笑顔", "照れ", "目を閉じる" }, words);

            // 読めない辞書は知らせて見本で始め、最初の保存の前に .bak として残す
            var seen = new List<string>();
            // The reply to the expected warning is registered before opening, and seen collects
            // its text so the message can be checked.
            Ui.Answer("辞書", DialogResult.OK, seen);
            var form = Ui.Open("{ broken");
            try
            {
                Assert.StartsWith("辞書ファイルを読めなかった", seen.Single());
                // Index 2 is none, as the comma test shows. The change is saved, and that first
                // save is when the unreadable file is kept as a .bak.
                Ui.Field<ComboBox>(form, "_cmbComma").SelectedIndex = 2;
                Assert.Equal("none", Ui.Saved(form).CommaMode);
                string dir = Path.GetDirectoryName(Ui.Field<string>(form, "_dictPath"));
                // Single shows exactly one backup was written, and its text is the broken content
                // unchanged.
                Assert.Equal("{ broken", File.ReadAllText(Directory.GetFiles(dir, "dictionary.json.*.bak").Single()));
            }
            finally { Ui.Close(form); }
        }

        // 16. ホイールはフォームのどこでも単語一覧を回す。検索候補の上では回さない
        [Fact]
        public void Wheel_ScrollsWordList_ButNotOverSearchSuggestions()
        {
            var form = Ui.Open(Dict(300));
            try
            {
                var scroll = Ui.Field<Panel>(form, "_wordScroll");
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                // The cursor sits over the buffer, not the word list, to show that the wheel is
                // routed to the list from elsewhere on the form.
                Cursor.Position = buffer.PointToScreen(new Point(10, 10));
                // The wheel delta is in the high 16 bits of wParam. -240 is two notches down at
                // 120 per notch, and the list is expected to move 240 pixels.
                var m = Message.Create(buffer.Handle, 0x020A, (IntPtr)(-240 << 16), IntPtr.Zero);
                // FilterMessage returns true when a message filter handled the message, here by
                // scrolling the word list.
                Assert.True(Application.FilterMessage(ref m));
                Assert.Equal(240, -scroll.AutoScrollPosition.Y);

                var search = Ui.Field<TextBox>(form, "_txtSearch");
                search.Text = "語1";
                var list = Ui.Field<Panel>(form, "_searchResultPanel");
                Assert.True(list.Visible);
                // With the cursor over the open suggestions, the filter declines the message and
                // the position stays at 240.
                Cursor.Position = list.PointToScreen(new Point(5, 5));
                m = Message.Create(buffer.Handle, 0x020A, (IntPtr)(-120 << 16), IntPtr.Zero);
                Assert.False(Application.FilterMessage(ref m));
                Assert.Equal(240, -scroll.AutoScrollPosition.Y);
            }
            finally { Ui.Close(form); }
        }

        // 12. ▶ 送信：SDWF が聞いていれば枠で送って空にする。いなければクリップボードへ
        [Fact]
        public void Send_ToListeningSdwf_ElseToClipboard()
        {
            var form = Ui.Open();
            try
            {
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                var send = Ui.Field<Button>(form, "_btnSend");
                // 聞いている者がいなければクリップボードへ
                buffer.Text = "masterpiece, 夕焼け";
                // Ctrl+Enter sends the same way the button does further down.
                Ui.Key(form, Keys.Control | Keys.Return);
                // WaitFor polls until the buffer empties instead of asserting at once.
                Ui.WaitFor(() => buffer.Text == "");
                Assert.Equal("📋 コピーしました", send.Text);
                Assert.Equal("masterpiece, 夕焼け", Clipboard.GetText());

                // 127.0.0.1:51888 で聞いていれば "SDWD" ＋ 長さ ＋ UTF-8 本文
                var sdwf = new TcpListener(IPAddress.Loopback, 51888);
                sdwf.Start();
                string got = null;
                // The reader takes a 4-byte ASCII tag, then a little-endian 32-bit length, then
                // that many UTF-8 bytes. For 1girl, smile the length is 12.
                var reader = new System.Threading.Thread(() =>
                {
                    using (var c = sdwf.AcceptTcpClient())
                    using (var r = new BinaryReader(c.GetStream()))
                        got = Encoding.ASCII.GetString(r.ReadBytes(4)) + "|" + Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                });
                reader.Start();
                buffer.Text = "1girl, smile";
                send.PerformClick();
                // Waiting on both the received text and the cleared buffer avoids asserting before
                // either side has finished.
                Ui.WaitFor(() => got != null && buffer.Text == "");
                // Stop frees port 51888 for later tests.
                sdwf.Stop();
                Assert.Equal("SDWD|1girl, smile", got);
                Assert.Equal("", buffer.Text);
                Assert.Equal("✔ SDWFへ送信", send.Text);
            }
            finally { Ui.Close(form); }
        }

        // 2. 分類を選ぶとその語がボタンで出て、押すとプロンプトがバッファへ
        [Fact]
        public void PickCategory_ClickWord_AddsPrompt()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                Ui.Select(form, "髪");
                Assert.Equal(new[] { "赤髪", "青髪", "長髪" }, Ui.Words(form));
                Ui.Click(form, "青髪");
                // The prompt of 青髪 is added with a trailing comma and space.
                Assert.Equal("blue hair, ", Ui.Field<TextBox>(form, "_txtBuffer").Text);
            }
            finally { Ui.Close(form); }
        }

        // 3. カンマの付け方（後ろ・前・付けない）と、辞書への保存
        [Fact]
        public void CommaModes_JoinWords_AndAreSaved()
        {
            var form = Ui.Open();
            try
            {
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                var comma = Ui.Field<ComboBox>(form, "_cmbComma");
                var got = new List<string>();
                // Indices 1, 2 and 0 map to before, none and after, as the expected strings show.
                // Ending on 0 leaves the form in the after mode.
                foreach (int mode in new[] { 1, 2, 0 })
                {
                    comma.SelectedIndex = mode;
                    // The buffer is cleared each round, so the two clicks produce all of its text.
                    buffer.Clear();
                    Ui.Click(form, "笑顔");
                    Ui.Click(form, "照れ");
                    // Saved reads back the stored CommaMode, showing that each change is written
                    // at once.
                    got.Add(buffer.Text + "|" + Ui.Saved(form).CommaMode);
                }
                Assert.Equal(new[] { "smile , blush|before", "smile blush|none", "smile, blush, |after" }, got);
            }
            finally { Ui.Close(form); }
        }

        // 4. 検索：表示名かプロンプトで候補、↓ と Enter でバッファへ、Escape で閉じる
        [Fact]
        public void Search_PickWithKeys_EscapeCloses()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                var search = Ui.Field<TextBox>(form, "_txtSearch");
                var list = Ui.Field<ListBox>(form, "_lstSearchResult");
                var panel = Ui.Field<Panel>(form, "_searchResultPanel");
                // hair matches the three 髪 words through their prompts. Each row shows the label,
                // the prompt in brackets and the category.
                search.Text = "hair";
                Assert.Equal(3, list.Items.Count);
                Assert.Equal("赤髪  [red hair]  カテゴリ：髪", list.Items[0].ToString());
                // Down moves to the second suggestion, 青髪. Return adds its prompt and hides the
                // panel.
                Ui.Key(search, Keys.Down);
                Ui.Key(search, Keys.Return);
                Assert.Equal("blue hair, ", Ui.Field<TextBox>(form, "_txtBuffer").Text);
                Assert.False(panel.Visible);

                // 照 matches only the label 照れ, showing that labels are searched as well as
                // prompts.
                search.Text = "照";
                Assert.True(panel.Visible);
                Assert.Single(list.Items);
                Ui.Key(search, Keys.Escape);
                Assert.False(panel.Visible);
            }
            finally { Ui.Close(form); }
        }

        // 5. Ctrl+D → 単語追加。続けて追加で次の窓、OK で終わり。分類・タグも入る
        [Fact]
        public void AddWord_ContinueThenOk()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                Action<Form, string, string, string> fill = (dlg, label, value, button) =>
                {
                    var boxes = Ui.All(dlg).OfType<TextBox>().ToList(); // 表示名・プロンプト・メモ・タグ
                    // boxes[3] is the tags box. The text 新, 顔 is split at the comma and trimmed
                    // into two tags.
                    boxes[0].Text = label; boxes[1].Text = value; boxes[3].Text = "新, 顔";
                    Ui.All(dlg).OfType<ComboBox>().First().SelectedIndex = 1; // 分類＝髪
                    Ui.Click(dlg, button);
                };
                // 続けて追加 opens a fresh 単語追加 dialog, so the handler for that second dialog is
                // registered inside the first, before its button is pressed.
                Ui.When("単語追加", dlg =>
                {
                    Ui.When("単語追加", d2 => fill(d2, "金髪", "blonde hair", "OK"));
                    fill(dlg, "銀髪", "silver hair", "続けて追加");
                });
                Ui.Key(form, Keys.Control | Keys.D);
                var hair = Ui.Saved(form).Categories[1].Entries;
                // Both new words follow the three existing 髪 entries, in the order they were
                // added.
                Assert.Equal(new[] { "赤髪", "青髪", "長髪", "銀髪", "金髪" }, hair.Select(e => e.Label));
                Assert.Equal(new[] { "新", "顔" }, hair[4].Tags);
            }
            finally { Ui.Close(form); }
        }

        // 単語の窓：空の表示名は断る。同じプロンプトがあれば一度止め、もう一度で登録
        [Fact]
        public void AddWord_EmptyRefused_DuplicateStopsOnce()
        {
            var form = Ui.Open();
            try
            {
                var seen = new List<string>();
                string header = null;
                // 押すたびに窓の処理へ戻す（断ったのに閉じてしまうと、次の手が届かない）
                Ui.When("単語追加", dlg =>
                {
                    var boxes = Ui.All(dlg).OfType<TextBox>().ToList();
                    // Only the prompt is filled, so the first OK is refused with a message box.
                    boxes[1].Text = "smile, open mouth";
                    Ui.Answer("", DialogResult.OK, seen);
                    Ui.Click(dlg, "OK");
                    // f == dlg matches the same dialog instance by reference, so each step runs
                    // once control is back in that still-open dialog.
                    Ui.When(f => f == dlg, d1 =>
                    {
                        boxes[0].Text = "笑う";
                        Ui.Click(dlg, "OK");
                        Ui.When(f => f == dlg, d2 =>
                        {
                            // The warning lists the existing entry 笑顔 with prompt smile against
                            // the new prompt smile, open mouth. Its first row is read before the
                            // second OK.
                            header = Ui.All(dlg).OfType<ListBox>().Single().Items[0].ToString();
                            Ui.Click(dlg, "OK");
                        });
                    });
                });
                Ui.Click(form, "＋ 単語追加");
                Assert.Equal("表示名とプロンプトを両方入力してください。", seen.Single());
                Assert.Equal("笑顔  [smile]  カテゴリ：表情", header);
                // Index 3 comes after the three seed words, showing that the second OK registers
                // the entry despite the warning.
                Assert.Equal("smile, open mouth", Ui.Saved(form).Categories[0].Entries[3].Value);
            }
            finally { Ui.Close(form); }
        }

        // 6. ✏ 編集：× で消す、クリックで編集（分類の移動）、ドラッグで並べ替え、分類の追加・名称変更・削除
        [Fact]
        public void EditMode_WordsAndCategoryBar()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                // In edit mode each word is a Panel whose Tag is its DictEntry, holding a Label
                // and one Button.
                Ui.Click(form, "✏ 編集");
                var words = Ui.Field<FlowLayoutPanel>(form, "_wordPanel");
                Func<string, Panel> panelOf = label => Ui.All(words).OfType<Panel>().First(p => (p.Tag as DictEntry)?.Label == label);
                // Pressing that button on 照れ's panel deletes 照れ.
                panelOf("照れ").Controls.OfType<Button>().Single().PerformClick();
                Ui.When("単語編集", dlg =>
                {
                    Ui.All(dlg).OfType<TextBox>().First().Text = "笑顔2";
                    Ui.All(dlg).OfType<ComboBox>().First().SelectedIndex = 1;
                    Ui.Click(dlg, "OK");
                });
                // クリックと同じ順（押す・放す・クリック）で起こす。押しただけではドラッグを始めない
                var smile = panelOf("笑顔").Controls.OfType<Label>().Single();
                // Down and up at the same point with no move between leave no drag started, so the
                // click that follows opens the edit dialog.
                Ui.Raise(smile, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Ui.Raise(smile, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Ui.Raise(smile, "OnClick", EventArgs.Empty);
                var saved = Ui.Saved(form);
                // 表情 is now empty: 照れ was deleted, and 笑顔 was renamed 笑顔2 and moved to 髪 after the
                // three hair words.
                Assert.Empty(saved.Categories[0].Entries);
                Assert.Equal("笑顔2", saved.Categories[1].Entries[3].Label);

                Ui.Select(form, "髪");
                // The drag source is set straight into the field, and the drop on 赤髪 puts 長髪 in
                // front of it.
                Ui.SetField(form, "_dragEntry", panelOf("長髪").Tag);
                Ui.Raise(panelOf("赤髪"), "OnDragDrop", new DragEventArgs(null, 0, 0, 0, DragDropEffects.Move, DragDropEffects.Move));
                Assert.Equal(new[] { "長髪", "赤髪", "青髪", "笑顔2" }, Ui.Saved(form).Categories[1].Entries.Select(e => e.Label));

                Ui.When("分類追加", dlg => { Ui.All(dlg).OfType<TextBox>().Single().Text = "服"; Ui.Click(dlg, "OK"); });
                Ui.Click(form, "+ 分類追加");
                Ui.When("名称変更", dlg => { Ui.All(dlg).OfType<TextBox>().Single().Text = "衣装"; Ui.Click(dlg, "OK"); });
                Ui.Click(form, "✏ 名称変更");
                // The rename applies to the newly added 服, which is the selected category at that
                // point.
                Assert.Equal(new[] { "表情", "髪", "衣装" }, Ui.Saved(form).Categories.Select(c => c.Name));
                // Yes answers the confirmation, so the selected category 衣装 is deleted.
                Ui.Answer("確認", DialogResult.Yes);
                Ui.Click(form, "× 分類削除");
                Assert.Equal(new[] { "表情", "髪" }, Ui.Saved(form).Categories.Select(c => c.Name));
            }
            finally { Ui.Close(form); }
        }

        // 7. ツリーで分類を別の分類の上へドラッグすると並びが変わって保存される
        [Fact]
        public void TreeDrag_ReordersCategories()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                var tree = Ui.Field<TreeView>(form, "_tree");
                var face = tree.Nodes.Cast<TreeNode>().First(n => n.Text == "表情");
                Ui.SetField(form, "_dragNode", tree.Nodes.Cast<TreeNode>().First(n => n.Text == "髪"));
                // The drop point is 4 pixels inside the 表情 node, converted to screen coordinates
                // because DragEventArgs carries screen positions.
                var at = tree.PointToScreen(new Point(face.Bounds.X + 4, face.Bounds.Y + 4));
                Ui.Raise(tree, "OnDragDrop", new DragEventArgs(null, 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.Move));
                Assert.Equal(new[] { "髪", "表情" }, Ui.Saved(form).Categories.Select(c => c.Name));
                // The moved category stays selected after the reorder.
                Assert.Equal("髪", tree.SelectedNode.Text);
            }
            finally { Ui.Close(form); }
        }

        // 8. 単語の右クリック → 見るだけの窓（閉じるだけ）
        [Fact]
        public void RightClickWord_ShowsReadOnlyView()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                Ui.Select(form, "髪");
                // Both flags start opposite to the expected values, so a dialog that never opened
                // fails the asserts.
                bool readOnly = false, okEnabled = true;
                Ui.When("単語の内容", dlg =>
                {
                    readOnly = Ui.All(dlg).OfType<TextBox>().All(t => t.ReadOnly);
                    okEnabled = Ui.Find<Button>(dlg, "OK").Enabled;
                    Ui.Click(dlg, "閉じる");
                });
                // A right-button mouse-up on the word button opens the read-only view.
                Ui.Raise(Ui.Find<Button>(form, "青髪"), "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                Assert.True(readOnly);
                Assert.False(okEnabled);
            }
            finally { Ui.Close(form); }
        }

        // 9. 🖼 サムネイル：読める最初の見本画像のタイル、.thumb にキャッシュ、大きさを選べる
        [Fact]
        public void ThumbnailMode_ShowsFirstReadableImage()
        {
            // gone.png is never created, so the tile has to fall back to pic.png.
            var form = Ui.Open(@"{""Categories"":[{""Name"":""絵"",""Entries"":[{""Label"":""夕日"",""Value"":""sunset"",""Images"":[""gone.png"",""pic.png""]}]}]}");
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(Ui.Field<string>(form, "_dictPath")), "dict_images");
                Directory.CreateDirectory(dir);
                // A 600×300 picture scaled to a longest side of 256 keeps its 2:1 ratio, giving
                // 256×128.
                using (var bmp = new Bitmap(600, 300)) bmp.Save(Path.Combine(dir, "pic.png"));
                Ui.Field<CheckBox>(form, "_chkThumb").Checked = true;
                var pic = Ui.All(Ui.Field<FlowLayoutPanel>(form, "_wordPanel")).OfType<PictureBox>().Single();
                Assert.Equal(new Size(256, 128), pic.Image.Size);
                // The cache file is a .jpg with the same base name under .thumb.
                Assert.True(File.Exists(Path.Combine(dir, ".thumb", "pic.jpg")));
                // At the default size the tile is 116 wide. Index 3 widens it to 220.
                Assert.Equal(116, pic.Parent.Width);
                Ui.Field<ComboBox>(form, "_cmbThumbSize").SelectedIndex = 3; // 特大
                Assert.Equal(220, Ui.All(Ui.Field<FlowLayoutPanel>(form, "_wordPanel")).OfType<PictureBox>().Single().Parent.Width);
            }
            finally { Ui.Close(form); }
        }

        // 10. 🔖 横断ビュー：絞り込みなしなら確かめてから全件、タグ・キーワード・画像あり・解除・並べ替え・件数
        [Fact]
        public void CrossView_FiltersSortsAndCounts()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                Ui.Select(form, "🔖 横断ビュー");
                var count = Ui.Field<Label>(form, "_cwCount");
                // With no filter, the view offers a button for all 5 words instead of listing
                // them.
                Assert.Contains("それでも全 5 語を表示する", Ui.Words(form));
                Ui.Click(form, "それでも全 5 語を表示する");
                Assert.Equal(new[] { "笑顔", "照れ", "赤髪", "青髪", "長髪" }, Ui.Words(form));

                Ui.Field<ComboBox>(form, "_cwTag").SelectedItem = "顔";
                Ui.Field<ComboBox>(form, "_cwSort").SelectedIndex = 2; // プロンプト順
                // Tag 顔 leaves two words, and prompt order puts red hair before smile, giving 赤髪
                // then 笑顔.
                Assert.Equal(new[] { "赤髪", "笑顔" }, Ui.Words(form));
                Assert.Equal("表示 2 語 ／ 全 5 語", count.Text);

                // 解除 clears every filter, which brings the confirm button back.
                Ui.Click(Ui.Field<Panel>(form, "_crossBar"), "解除");
                Assert.Contains("それでも全 5 語を表示する", Ui.Words(form));
                var filter = Ui.Field<TextBox>(form, "_cwFilter");
                filter.Text = "空色";
                // Return applies the keyword, and only 青髪 matches 空色.
                Ui.Key(filter, Keys.Return);
                Assert.Equal(new[] { "青髪" }, Ui.Words(form));
                filter.Text = "";
                Ui.Field<CheckBox>(form, "_cwHasImg").Checked = true;
                // With the keyword emptied, the image filter alone still leaves only 青髪.
                Assert.Equal(new[] { "青髪" }, Ui.Words(form));
            }
            finally { Ui.Close(form); }
        }

        // 13. ？ と F1 でショートカット一覧。F1・OK で閉じる。単語の窓でも F1
        [Fact]
        public void ShortcutHelp_OpensAndCloses()
        {
            var form = Ui.Open();
            try
            {
                int shown = 0;
                // Each handler counts one opening and closes the list a different way: F1, then
                // OK, then Escape.
                Ui.When("ショートカット一覧", f => { shown++; Ui.Key(f, Keys.F1); });
                Ui.Click(form, "？");
                Ui.When("ショートカット一覧", f => { shown++; Ui.Click(f, "OK"); });
                Ui.Key(form, Keys.F1);
                // The help window opened from the word dialog is nested in it, so its handler is
                // registered inside the dialog's handler.
                Ui.When("単語追加", dlg =>
                {
                    Ui.When("ショートカット一覧", f => { shown++; Ui.DialogKey(f, Keys.Escape); });
                    Ui.Key(dlg, Keys.F1);
                    Ui.Click(dlg, "キャンセル");
                });
                Ui.Key(form, Keys.Control | Keys.D);
                Assert.Equal(3, shown);
                // Only the main form remains, so every help window and the word dialog closed.
                Assert.Equal(1, Application.OpenForms.Count);
            }
            finally { Ui.Close(form); }
        }

        // 14. 窓の位置・大きさ、バッファの高さ、分類欄の幅、サムネイル、文字サイズ、ネタ帳の設定が次の起動で戻る
        [Fact]
        public void WindowSettings_RestoredAtNextStart()
        {
            var form = Ui.Open();
            form.Bounds = new Rectangle(60, 40, 900, 700);
            var main = Ui.Field<SplitContainer>(form, "_mainSplit");
            // Moving the splitter 50 pixels makes the buffer height differ from its starting
            // value.
            main.SplitterDistance -= 50;
            // The buffer is the lower pane: total height minus splitter width minus splitter
            // distance.
            int bufH = main.Height - main.SplitterWidth - main.SplitterDistance;
            Ui.Field<SplitContainer>(form, "_midSplit").SplitterDistance = 210;
            Ui.Field<CheckBox>(form, "_chkThumb").Checked = true;
            // Index 2 maps to a word tile size of 160, as checked after the restart.
            Ui.Field<ComboBox>(form, "_cmbThumbSize").SelectedIndex = 2;
            Ui.Field<ComboBox>(form, "_cmbBufFont").SelectedItem = "12";
            var memo = Ui.Field<MemoPanel>(form, "_memoPanel");
            Ui.Field<ComboBox>(memo, "_cmbSort").SelectedIndex = 1;
            // Index 3 maps to a memo tile size of 220.
            Ui.Field<ComboBox>(memo, "_cmbTile").SelectedIndex = 3;
            // Menu item 2 selects the background receive action.
            Ui.Field<ToolStripMenuItem[]>(memo, "_mnuReceiveItems")[2].PerformClick();
            // Closing writes the settings that the second Open reads back with keepSettings.
            Ui.Close(form);

            form = Ui.Open(keepSettings: true);
            try
            {
                memo = Ui.Field<MemoPanel>(form, "_memoPanel");
                Assert.Equal(new Rectangle(60, 40, 900, 700), form.Bounds);
                var split = Ui.Field<SplitContainer>(form, "_mainSplit");
                // The buffer height is compared rather than the splitter distance, since BufH is
                // the kept value.
                Assert.Equal(bufH, split.Height - split.SplitterWidth - split.SplitterDistance);
                Assert.Equal(210, Ui.Field<SplitContainer>(form, "_midSplit").SplitterDistance);
                Assert.True(Ui.Field<CheckBox>(form, "_chkThumb").Checked);
                Assert.Equal(160, Ui.Field<int>(form, "_wordTileSize"));
                Assert.Equal(12f, Ui.Field<TextBox>(form, "_txtBuffer").Font.Size);
                Assert.Equal(1, memo.SortMode);
                Assert.Equal(220, memo.TileSize);
                Assert.Equal(MemoPanel.ReceiveAction.Background, memo.OnReceive);
                // 仕切りを動かさずに閉じても、バッファの高さはそのまま残る
                Ui.Close(form);
                // BufH still equals the measured height after a close with no splitter move.
                Assert.Equal(bufH, (int)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Ui.BaseDir, "dict_window.json")))["BufH"]);
            }
            finally { Ui.Close(form); }
        }

        // 15. バッファに文字が残っていると、閉じる前に尋ねる
        [Fact]
        public void Close_WithBufferText_Asks()
        {
            var form = Ui.Open();
            Ui.Field<TextBox>(form, "_txtBuffer").Text = "smile";
            // No cancels the close. Pump lets the close request be processed before the check.
            Ui.Answer("確認", DialogResult.No);
            form.Close();
            Ui.Pump();
            Assert.False(form.IsDisposed);
            // Yes lets the second close through, and the form is disposed.
            Ui.Answer("確認", DialogResult.Yes);
            form.Close();
            Ui.Pump();
            Assert.True(form.IsDisposed);
        }
    }
}

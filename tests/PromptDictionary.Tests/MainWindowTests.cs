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
    public class MainWindowTests
    {
        private static string Dict(int words) =>
            "{\"Categories\":[{\"Name\":\"多い\",\"Entries\":[" +
            string.Join(",", Enumerable.Range(0, words).Select(i => "{\"Label\":\"語" + i + "\",\"Value\":\"w" + i + "\"}")) +
            "]}],\"CommaMode\":\"after\"}";

        // 1. promptdict: の起動URLで始めると既定の辞書。辞書が無ければ 表情 の3語
        [Fact]
        public void Start_WithLaunchUrl_OpensDefaultDictionaryWithSeedCategory()
        {
            File.Delete(Path.Combine(Ui.BaseDir, "dictionary.json"));
            File.Delete(Path.Combine(Ui.BaseDir, "dict_window.json"));
            string path = null, cat = null;
            string[] words = null;
            Ui.When(f => f is PromptDictForm, f =>
            {
                path = Ui.Field<string>(f, "_dictPath");
                cat = Ui.Field<TreeView>(f, "_tree").SelectedNode.Text;
                words = Ui.All(Ui.Field<FlowLayoutPanel>(f, "_wordPanel")).OfType<Button>().Select(b => b.Text).ToArray();
                f.Close(); // Application.Run が自分で抜ける
            });
            var main = typeof(PromptDictForm).Assembly.GetType("PromptDictionary.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            main.Invoke(null, new object[] { new[] { "promptdict:open" } });

            Assert.Equal(Path.Combine(Ui.BaseDir, "dictionary.json"), path);
            Assert.Equal("表情", cat);
            Assert.Equal(new[] { "笑顔", "照れ", "目を閉じる" }, words);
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
                Cursor.Position = buffer.PointToScreen(new Point(10, 10));
                var m = Message.Create(buffer.Handle, 0x020A, (IntPtr)(-240 << 16), IntPtr.Zero);
                Assert.True(Application.FilterMessage(ref m));
                Assert.Equal(240, -scroll.AutoScrollPosition.Y);

                var search = Ui.Field<TextBox>(form, "_txtSearch");
                search.Text = "語1";
                var list = Ui.Field<Panel>(form, "_searchResultPanel");
                Assert.True(list.Visible);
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
                Ui.Key(form, Keys.Control | Keys.Return);
                Ui.WaitFor(() => buffer.Text == "");
                Assert.Equal("📋 コピーしました", send.Text);
                Assert.Equal("masterpiece, 夕焼け", Clipboard.GetText());

                // 127.0.0.1:51888 で聞いていれば "SDWD" ＋ 長さ ＋ UTF-8 本文
                var sdwf = new TcpListener(IPAddress.Loopback, 51888);
                sdwf.Start();
                string got = null;
                var reader = new System.Threading.Thread(() =>
                {
                    using (var c = sdwf.AcceptTcpClient())
                    using (var r = new BinaryReader(c.GetStream()))
                        got = Encoding.ASCII.GetString(r.ReadBytes(4)) + "|" + Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                });
                reader.Start();
                buffer.Text = "1girl, smile";
                send.PerformClick();
                Ui.WaitFor(() => got != null && buffer.Text == "");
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
                foreach (int mode in new[] { 1, 2, 0 })
                {
                    comma.SelectedIndex = mode;
                    buffer.Clear();
                    Ui.Click(form, "笑顔");
                    Ui.Click(form, "照れ");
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
                search.Text = "hair";
                Assert.Equal(3, list.Items.Count);
                Assert.Equal("赤髪  [red hair]  カテゴリ：髪", list.Items[0].ToString());
                Ui.Key(search, Keys.Down);
                Ui.Key(search, Keys.Return);
                Assert.Equal("blue hair, ", Ui.Field<TextBox>(form, "_txtBuffer").Text);
                Assert.False(panel.Visible);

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
                    boxes[0].Text = label; boxes[1].Text = value; boxes[3].Text = "新, 顔";
                    Ui.All(dlg).OfType<ComboBox>().First().SelectedIndex = 1; // 分類＝髪
                    Ui.Click(dlg, button);
                };
                Ui.When("単語追加", dlg =>
                {
                    Ui.When("単語追加", d2 => fill(d2, "金髪", "blonde hair", "OK"));
                    fill(dlg, "銀髪", "silver hair", "続けて追加");
                });
                Ui.Key(form, Keys.Control | Keys.D);
                var hair = Ui.Saved(form).Categories[1].Entries;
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
                Ui.When("単語追加", dlg =>
                {
                    var boxes = Ui.All(dlg).OfType<TextBox>().ToList();
                    boxes[1].Text = "smile, open mouth";
                    Ui.Answer("", DialogResult.OK, seen);
                    Ui.Click(dlg, "OK");
                    Assert.True(dlg.Visible);
                    boxes[0].Text = "笑う";
                    Ui.Click(dlg, "OK");
                    Assert.True(dlg.Visible);
                    header = Ui.All(dlg).OfType<ListBox>().Single().Items[0].ToString();
                    Ui.Click(dlg, "OK");
                });
                Ui.Click(form, "＋ 単語追加");
                Assert.Equal("表示名とプロンプトを両方入力してください。", seen.Single());
                Assert.Equal("笑顔  [smile]  カテゴリ：表情", header);
                Assert.Equal("smile, open mouth", Ui.Saved(form).Categories[0].Entries[3].Value);
            }
            finally { Ui.Close(form); }
        }
    }
}

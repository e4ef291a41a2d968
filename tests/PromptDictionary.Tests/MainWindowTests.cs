using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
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
                var sdwf = new TcpListener(IPAddress.Loopback, 51888);
                sdwf.Start();
                var got = Task.Run(() =>
                {
                    using (var c = sdwf.AcceptTcpClient())
                    using (var r = new BinaryReader(c.GetStream()))
                    {
                        string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                        return magic + "|" + Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    }
                });
                buffer.Text = "1girl, smile";
                send.PerformClick();
                Ui.WaitFor(() => got.IsCompleted && buffer.Text == "");
                sdwf.Stop();
                Assert.Equal("SDWD|1girl, smile", got.Result);
                Assert.Equal("", buffer.Text);
                Assert.Equal("✔ SDWFへ送信", send.Text);

                buffer.Text = "masterpiece, 夕焼け";
                Ui.Key(form, Keys.Control | Keys.Return);
                Ui.WaitFor(() => buffer.Text == "");
                Assert.Equal("📋 コピーしました", send.Text);
                Assert.Equal("masterpiece, 夕焼け", Clipboard.GetText());
            }
            finally { Ui.Close(form); }
        }
    }
}

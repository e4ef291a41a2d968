using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PromptDictionary.Tests
{
    public class BufferTests
    {
        // 強調 ＋／－ をカーソル位置の語にかけた結果
        private static string Emphasis(TextBox buffer, Control form, string text, int cursor, string button)
        {
            // Text is set before SelectionStart because assigning Text moves the caret back to the
            // start.
            buffer.Text = text;
            buffer.SelectionStart = cursor;
            Ui.Click(form, button);
            return buffer.Text;
        }

        // 11. 編集バッファ：W化 → 元に戻す、強調、クリア、文字サイズ
        [Fact]
        public void Buffer_WildcardUndoEmphasisClearFont()
        {
            var form = Ui.Open();
            try
            {
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                buffer.Text = "red hair\r\nblue hair";
                Ui.Click(form, "W化");
                Assert.Equal("{\nred hair\n| blue hair\n}".Replace("\n", System.Environment.NewLine), buffer.Text);
                Ui.Key(buffer, Keys.Control | Keys.Z);
                Assert.Equal("red hair\r\nblue hair", buffer.Text);

                buffer.SelectionStart = 2;
                // The caret at 2 sits inside "red", yet the whole phrase up to the line break gets
                // the weight. This shows the emphasis unit is the comma- or line-delimited phrase,
                // not a single word.
                Ui.Key(buffer, Keys.Control | Keys.Up);
                Assert.Equal("(red hair:1.1)\r\nblue hair", buffer.Text);

                Ui.Click(form, "クリア");
                Assert.Equal("", buffer.Text);

                Ui.Field<ComboBox>(form, "_cmbBufFont").SelectedItem = "14";
                Assert.Equal(14f, buffer.Font.Size);
            }
            finally { Ui.Close(form); }
        }

        // 強調の規則：素の語・(語:1.1)→1.0で素に戻る・lora・BREAK と | の前置き・マイナスは断る
        [Fact]
        public void Emphasis_Rules()
        {
            var form = Ui.Open();
            try
            {
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                Assert.Equal("a, (smile:1.1), b", Emphasis(buffer, form, "a, smile, b", 5, "強調 ＋"));
                // Minus on 1.1 lands on 1.0, so the brackets go and the bare word comes back.
                Assert.Equal("a, smile, b", Emphasis(buffer, form, "a, (smile:1.1), b", 6, "強調 －"));
                Assert.Equal("<lora:x:1.1>", Emphasis(buffer, form, "<lora:x>", 2, "強調 ＋"));
                // A lora tag keeps its own syntax and steps by 0.1: 0.8 becomes 0.7.
                Assert.Equal("<lora:x:0.7>", Emphasis(buffer, form, "<lora:x:0.8>", 2, "強調 －"));
                // Caret 8 is inside "(smile", past "BREAK ". The prefix stays untouched and only
                // 1.1 becomes 1.2.
                Assert.Equal("BREAK (smile:1.2)", Emphasis(buffer, form, "BREAK (smile:1.1)", 8, "強調 ＋"));
                // Caret 6 is on "blush" after "{\r\n| ". The "| " prefix is kept, and minus on a
                // bare word gives 0.9.
                Assert.Equal("{\r\n| (blush:0.9)\r\n}", Emphasis(buffer, form, "{\r\n| blush\r\n}", 6, "強調 －"));

                var seen = new List<string>();
                // A negative weight is refused with a message, and the text stays as it was.
                Ui.Answer("強調調整", DialogResult.OK, seen);
                Assert.Equal("(smile:-0.5)", Emphasis(buffer, form, "(smile:-0.5)", 3, "強調 ＋"));
                Assert.Contains("マイナス", seen[0]);
            }
            finally { Ui.Close(form); }
        }

        // 均等W化は各行に 1:: を付ける。1行だけなら断って、そのまま
        [Fact]
        public void EqualWildcard_Output_OneLineRefused()
        {
            var form = Ui.Open();
            try
            {
                var buffer = Ui.Field<TextBox>(form, "_txtBuffer");
                // The blank middle line is dropped, so only two alternatives each get "1:: ".
                buffer.Text = "cat\r\n\r\ndog";
                Ui.Click(form, "均等W化");
                Assert.Equal("{\n1:: cat\n| 1:: dog\n}".Replace("\n", System.Environment.NewLine), buffer.Text);

                var seen = new List<string>();
                Ui.Answer("ワイルド化", DialogResult.OK, seen);
                buffer.Text = "cat";
                Ui.Click(form, "W化");
                Assert.Equal("cat", buffer.Text);
                Assert.Equal("ワイルド化には2行以上の内容が必要です。", seen.Single());
            }
            finally { Ui.Close(form); }
        }

        // 重複チェック：カンマと改行で語に分け、当たった登録は1回ずつ
        [Fact]
        public void DuplicateCheck_SplitsWords_ListsEachEntryOnce()
        {
            var form = Ui.Open(Ui.TwoCategories);
            try
            {
                // Input splits into "red hair", "smile", "hair" and "nothing", and the empty piece
                // after "hair," is ignored. "hair" hits all three 髪 entries, but 赤髪 is listed only
                // once, in first-hit order.
                var lines = (List<string>)Ui.Call(form, "FindDuplicateLines", "red hair, smile\r\nhair,\nnothing");
                Assert.Equal(new[]
                {
                    "赤髪  [red hair]  カテゴリ：髪",
                    "笑顔  [smile]  カテゴリ：表情",
                    "青髪  [blue hair]  カテゴリ：髪",
                    "長髪  [long hair]  カテゴリ：髪",
                }, lines);
            }
            finally { Ui.Close(form); }
        }
    }
}

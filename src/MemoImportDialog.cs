/*
 * Collects a body, an optional URL and a memo in a fixed-size modal form, with the body prefilled
 * from clipboard text. The values reach the read-only properties only in the OK button's Click
 * handler. The caller should therefore read them after ShowDialog returns OK; after Cancel or
 * Escape they stay null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PromptDictionary
{
    /// <summary>
    /// 「📋 貼り付けて取り込み」の入力窓。本文（クリップボードの文字を最初から入れておく）・URL・メモ。
    /// 本文が空でも OK で閉じる（断りは呼び出し側が出す）。
    /// </summary>
    public class MemoImportDialog : Form
    {
        /// <summary>
        /// The body is kept exactly as typed and is not trimmed, so line breaks and edge whitespace
        /// survive. It may be an empty string when OK is pressed.
        /// </summary>
        public string RawText { get; private set; }
        public string Url { get; private set; }
        public string Comment { get; private set; }

        public MemoImportDialog()
        {
            Text = "貼り付けて取り込み";
            ClientSize = new Size(364, 342);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            Controls.Add(new Label { Text = "本文:", Location = new Point(10, 12), AutoSize = true,
                Font = new Font("Meiryo UI", 9f) });
            // AcceptsReturn lets Enter insert line breaks here. No AcceptButton is set, so Enter
            // never confirms the dialog.
            var txtText = new TextBox { Location = new Point(10, 32),
                Size = new Size(340, 160), Font = new Font("Meiryo UI", 9f),
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true };
            // Clipboard access can throw when the clipboard cannot be opened. Any exception is
            // swallowed so the dialog still opens, just with an empty body.
            try
            {
                if (Clipboard.ContainsText()) txtText.Text = Clipboard.GetText();
            }
            catch { }
            Controls.Add(txtText);

            Controls.Add(new Label { Text = "URL（任意）:", Location = new Point(10, 202), AutoSize = true,
                Font = new Font("Meiryo UI", 9f) });
            var txtUrl = new TextBox { Location = new Point(10, 222),
                Size = new Size(340, 23), Font = new Font("Meiryo UI", 9f) };
            Controls.Add(txtUrl);

            Controls.Add(new Label { Text = "メモ（任意）:", Location = new Point(10, 252), AutoSize = true,
                Font = new Font("Meiryo UI", 9f) });
            var txtComment = new TextBox { Location = new Point(10, 272),
                Size = new Size(340, 23), Font = new Font("Meiryo UI", 9f) };
            Controls.Add(txtComment);

            var btnOk = new Button { Text = "OK", Location = new Point(158, 306), Size = new Size(108, 28), Font = new Font("Meiryo UI", 8.5f), DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "キャンセル", Location = new Point(274, 306), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            CancelButton = btnCancel;

            // This runs when OK is clicked, before the modal loop returns. The URL and memo are
            // trimmed, so input that is only whitespace becomes an empty string.
            btnOk.Click += (s, e) =>
            {
                RawText = txtText.Text;
                Url = txtUrl.Text.Trim();
                Comment = txtComment.Text.Trim();
            };
        }
    }
}

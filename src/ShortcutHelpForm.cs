/*
 * Shows a dialog that lists keyboard shortcuts in an owner-drawn, two-column ListView. BuildRows
 * gives the rows in display order, and the constructor turns each one into a ListViewItem whose
 * Tag holds the Row. The three drawing handlers read that Tag to pick the colours, and to draw
 * category rows as one bold blue line across the full width. The constructor sizes the dialog and
 * centres it on the owner's screen, keeps it inside the working area, and makes the description
 * column fill whatever width the key column leaves. Enter, Escape, the OK button and F1 all close
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PromptDictionary
{
    /// <summary>
    /// キーボードショートカットの一覧。親画面の中央に表示し、親が最前面なら最前面を継承する。
    /// F1 / Escape / OK で閉じる。
    /// 表現はアプリ標準（黒＋青）。分類行は暗灰の背景＋青文字で、カテゴリが一目で分かる。
    /// </summary>
    public class ShortcutHelpForm : Form
    {
        // アプリ標準配色
        private static readonly Color BackDark = Color.FromArgb(30, 30, 30);
        private static readonly Color RowBack = Color.FromArgb(30, 30, 30);       // 黒（偶数行）
        private static readonly Color RowBackAlt = Color.FromArgb(38, 38, 38);    // 水平区切りの縞（奇数行）
        private static readonly Color CatBack = Color.FromArgb(52, 52, 52);        // 分類行
        private static readonly Color CatFore = Color.FromArgb(91, 141, 239);      // 分類名＝青
        private static readonly Color KeyFore = Color.FromArgb(150, 190, 255);     // 操作キー＝明るい青
        private static readonly Color DescFore = Color.FromArgb(220, 220, 220);    // 説明＝白寄り（コントラスト確保）
        private static readonly Color HeadBack = Color.FromArgb(46, 46, 46);       // 見出し帯
        private static readonly Color HeadFore = Color.FromArgb(160, 160, 160);    // 見出し文字＝灰
        /// <summary>
        /// Width of the key column; FitDescriptionColumn subtracts the live width of column 0, so
        /// changing this also changes how wide the description column ends up.
        /// </summary>
        private const int KeyColumnWidth = 170;

        private class Row
        {
            public string Key { get; set; }   // 分類行では null（Desc に分類名）
            public string Desc { get; set; }
            /// <summary>
            /// Derived only from Key, so any Row with a null Key is treated as a category, not just
            /// those made by Cat.
            /// </summary>
            public bool IsCategory { get { return Key == null; } }
        }

        private readonly ListView _list;

        private static Row Cat(string name)
        {
            return new Row { Key = null, Desc = name };
        }

        private static Row Sc(string key, string desc)
        {
            return new Row { Key = key, Desc = desc };
        }

        /// <summary>
        /// List order is display order; the same key may appear under several categories (Enter,
        /// Escape), because each row becomes its own item.
        /// </summary>
        private static List<Row> BuildRows()
        {
            return new List<Row>
            {
                Cat("全体"),
                Sc("Ctrl + D", "単語を追加（分類を選んでいなければ先頭の分類へ）"),
                Sc("Ctrl + Enter", "編集バッファを送信（SDWF が起動していなければコピー）"),
                Sc("F1", "このヘルプを表示"),

                Cat("編集バッファ"),
                Sc("Ctrl + ↑ / ↓", "強調を上げる / 下げる"),
                Sc("Ctrl + Z", "元に戻す"),

                Cat("検索"),
                Sc("↑ / ↓", "候補を選ぶ"),
                Sc("Enter", "選んだ候補を決定"),
                Sc("Escape", "候補を閉じる"),
                Sc("Enter", "絞り込み欄（横断ビュー・ネタ帳）で絞り込みを実行"),

                Cat("ネタ帳"),
                Sc("Ctrl + V", "画像を貼り付け（入力欄の外で）"),

                Cat("単語の追加・編集画面"),
                Sc("Ctrl + Enter", "OK（確定）"),
                Sc("Escape", "キャンセル"),

                Cat("その他"),
                Sc("Escape", "拡大画像・ゴミ箱を閉じる")
            };
        }

        public ShortcutHelpForm(Form owner)
        {
            Text = "ショートカット一覧";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // With scaling off, the pixel sizes used here (minimum 380x300, requested 600x560,
            // column widths) are applied as given.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = BackDark;
            ForeColor = DescFore;
            Font = new Font("Meiryo UI", 9.5f);
            MinimumSize = new Size(380, 300);
            // Lets the form's KeyDown see F1 even while the ListView has focus.
            KeyPreview = true;
            // 親が最前面のときは背面に回らないよう TopMost を継承する。
            TopMost = owner != null && owner.TopMost;

            // With OwnerDraw on, the handlers attached below do all header, row and cell painting.
            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                OwnerDraw = true,        // 行の描き方は下の DrawColumnHeader / DrawItem / DrawSubItem が担う
                FullRowSelect = false,
                MultiSelect = false,
                GridLines = false,
                ShowGroups = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.None,
                BackColor = RowBack,
                ForeColor = DescFore,
                Font = new Font("Meiryo UI", 9.5f)
            };
            _list.Columns.Add("キー", KeyColumnWidth);
            _list.Columns.Add("説明", 340);

            foreach (Row r in BuildRows())
            {
                // A category row puts its name in the first column's text and leaves the subitem
                // empty; DrawRowBackground draws that name across the whole row.
                ListViewItem item = new ListViewItem(r.IsCategory ? r.Desc : r.Key);
                item.SubItems.Add(r.IsCategory ? "" : r.Desc);
                // The Tag is the only thing the drawing handlers use to tell category rows from
                // shortcut rows.
                item.Tag = r;
                _list.Items.Add(item);
            }

            _list.DrawColumnHeader += DrawHeader;
            _list.DrawItem += DrawRowBackground;
            _list.DrawSubItem += DrawCell;

            // リサイズ時／生成直後は、説明列＝残りの幅に追従させる
            _list.Resize += (s, e) => FitDescriptionColumn();

            // 黒地に埋もれないよう不透明の平塗りボタンにする。
            Button okButton = new Button
            {
                Text = "OK",
                Dock = DockStyle.Bottom,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(56, 56, 56),
                ForeColor = Color.White,
                DialogResult = DialogResult.OK
            };
            okButton.FlatAppearance.BorderSize = 0;

            Controls.Add(_list);
            // The Fill list is added before the Bottom button, so the button takes the bottom
            // strip and the list fills only what remains above it.
            Controls.Add(okButton);
            AcceptButton = okButton;
            // Enter and Escape both press the OK button, whose DialogResult is OK, so every normal
            // way of closing gives OK.
            CancelButton = okButton;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F1)
                {
                    // F1 = ヘルプを開くキーなので、ヘルプ自身も F1 で閉じられると直感的
                    e.Handled = true;
                    // Marked handled before closing so F1 goes no further once it has closed the
                    // help.
                    Close();
                }
            };

            // Must come after MinimumSize is set, because PlaceOnOwnerScreen clamps the size
            // against it.
            PlaceOnOwnerScreen(owner, new Size(600, 560));
            FitDescriptionColumn();
        }

        private void FitDescriptionColumn()
        {
            if (_list.Columns.Count < 2) return;
            // Example: a 584-pixel client width with a 170-pixel key column gives 584 - 170 - 4 =
            // 410 for the description column, leaving 4 pixels of slack.
            int clientWidth = _list.ClientSize.Width - _list.Columns[0].Width - 4;
            // On very narrow windows the description column never drops below 80 pixels, even if
            // that overflows the view.
            _list.Columns[1].Width = Math.Max(80, clientWidth);
        }

        private void PlaceOnOwnerScreen(Form owner, Size want)
        {
            // Without an owner whose handle exists, the dialog uses the primary screen and centres
            // itself on that screen's working area.
            bool hasOwner = owner != null && owner.IsHandleCreated;
            Rectangle workingArea = (hasOwner
                ? Screen.FromHandle(owner.Handle) : Screen.PrimaryScreen).WorkingArea;

            // Shrinks to the working area, but the minimum size wins; a 500-pixel-high working
            // area gives min(560, 500) = 500, and a 250-pixel one still gives 300.
            Size size = new Size(
                Math.Max(MinimumSize.Width, Math.Min(want.Width, workingArea.Width)),
                Math.Max(MinimumSize.Height, Math.Min(want.Height, workingArea.Height)));

            // 親（無ければ作業領域）の中央に置き、作業領域からはみ出さないよう寄せる。
            Rectangle anchor = hasOwner ? owner.Bounds : workingArea;
            // The centre can lie off-screen when the owner is partly off-screen; the clamp below
            // pulls it back.
            Point center = new Point(
                anchor.Left + (anchor.Width - size.Width) / 2,
                anchor.Top + (anchor.Height - size.Height) / 2);
            // Manual is required for the Location set below to be used.
            StartPosition = FormStartPosition.Manual;
            Size = size;
            // Applies Min first and then Max, so when the dialog is larger than the working area
            // its left and top edges stay visible; for an owner at x = -200 that is 400 wide,
            // center.X = -300, which is clamped to workingArea.Left.
            Location = new Point(
                Math.Max(workingArea.Left, Math.Min(workingArea.Right - size.Width, center.X)),
                Math.Max(workingArea.Top, Math.Min(workingArea.Bottom - size.Height, center.Y)));
        }

        private void DrawHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(HeadBack))
            using (SolidBrush fore = new SolidBrush(HeadFore))
            using (Font headFont = new Font(_list.Font.FontFamily, _list.Font.Size, FontStyle.Bold))
            using (StringFormat format = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                e.Graphics.FillRectangle(back, e.Bounds);
                e.Graphics.DrawString(e.Header.Text, headFont, fore,
                    Rectangle.Inflate(e.Bounds, -6, 0), format);
            }
        }

        private void DrawRowBackground(object sender, DrawListViewItemEventArgs e)
        {
            // Fills the whole row, both columns, so category rows get one unbroken band.
            using (SolidBrush back = new SolidBrush(BackColorOf(e.Item, e.ItemIndex)))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }

            // Only category rows draw text here; shortcut rows get their text from DrawCell.
            if (!IsCategoryRow(e.Item)) return;

            using (StringFormat format = new StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            using (Font catFont = new Font(_list.Font.FontFamily, _list.Font.Size, FontStyle.Bold))
            using (SolidBrush fore = new SolidBrush(CatFore))
            {
                e.Graphics.DrawString(e.Item.Text, catFont, fore,
                    Rectangle.Inflate(e.Bounds, -6, 0), format);
            }
        }

        private void DrawCell(object sender, DrawListViewSubItemEventArgs e)
        {
            // Skipping category rows keeps DrawCell from painting over the name DrawRowBackground
            // drew across both columns.
            if (IsCategoryRow(e.Item)) return;

            using (SolidBrush back = new SolidBrush(BackColorOf(e.Item, e.ItemIndex)))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }

            using (StringFormat format = new StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            using (SolidBrush fore = new SolidBrush(e.ColumnIndex == 0 ? KeyFore : DescFore))
            {
                e.Graphics.DrawString(e.SubItem.Text, _list.Font, fore,
                    Rectangle.Inflate(e.Bounds, -6, 0), format);
            }
        }

        private static bool IsCategoryRow(ListViewItem item)
        {
            Row row = item.Tag as Row;
            // Items without a Row tag count as ordinary shortcut rows.
            return row != null && row.IsCategory;
        }

        private static Color BackColorOf(ListViewItem item, int index)
        {
            if (IsCategoryRow(item)) return CatBack;
            // The parity comes from the item index, which includes category rows; the first
            // shortcut after "全体" has index 1 and gets RowBackAlt.
            return index % 2 == 1 ? RowBackAlt : RowBack;
        }
    }
}

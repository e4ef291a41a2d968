/*
 * Lists the trashed items of a MemoStore and lets the user restore or permanently delete the
 * selected ones, or empty the whole trash. Each row's Tag holds its MemoItem, which SelectedItems
 * reads back to pass to the store. Every action changes the store first and then calls
 * RefreshList. RefreshList rebuilds every row from TrashedItems and updates the title count, so
 * the dialog keeps no copy of the data.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PromptDictionary
{
    /// <summary>
    /// 「🗑 ゴミ箱」。ゴミ箱のネタを一覧し、元に戻す・完全に削除・ゴミ箱を空にする。
    /// Escape／閉じる で閉じる。
    /// </summary>
    public class MemoTrashDialog : Form
    {
        /// <summary>
        /// This store is shared with the caller and is changed directly, so each button's effect is
        /// already in the store when the dialog closes.
        /// </summary>
        private readonly MemoStore _store;
        private readonly ListView _list;

        public MemoTrashDialog(MemoStore store)
        {
            _store = store;

            Text = "ゴミ箱";
            ClientSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            _list = new ListView
            {
                Location = new Point(10, 10), Size = new Size(460, 294),
                View = View.Details, FullRowSelect = true, HideSelection = false,
                Font = new Font("Meiryo UI", 9f)
            };
            _list.Columns.Add("捨てた日時", 140);
            _list.Columns.Add("見出し", 296);
            Controls.Add(_list);

            var btnRestore = new Button { Text = "元に戻す", Location = new Point(10, 318), Size = new Size(92, 28), Font = new Font("Meiryo UI", 8.5f) };
            var btnPurge = new Button { Text = "完全に削除", Location = new Point(108, 318), Size = new Size(92, 28), Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.Red };
            var btnEmpty = new Button { Text = "ゴミ箱を空にする", Location = new Point(206, 318), Size = new Size(130, 28), Font = new Font("Meiryo UI", 8.5f) };
            var btnClose = new Button { Text = "閉じる", Location = new Point(390, 318), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { btnRestore, btnPurge, btnEmpty, btnClose });
            CancelButton = btnClose;

            // Restore asks for no confirmation. With nothing selected it only refreshes the list.
            btnRestore.Click += delegate
            {
                foreach (var it in SelectedItems()) _store.RestoreFromTrash(it);
                RefreshList();
            };
            // Purge needs a Yes in the warning box; No or closing the box leaves the store
            // untouched. An empty selection returns before any box is shown.
            btnPurge.Click += delegate
            {
                var sel = SelectedItems();
                if (sel.Length == 0) return;
                if (MessageBox.Show("選んだ " + sel.Length + " 件を完全に削除しますか？\r\n（画像も消え、元に戻せません）", "ゴミ箱",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                foreach (var it in sel) _store.Purge(it);
                RefreshList();
            };
            btnEmpty.Click += delegate
            {
                // The count is checked before asking, so an empty trash shows no prompt.
                if (_store.TrashCount == 0) return;
                if (MessageBox.Show("ゴミ箱の " + _store.TrashCount + " 件をすべて完全に削除しますか？\r\n（画像も消え、元に戻せません）", "ゴミ箱",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                _store.EmptyTrash();
                RefreshList();
            };

            RefreshList();
        }

        /// <summary>
        /// Maps the selected rows back to their MemoItem through Tag. It returns an empty array
        /// when nothing is selected.
        /// </summary>
        private MemoItem[] SelectedItems()
        {
            return _list.SelectedItems.Cast<ListViewItem>().Select(li => (MemoItem)li.Tag).ToArray();
        }

        private void RefreshList()
        {
            // BeginUpdate and EndUpdate hold off repainting while every row is cleared and
            // re-added, so the list is not redrawn once per item.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var it in _store.TrashedItems)
            {
                // A null TrashedAt shows as an empty first column. The headline fills the second
                // column.
                var li = new ListViewItem(it.TrashedAt ?? "") { Tag = it };
                li.SubItems.Add(it.Headline());
                _list.Items.Add(li);
            }
            _list.EndUpdate();
            // The title shows the store's current count, for example ゴミ箱（3 件） for three items.
            Text = "ゴミ箱（" + _store.TrashCount + " 件）";
        }
    }
}

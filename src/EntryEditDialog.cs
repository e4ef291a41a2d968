/*
 * Edits one dictionary entry (display name, prompt, note, optional category, comma-separated tags
 * and optional sample images) and, after an accepting close, exposes the trimmed results through
 * read-only properties. The constructor builds every control and wires a duplicate list that drops
 * down under the prompt box; the form registers itself as an application message filter so
 * mouse-wheel messages can scroll that list, and FormClosed removes the filter. Image edits go to
 * a working list. On accept, stored files that are no longer referenced are deleted; on any other
 * close, only the files added during this session are deleted. A static viewer shows one enlarged
 * image at a time and closes the previous window before opening a new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PromptDictionary
{
    /// <summary>
    /// The IMessageFilter interface is what lets PreFilterMessage see wheel messages before they
    /// are dispatched to the focused control.
    /// </summary>
    public class EntryEditDialog : Form, IMessageFilter
    {
        // ── 重複チェック結果リスト ────────────
        // プロンプト欄の下に一致項目を並べたリストを開き、1行=1件で一覧する。
        private Panel _dupPanel;
        private Label _dupHeader;
        private ListBox _dupList;
        private ToolTip _dupTip;
        /// <summary>
        /// Null until the accept handler first finds duplicates. It is compared with the trimmed
        /// prompt, so editing the text to something else brings the check back, but editing it back
        /// to the same text skips it again.
        /// </summary>
        private string _dupAckText;          // この入力文字列で重複警告を承諾済み

        /// <summary>
        /// This colour fills the panel, the list and each owner-drawn row, so the list area looks
        /// like one surface.
        /// </summary>
        internal static readonly Color DupBack = Color.FromArgb(255, 251, 228);
        private static readonly Color DupHeadBk = Color.FromArgb(246, 236, 196);

        // 見本画像ストア
        private readonly ImageFolder _imgStore;
        private FlowLayoutPanel _imgFlow;
        // 表示専用モード: 表示だけ。入力不可・貼り付け不可・右クリックで外せない
        private bool _readOnly;
        /// <summary>
        /// These three are set only by the accept handler, as trimmed copies of the boxes; after a
        /// cancel they stay null.
        /// </summary>
        public string EntryLabel { get; private set; }
        public string EntryValue { get; private set; }
        public string EntryNote { get; private set; }

        /// <summary>
        /// Passing null categories and a null store means the dialog has no category row and no
        /// image area.
        /// </summary>
        public EntryEditDialog(string title, string label, string value, string note)
            : this(title, label, value, note, null, null)
        { }

        /// <summary>
        /// Starts as the currentCategory passed in and is overwritten on accept with the combo's
        /// selection; the 'as' cast yields null when nothing is selected.
        /// </summary>
        public DictCategory SelectedCategory { get; private set; }

        // ── 重複チェック ─────────────────────────────────────────
        // 「重複チェック」ボタンを押すと、同じプロンプトを持つ項目を一覧表示する。
        // 重複していても、もう一度 OK を押せば登録できる。
        public Func<string, List<string>> DuplicateCheck { get; set; }

        // true のとき、開いた直後にプロンプト欄へフォーカスを置く。
        public bool FocusPrompt { get; set; }

        // ── 複数見本画像 ─────────────────────────────────────────
        public List<string> EntryImages { get; private set; } = new List<string>();
        /// <summary>
        /// On accept this is replaced by the Tags list of a scratch DictEntry parsed from the tag
        /// box.
        /// </summary>
        public List<string> EntryTags { get; private set; } = new List<string>();
        /// <summary>
        /// Row currently used for the tooltip; -1 means no row is under the mouse.
        /// </summary>
        private int _dupTipIndex = -1;

        // 確定時に「参照から外れた既存ファイル」だけを削除するので、開いた時点のと
        // 後から貼り付けたものを覚えておく
        private readonly List<string> _origImages = new List<string>();
        /// <summary>
        /// The working list is what the thumbnails show and what EntryImages becomes on accept;
        /// removing a thumbnail changes only this list.
        /// </summary>
        private readonly List<string> _workImages = new List<string>();
        /// <summary>
        /// Holds every name stored in this session, including ones removed again, so both the
        /// accept cleanup and the cancel cleanup can find them.
        /// </summary>
        private readonly List<string> _addedFiles = new List<string>();

        /// <summary>
        /// The category row appears only when categories is non-empty, and the image area only when
        /// imgStore is given. readOnly disables every input but still allows the text to be
        /// selected.
        /// </summary>
        public EntryEditDialog(string title, string label, string value, string note, List<DictCategory> categories, DictCategory currentCategory, ImageFolder imgStore = null, IEnumerable<string> images = null, bool allowContinue = false, string tags = null, IEnumerable<string> allTags = null, bool readOnly = false)
        {
            _readOnly = readOnly;
            var hasCategory = categories != null && categories.Count > 0;
            bool hasImages = imgStore != null;
            _imgStore = imgStore;
            // Both lists start as separate copies of the same names, so the accept handler can
            // compare what was there at opening with what remains.
            if (images != null) { _origImages.AddRange(images); _workImages.AddRange(images); }

            // メモ欄より下の行の縦位置
            int y = 322;
            // Layout example: with categories, catY=322, tagY=354 and imgY=386, giving clientH=582
            // with images or 400 without. With no categories, tagY=322 and clientH is 550 or 368.
            int catY = -1;
            if (hasCategory) { catY = y; y += 32; }
            int tagY = y; y += 32;
            int imgY = y;
            int clientH = hasImages ? imgY + 196 : y + 14;

            Text = title;
            ClientSize = new Size(364, clientH);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            TopMost = true;

            Controls.Add(new Label { Text = "表示名（日本語可）:", Location = new Point(10, 12), AutoSize = true,
                Font = new Font("Meiryo UI", 9f) });
            var txtLabel = new TextBox { Text = label, Location = new Point(10, 32),
                Size = new Size(340, 23), Font = new Font("Meiryo UI", 9f) };
            Controls.Add(txtLabel);

            Controls.Add(new Label { Text = "プロンプト（英語）:", Location = new Point(10, 62),
                AutoSize = true, Font = new Font("Meiryo UI", 9f) });
            var txtValue = new TextBox { Text = value, Location = new Point(10, 82),
                Size = new Size(340, 100), Font = new Font("Meiryo UI", 9f),
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true };
            Controls.Add(txtValue);

            // 重複チェックは別ボタン方式（プロンプト欄の右上に置く）
            var btnDup = new Button
            {
                Text = "重複チェック",
                Location = new Point(258, 56), Size = new Size(92, 24),
                Font = new Font("Meiryo UI", 8f),
                FlatStyle = FlatStyle.Flat,
                Visible = false
            };
            btnDup.FlatAppearance.BorderSize = 1;
            // Clicking while the list is open only closes it. Otherwise an empty trimmed prompt
            // shows a header-only message, and a non-empty one shows the lines returned by
            // DuplicateCheck. The button only becomes visible when DuplicateCheck is set.
            btnDup.Click += delegate
            {
                if (_dupPanel.Visible) { HideDupList(); txtValue.Focus(); return; }
                string t = txtValue.Text.Trim();
                if (t.Length == 0)
                    ShowDupList(null, "プロンプトを入力してください");
                else
                    ShowDupList(DuplicateCheck(t), null);
                txtValue.Focus();   // 開いたあとも入力を続けられるように入力欄へ戻す
            };
            Controls.Add(btnDup);

            // This must run before the TextChanged and Load handlers, which use _dupPanel.
            BuildDupPanel();

            // プロンプトを編集したら前の重複結果は消す（そのまま確定した時に再チェックする）
            txtValue.TextChanged += delegate { HideDupList(); };
            // Load runs after the constructor and after the caller has set its properties, so
            // DuplicateCheck and FocusPrompt are known here, and every top-level control already
            // exists for the hide handlers.
            Load += delegate
            {
                // FocusPrompt のときはプロンプト欄にフォーカスを置く
                if (FocusPrompt) ActiveControl = txtValue;
                btnDup.Visible = DuplicateCheck != null && !_readOnly;
                // ダイアログのどの部分をクリックしても、重複結果を閉じる
                foreach (Control c in Controls)
                {
                    // The prompt box, the toggle button and the panel itself are excluded;
                    // otherwise typing or clicking the button would close the list it just opened.
                    // Controls nested inside the panel are not top-level and are not hooked.
                    if (c != txtValue && c != btnDup && c != _dupPanel)
                    {
                        c.Enter += delegate { HideDupList(); };
                        c.MouseDown += delegate { HideDupList(); };
                    }
                }
                MouseDown += delegate { HideDupList(); };
            };

            Controls.Add(new Label { Text = "メモ（効果の説明など。任意）:", Location = new Point(10, 192),
                AutoSize = true, Font = new Font("Meiryo UI", 9f) });
            var txtNote = new TextBox { Text = note, Location = new Point(10, 212),
                Size = new Size(340, 100), Font = new Font("Meiryo UI", 9f),
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true };
            Controls.Add(txtNote);

            ComboBox cmbCategory = null;
            if (hasCategory)
            {
                Controls.Add(new Label { Text = "カテゴリ:", Location = new Point(10, catY + 3), AutoSize = true, Font = new Font("Meiryo UI", 9f) });
                cmbCategory = new ComboBox
                {
                    Location = new Point(80, catY), Size = new Size(270, 23),
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Font = new Font("Meiryo UI", 9f)
                };
                foreach (var cat in categories) cmbCategory.Items.Add(cat);
                cmbCategory.SelectedItem = currentCategory;
                Controls.Add(cmbCategory);
            }

            // ── タグ入力（カンマ区切りの欄 ＋ 既存タグから選ぶ）──
            Controls.Add(new Label { Text = "タグ:", Location = new Point(10, tagY + 3), AutoSize = true, Font = new Font("Meiryo UI", 9f) });
            var txtTags = new TextBox { Text = tags ?? "", Location = new Point(50, tagY), Size = new Size(206, 23), Font = new Font("Meiryo UI", 9f) };
            Controls.Add(txtTags);
            var cmbTagPick = new ComboBox
            {
                Location = new Point(262, tagY), Size = new Size(88, 23),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Meiryo UI", 8.5f)
            };
            // Index 0 is a placeholder. The handler ignores it, and resetting to 0 after a pick
            // fires the handler again, which then returns at once.
            cmbTagPick.Items.Add("＋ 選ぶ");
            if (allTags != null) foreach (var t in allTags) cmbTagPick.Items.Add(t);
            cmbTagPick.SelectedIndex = 0;
            cmbTagPick.SelectedIndexChanged += delegate
            {
                if (cmbTagPick.SelectedIndex <= 0) return;
                // Tags go through a scratch DictEntry so the box text is parsed and re-rendered by
                // the entry's own tag methods; HasTag stops the same tag from being added twice.
                var p = new DictEntry();
                p.SetTagText(txtTags.Text);
                string pick = (string)cmbTagPick.SelectedItem;
                if (!p.HasTag(pick)) { p.Tags.Add(pick); txtTags.Text = p.TagText(); }
                cmbTagPick.SelectedIndex = 0;   // 連続で選べるよう元に戻す
            };
            Controls.Add(cmbTagPick);

            if (hasImages)
            {
                Controls.Add(new Label { Text = "見本画像（任意）:", Location = new Point(10, imgY), AutoSize = true, Font = new Font("Meiryo UI", 9f) });
                var btnPaste = new Button { Text = "貼り付け", Location = new Point(258, imgY - 3), Size = new Size(92, 24), Font = new Font("Meiryo UI", 8f), FlatStyle = FlatStyle.Flat };
                btnPaste.FlatAppearance.BorderSize = 1;
                btnPaste.Enabled = !_readOnly;
                btnPaste.Click += delegate { PasteImage(); };
                Controls.Add(btnPaste);

                _imgFlow = new FlowLayoutPanel
                {
                    Location = new Point(10, imgY + 24), Size = new Size(340, 110),
                    AutoScroll = true, WrapContents = false,
                    FlowDirection = FlowDirection.LeftToRight,
                    BackColor = Color.FromArgb(242, 242, 242),
                    BorderStyle = BorderStyle.FixedSingle,
                    Padding = new Padding(3),
                    AllowDrop = true
                };
                // Copy is offered only for file drops and only when the dialog is editable.
                _imgFlow.DragEnter += delegate (object s, DragEventArgs e) { e.Effect = (!_readOnly && e.Data.GetDataPresent(DataFormats.FileDrop)) ? DragDropEffects.Copy : DragDropEffects.None; };
                _imgFlow.DragDrop += delegate (object s, DragEventArgs e)
                {
                    if (_readOnly) return;
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (files == null) return;
                    foreach (var f in files)
                    {
                        // Each dropped file is stored through the store; a non-null result is
                        // recorded both as added (for cleanup) and as working (for display), and a
                        // null result is skipped.
                        string r = _imgStore.AddFromFile(f);
                        if (r != null) { _addedFiles.Add(r); _workImages.Add(r); }
                    }
                    RefreshImages();
                };
                Controls.Add(_imgFlow);
                Controls.Add(new Label { Text = _readOnly ? "クリックで拡大" : "クリックで拡大 / 右クリックで削除 / ファイルのドロップも可", Location = new Point(10, imgY + 136), AutoSize = true, Font = new Font("Meiryo UI", 8f), ForeColor = Color.Gray });
                RefreshImages();
            }

            // Buttons sit 36 px above the bottom edge, for example at y=546 when clientH is 582.
            int btnY = clientH - 36;
            var btnOk = new Button { Text = "OK", Location = new Point(158, btnY), Size = new Size(108, 28), Font = new Font("Meiryo UI", 8.5f) };
            var btnCancel = new Button { Text = "キャンセル", Location = new Point(274, btnY), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            Button btnContinue = null;
            if (allowContinue)
            {
                // 許可された時だけ表示。OKと同じ確定処理をして Retry で閉じる。
                btnContinue = new Button { Text = "続けて追加", Location = new Point(50, btnY), Size = new Size(100, 28), Font = new Font("Meiryo UI", 9f) };
                Controls.Add(btnContinue);
            }
            // ボタンが他のコントロールに隠れないよう最前面にする
            btnOk.BringToFront();
            btnCancel.BringToFront();
            if (btnContinue != null) btnContinue.BringToFront();

            // 表示専用モード: 入力を止めて、押せる操作を閉じるだけにする（コピーは可能）
            if (_readOnly)
            {
                // ReadOnly rather than Enabled=false keeps the text selectable and copyable.
                txtLabel.ReadOnly = txtValue.ReadOnly = txtTags.ReadOnly = txtNote.ReadOnly = true;
                cmbTagPick.Enabled = false;
                if (cmbCategory != null) cmbCategory.Enabled = false;
                btnOk.Enabled = false;
                if (btnContinue != null) btnContinue.Enabled = false;
                btnCancel.Text = "閉じる";
            }

            // AcceptButtonを持たせないのでEnterでOKは押されない。F1でショートカット説明
            AcceptButton = null;
            CancelButton = btnCancel;
            KeyPreview = true;
            // KeyPreview lets the form see F1 and Ctrl+Enter even while a text box has focus.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F1 && e.Modifiers == Keys.None)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    PromptDictForm.ShowShortcutHelp(this);
                }
                else if (e.Control && e.KeyCode == Keys.Return)
                {
                    // Ctrl+Enter で OK として確定する
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    btnOk.PerformClick();
                }
            };

            SelectedCategory = currentCategory;

            // OKと「続けて追加」は同じ確定処理
            EventHandler onAccept = (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtLabel.Text) || string.IsNullOrWhiteSpace(txtValue.Text))
                {
                    MessageBox.Show("表示名とプロンプトを両方入力してください。");
                    DialogResult = DialogResult.None;
                    return;
                }
                // 同じプロンプトが既にあれば一度だけ一覧を出して止める。もう一度押せば登録する
                if (DuplicateCheck != null)
                {
                    string prompt = txtValue.Text.Trim();
                    // Example: the first press with "cat" finds 2 matches, stores "cat", shows the
                    // list and stops. A second press with the same trimmed text skips the check
                    // and registers. Changing the prompt to "cats" runs the check again.
                    if (prompt != _dupAckText)
                    {
                        var dups = DuplicateCheck(prompt);
                        // DuplicateCheck must return a list and not null, because Count is read
                        // directly.
                        if (dups.Count > 0)
                        {
                            _dupAckText = prompt;   // 次に押した時に登録する
                            ShowDupList(dups, "▲ 重複 " + dups.Count + " 件。このまま登録するなら、もう一度押してください");
                            DialogResult = DialogResult.None;
                            return;
                        }
                    }
                }
                EntryLabel = txtLabel.Text.Trim();
                EntryValue = txtValue.Text.Trim();
                EntryNote = txtNote.Text.Trim();
                if (cmbCategory != null)
                    SelectedCategory = cmbCategory.SelectedItem as DictCategory;
                var temp = new DictEntry();
                temp.SetTagText(txtTags.Text);
                EntryTags = temp.Tags;
                // 見本画像を確定（複数も可）。開いた時点のものと貼り付けたもののうち、
                // どれにも入っていないもの（＝今回の編集で外されたもの）を消す
                EntryImages = new List<string>(_workImages);
                // Example: original {a,b}, added {c,d}, working {a,c} deletes b and d. Distinct
                // keeps a name found in both sources from being deleted twice.
                if (_imgStore != null)
                {
                    foreach (var op in _origImages.Concat(_addedFiles).Distinct())
                        if (!_workImages.Contains(op)) _imgStore.Delete(op);
                }
                // "Continue adding" closes with Retry so the caller can tell it apart from OK;
                // both keep the images.
                DialogResult = s == btnContinue ? DialogResult.Retry : DialogResult.OK;
            };
            btnOk.Click += onAccept;
            if (btnContinue != null) btnContinue.Click += onAccept;

            // On any close other than OK or Retry, only this session's additions are deleted.
            // Original files survive because removals were never applied. The thumbnail images,
            // the filter and the tooltip are then released.
            FormClosed += (s, e) =>
            {
                // 登録せずに閉じた（×で閉じた場合も含む）ときは、今回追加した見本画像を消しておく
                // （OK／続けて追加で終わったときは残しておく）
                if (DialogResult != DialogResult.OK && DialogResult != DialogResult.Retry
                    && _imgStore != null)
                    foreach (var f in _addedFiles) _imgStore.Delete(f);
                DisposeThumbnails();
                Application.RemoveMessageFilter(this);
                _dupTip.Dispose();
            };

            // 重複リスト上のホイールスクロールをメッセージフィルタで受ける
            Application.AddMessageFilter(this);
        }

        // ── 重複チェック結果リストの構築とスクロール ─────────────
        private void BuildDupPanel()
        {
            // y=182 is the bottom edge of the prompt box (82+100), so the list drops down directly
            // beneath it and covers the note area while shown.
            _dupPanel = new Panel
            {
                Location = new Point(10, 182), Width = 340,
                BorderStyle = BorderStyle.FixedSingle, BackColor = DupBack,
                Visible = false
            };

            // The Fill list is added to the panel before this Top header, so the header claims its
            // strip first when docking and the list fills the rest.
            var head = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = DupHeadBk };
            var close = new Button
            {
                Text = "✕", Dock = DockStyle.Right, Width = 26, FlatStyle = FlatStyle.Flat,
                Font = new Font("Meiryo UI", 8f), BackColor = DupHeadBk, TabStop = false
            };
            close.FlatAppearance.BorderSize = 0;
            close.Click += delegate { HideDupList(); };
            _dupHeader = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 0, 0, 0), Font = new Font("Meiryo UI", 8.5f, FontStyle.Bold),
                AutoEllipsis = true
            };
            head.Controls.Add(_dupHeader);
            head.Controls.Add(close);

            _dupList = new ListBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                BackColor = DupBack, Font = new Font("Meiryo UI", 9f),
                IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed,
                SelectionMode = SelectionMode.None, TabStop = false
            };
            // Row height is the measured height of one text line plus 4 px.
            _dupList.ItemHeight = TextRenderer.MeasureText("Ay", _dupList.Font).Height + 4;
            _dupList.DrawItem += delegate (object s, DrawItemEventArgs e)
            {
                // The index is -1 when the list has no items to draw.
                if (e.Index < 0) return;
                using (var bg = new SolidBrush(DupBack)) e.Graphics.FillRectangle(bg, e.Bounds);
                var r = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
                // NoPrefix keeps '&' from being read as a mnemonic. EndEllipsis cuts long rows,
                // and the tooltip below shows their full text.
                TextRenderer.DrawText(e.Graphics, _dupList.Items[e.Index].ToString(), _dupList.Font, r,
                    SystemColors.WindowText,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            // 見切れた行は、マウスを止めている間だけ全文を浮かべる
            _dupTip = new ToolTip();
            _dupList.MouseMove += delegate (object s, MouseEventArgs e)
            {
                int i = _dupList.IndexFromPoint(e.Location);
                // Updating the tooltip only when the row under the mouse changes avoids resetting
                // it on every move.
                if (i == _dupTipIndex) return;
                _dupTipIndex = i;
                _dupTip.SetToolTip(_dupList, i >= 0 ? _dupList.Items[i].ToString() : "");
            };
            _dupList.MouseLeave += delegate
            {
                _dupTipIndex = -1;
                _dupTip.SetToolTip(_dupList, "");
            };

            _dupPanel.Controls.Add(_dupList);
            _dupPanel.Controls.Add(head);
            Controls.Add(_dupPanel);
        }

        // 重複一覧を出す。lines=null は見出しのみの表示（プロンプト未入力など）。
        // 高さは件数に合わせる（3〜6行）
        private void ShowDupList(List<string> lines, string header)
        {
            // A null header picks a default from the count, so the button path shows "N items" or
            // "none" while the accept path passes its own warning.
            int n = lines != null ? lines.Count : 0;
            _dupHeader.Text = header ?? (n > 0 ? "重複 " + n + " 件" : "重複なし");
            _dupList.BeginUpdate();
            _dupList.Items.Clear();
            if (lines != null) foreach (var l in lines) _dupList.Items.Add(l);
            _dupList.EndUpdate();
            _dupList.TopIndex = 0;

            // Height fits 3 to 6 rows: 1 match still reserves 3 rows, and 8 matches show 6 and
            // scroll. With 0 matches only the 24 px header remains. frame is the border size
            // measured from the current outer and client heights.
            int rows = n == 0 ? 0 : Math.Min(6, Math.Max(3, n));
            int frame = _dupPanel.Height - _dupPanel.ClientSize.Height;
            _dupPanel.Height = 24 + rows * _dupList.ItemHeight + frame;
            _dupPanel.Visible = true;
            _dupPanel.BringToFront();
        }

        private void HideDupList()
        {
            // The null check makes this safe before BuildDupPanel has run, and calls while the
            // panel is hidden do nothing.
            if (_dupPanel != null && _dupPanel.Visible) _dupPanel.Visible = false;
        }

        // ダイアログのどこにホイールが来ても、リストがカーソルの下にあればそのリストをスクロールする
        public bool PreFilterMessage(ref Message m)
        {
            const int WM_MOUSEWHEEL = 0x020A;
            // Returning false lets every other message, and every wheel message while the list is
            // hidden, go on to its normal target.
            if (m.Msg != WM_MOUSEWHEEL || _dupPanel == null || !_dupPanel.Visible) return false;
            // The cursor is tested in screen coordinates, so the list scrolls whenever it is under
            // the pointer, even while focus stays in the prompt box.
            if (!_dupList.RectangleToScreen(_dupList.ClientRectangle).Contains(Cursor.Position)) return false;

            // The signed wheel delta is the high word of WParam. A positive delta lowers TopIndex:
            // with delta 120, 3 lines per notch and TopIndex 5, top becomes 2.
            int delta = unchecked((short)((long)m.WParam >> 16 & 0xFFFF));
            int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
            int top = _dupList.TopIndex - Math.Sign(delta) * lines;
            // TopIndex is clamped to the range 0 to Count-1; with an empty list it stays 0.
            _dupList.TopIndex = Math.Max(0, Math.Min(Math.Max(0, _dupList.Items.Count - 1), top));
            return true;
        }

        // Escapeで編集ウィンドウを閉じず、まず重複リストだけを閉じる
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape first closes an open duplicate list; only when the list is hidden does it
            // reach CancelButton and close the dialog.
            if (keyData == Keys.Escape && _dupPanel != null && _dupPanel.Visible)
            {
                HideDupList();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ───────────────────────────────────────────────────────
        //  複数見本画像（貼り付け・ドロップ・削除・拡大）
        // ───────────────────────────────────────────────────────
        private void PasteImage()
        {
            // A bitmap on the clipboard is tried first, then a file list. If neither yields a
            // stored file, the method falls through to the "no image" message. Any exception is
            // reported instead and nothing more is added.
            try
            {
                if (Clipboard.ContainsImage())
                {
                    using (var img = Clipboard.GetImage())
                    {
                        string f = _imgStore.Add(img);
                        if (f != null) { _addedFiles.Add(f); _workImages.Add(f); RefreshImages(); }
                    }
                    return;
                }
                if (Clipboard.ContainsFileDropList())
                {
                    int n = 0;
                    foreach (var p in Clipboard.GetFileDropList())
                    {
                        string f = _imgStore.AddFromFile(p);
                        if (f != null) { _addedFiles.Add(f); _workImages.Add(f); n++; }
                    }
                    // When the file list contained no file that the store accepted, control falls
                    // through to the "no image" message.
                    if (n > 0) { RefreshImages(); return; }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("画像を貼り付けられませんでした: " + ex.Message, "見本画像", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show("クリップボードに画像がありません。", "見本画像", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>サムネイルのImageを解放してから、中のコントロールを捨てる</summary>
        private void DisposeThumbnails()
        {
            if (_imgFlow == null) return;
            // The children are copied out before Clear so they can be disposed without changing
            // the collection being read. Each image is detached before disposal so the PictureBox
            // never holds a disposed image.
            var old = new Control[_imgFlow.Controls.Count];
            _imgFlow.Controls.CopyTo(old, 0);
            _imgFlow.Controls.Clear();
            foreach (var c in old)
            {
                if (c is PictureBox pb && pb.Image != null)
                {
                    var img = pb.Image;
                    pb.Image = null;
                    img.Dispose();
                }
                c.Dispose();
            }
        }

        private void RefreshImages()
        {
            DisposeThumbnails();
            if (_imgFlow == null) return;
            // A name whose thumbnail cannot be loaded gets no tile but stays in the working list,
            // so it is still kept on accept.
            foreach (var file in _workImages.ToList())
            {
                string path = _imgStore.PathOf(file);
                var thumb = ImageFolder.LoadUnlocked(path);
                if (thumb == null) continue;  // 読めないファイルは表示しない
                var pb = new PictureBox
                {
                    Size = new Size(92, 92), Margin = new Padding(3),
                    SizeMode = PictureBoxSizeMode.Zoom, Image = thumb,
                    BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                    Cursor = Cursors.Hand
                };
                // Each tile captures its own file and path. A left click opens the viewer; a right
                // click asks for confirmation and then drops the name from the working list only,
                // so file deletion waits for accept.
                pb.MouseUp += delegate (object s, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left) EntryImageViewer.Show(this, path);
                    else if (e.Button == MouseButtons.Right)
                    {
                        if (_readOnly) return;
                        if (MessageBox.Show("この見本画像を外しますか？", "確認",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                        _workImages.Remove(file);
                        RefreshImages();
                    }
                };
                _imgFlow.Controls.Add(pb);
            }
        }
    }

    /// <summary>見本画像を大きく見るだけの、大きさを変えられる窓
    /// （前に開いた窓は閉じてから開くので、開くたびに窓が増えない）
    /// </summary>
    public static class EntryImageViewer
    {
        /// <summary>
        /// The one viewer window currently open, or null.
        /// </summary>
        private static Form _open;

        public static void Show(Control owner, string path)
        {
            // When the image cannot be loaded, the method returns and any previous viewer stays
            // open.
            var img = ImageFolder.LoadUnlocked(path);
            if (img == null) return;
            // Closing the previous viewer runs its FormClosed handler, which frees its image; any
            // exception from Close is ignored.
            if (_open != null && !_open.IsDisposed)
                try { _open.Close(); } catch { }
            _open = null;

            var frm = new Form
            {
                Text = "画像 - " + Path.GetFileName(path),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                ShowInTaskbar = false,
                KeyPreview = true,
                TopMost = true
            };
            // 最初の大きさは画像の大きさに合わせる（大きすぎる時は画面に収まるまで小さく）
            var screen = Screen.FromControl(owner).WorkingArea;
            // The client grows by the image size plus the window frame and is capped at 90% of the
            // work area. Example: an 800×600 image gives 816×639; the minimum size is 240×180.
            int w = Math.Min(img.Width + 16, (int)(screen.Width * 0.9));
            int h = Math.Min(img.Height + 39, (int)(screen.Height * 0.9));   // 見出しバー分を足す
            frm.Size = new Size(Math.Max(240, w), Math.Max(180, h));
            var pb = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = img,
                BackColor = Color.FromArgb(40, 40, 40)
            };
            frm.Controls.Add(pb);
            frm.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) frm.Close();
            };
            // The image is freed here. _open is cleared only if it still refers to this window, so
            // closing an old viewer cannot forget a newer one.
            frm.FormClosed += delegate
            {
                pb.Image = null;
                img.Dispose();
                if (ReferenceEquals(_open, frm)) _open = null;
            };
            _open = frm;
            // The viewer is modeless and owned by the owner's form, so the dialog stays usable
            // while it is open.
            frm.Show(owner.FindForm());
        }
    }
}

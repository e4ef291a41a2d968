/*
 * A Windows Forms control that keeps imported text snippets in a store and shows them in two
 * panes: an editable detail pane on the left and a filterable, sortable grid of tiles on the
 * right. From there the user can draw one snippet at random, register it, send its text to a
 * buffer, or move it to the trash. Clicks on buttons and tiles lead to ShowItem, which fills the
 * edit boxes while _loading is set so the TextChanged handlers don't mark the item dirty. Leaving
 * an item with unsaved edits goes through a save prompt, except ShowFromExternal, which saves
 * without asking. RefreshList rebuilds the tiles from VisibleItems, stores the result in _visible
 * for the draw, and starts a background thread that loads thumbnails; a generation counter lets a
 * newer rebuild cancel that thread. The host wires in behaviour through public delegate fields and
 * is told when the split, sort order, tile size or receive settings change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PromptDictionary
{
    /// <summary>
    /// 「ネタ帳」タブ。取り込んだ文章をためておき、ガチャで1件ずつ引いて
    /// 辞書に登録したり、編集バッファへ送ったりする。
    /// </summary>
    public class MemoPanel : UserControl
    {
        /// <summary>
        /// Menu items are cast from their index 0..2 to this enum in BuildTopBar, so the member
        /// order must stay the same as the order of recvNames.
        /// </summary>
        public enum ReceiveAction { RaiseAndShow, ShowBehind, Background }

        /// <summary>
        /// Holds the items, images and trash; every edit made here is persisted by calling its
        /// Save.
        /// </summary>
        readonly MemoStore _store;
        /// <summary>
        /// The item shown in the detail pane. Null means nothing is selected, and ShowItem then
        /// disables the four action buttons.
        /// </summary>
        MemoItem _current;

        SplitContainer _split;
        /// <summary>
        /// The splitter width requested through SplitPos. It is only used once, when the splitter
        /// is first placed at a real width.
        /// </summary>
        int _pendingSplit;
        /// <summary>
        /// Becomes true at that first placement. From then on SplitPos reads the live
        /// SplitterDistance instead of _pendingSplit.
        /// </summary>
        bool _splitApplied;

        Label _lblCount;
        Button _btnTrash;
        Label _lblDirty;
        TextBox _txtText;
        TextBox _txtUrl;
        TextBox _txtComment;
        TextBox _txtTags;
        ComboBox _cmbTagPick;
        Panel _imgHost;
        FlowLayoutPanel _imgFlow;
        Label _lblImgHint;
        Button _btnSave;
        Button _btnRegister;
        Button _btnSend;
        Button _btnDiscard;
        Panel _detailHost;
        Label _lblNoSelection;
        TableLayoutPanel _detailTable;
        FlowLayoutPanel _listFlow;
        Label _lblListEmpty;
        ComboBox _cmbSort;
        ComboBox _cmbTagFilter;
        TextBox _txtFilter;
        CheckBox _chkUnseen;
        CheckBox _chkHasImg;
        /// <summary>
        /// Index shared by _cmbSort's items and the switch in VisibleItems: 0 newest first, 1
        /// oldest first, 2 fewest draws first.
        /// </summary>
        int _sortMode;

        /// <summary>「辞書に登録」。成功時に true（メモはゴミ箱に移る）</summary>
        public Func<MemoItem, bool> RegisterHandler;
        /// <summary>「編集バッファへ追記」。本文を渡す</summary>
        public Action<string> SendToBufferHandler;
        /// <summary>分割線をユーザーが動かしたとき</summary>
        public Action SplitMovedHandler;
        /// <summary>
        /// 左右分割の位置（左＝詳細 の幅）。
        /// </summary>
        public int SplitPos
        {
            get
            {
                // Before layout, this returns the requested value, so a saved setting read back
                // early is not lost as 0.
                if (!_splitApplied) return _pendingSplit;
                // Any exception while reading SplitterDistance is turned into 0.
                try { return _split != null ? _split.SplitterDistance : 0; }
                catch { return 0; }
            }
            // Only stores the value. It has an effect only if set before the first placement in
            // BuildUI's SizeChanged handler; later sets do not move the splitter.
            set { _pendingSplit = value; }
        }

        /// <summary>
        /// 一覧の表示順。0=新しい順/1=古い順/2=引いた回数が少ない順
        /// </summary>
        public int SortMode
        {
            get { return _sortMode; }
            set
            {
                // Out-of-range or unchanged values are ignored.
                if (value < 0 || value > 2 || value == _sortMode) return;
                _sortMode = value;
                // Setting the index raises _cmbSort's SelectedIndexChanged. That handler rebuilds
                // the list if it is built and calls SortModeChangedHandler, so even a programmatic
                // set notifies the host.
                if (_cmbSort != null) _cmbSort.SelectedIndex = value;
            }
        }
        public Action SortModeChangedHandler;

        /// <summary>一覧のサムネイル読み込み用</summary>
        ThumbCache _thumbs;
        bool _listBuilt;      // 一覧は初めて表示するまで作らない
        bool _listStale;      // 外側からネタが入った
        /// <summary>
        /// Read by the thumbnail thread and increased on the UI thread, hence volatile. Each
        /// RefreshList takes a new value, and loads tagged with an older value stop or drop their
        /// image.
        /// </summary>
        volatile int _listGeneration; // 古いサムネ読み込みを打ち切るための世代番号

        /// <summary>
        /// True while code fills controls. MarkDirty and the tag combo handlers check it to ignore
        /// changes they did not cause.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Set by MarkDirty when the user edits the current item. Cleared by saving, by discarding
        /// at a prompt, or by loading another item.
        /// </summary>
        bool _dirty;

        readonly ToolTip _tips = new ToolTip();

        /// <summary>一覧のタイルの大きさ</summary>
        int _tileSize = 116;
        public int TileSize
        {
            get { return _tileSize; }
            set
            {
                // Only the four preset sizes are accepted, so a value such as 100 is silently
                // ignored.
                if (Array.IndexOf(TILE_SIZES, value) < 0) return;
                if (value == _tileSize) return;
                // The field is set before the combo index. The combo handler then sees v ==
                // _tileSize and returns, so a programmatic set does not raise
                // TileSizeChangedHandler and the list is rebuilt only once, on the line below.
                _tileSize = value;
                if (_cmbTile != null) _cmbTile.SelectedIndex = Array.IndexOf(TILE_SIZES, value);
                if (_listBuilt) RefreshList();
            }
        }
        public Action TileSizeChangedHandler;
        ComboBox _cmbTile;
        /// <summary>
        /// Order matches the combo entries 小/中/大/特大; the combo index maps to these values by
        /// position.
        /// </summary>
        static readonly int[] TILE_SIZES = { 84, 116, 160, 220 };

        Button _btnReceive;
        ContextMenuStrip _mnuReceive;
        ToolStripMenuItem[] _mnuReceiveItems;
        ToolStripMenuItem _mnuAutoLaunch;
        ReceiveAction _receiveAction = ReceiveAction.RaiseAndShow;
        bool _autoLaunch;
        public ReceiveAction OnReceive
        {
            get { return _receiveAction; }
            // These setters only redraw the button and menu checks. Only the menu clicks raise
            // ReceiveSettingsChangedHandler.
            set { _receiveAction = value; UpdateReceiveButtonLook(); }
        }
        public bool AutoLaunch
        {
            get { return _autoLaunch; }
            set { _autoLaunch = value; UpdateReceiveButtonLook(); }
        }
        public Action ReceiveSettingsChangedHandler;
        /// <summary>
        /// 自動起動の登録の入れ替え。引数は目標状態、戻り値は失敗時の説明（null＝成功）。
        /// </summary>
        public Func<bool, string> AutoLaunchChangingHandler;

        /// <summary>
        /// Height of the image row in the detail table, also used by ThumbSize.
        /// UpdateImageRowHeight recomputes it on every resize.
        /// </summary>
        int _imgRowH = 168; // 詳細ペイン上段・画像領域の高さ
        WheelRouter _wheelRouter;
        /// <summary>
        /// Replaced on each RefreshList. DrawOne and AfterRemovedFromList pass it to the store's
        /// Draw.
        /// </summary>
        List<MemoItem> _visible = new List<MemoItem>(); // 現在一覧に出ているもの（ガチャはこの中から引く）

        public MemoPanel(MemoStore store)
        {
            _store = store;
            _thumbs = new ThumbCache(store.Images);
            // ShowItem(null) must run after BuildUI because it writes to the controls. The tile
            // list itself is not built until OnActivated or another refresh.
            BuildUI();
            ShowItem(null);
            // フォーム上のどこにカーソルがあってもホイールを一覧へ
            _wheelRouter = new WheelRouter(_listFlow);
            // The filter is registered application-wide, so Dispose must remove it or it would
            // keep this control alive and routing wheel events.
            Application.AddMessageFilter(_wheelRouter);
        }

        protected override void Dispose(bool disposing)
        {
            // Removes the filter once and nulls it, so a repeated Dispose does not try to remove
            // it again.
            if (disposing && _wheelRouter != null)
            {
                Application.RemoveMessageFilter(_wheelRouter);
                _wheelRouter = null;
            }
            base.Dispose(disposing);
        }

        // ================================ UI構築 ================================

        void BuildUI()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(250, 250, 250);

            // 上：取り込み・ガチャ／下：左右分割（左＝詳細 / 右＝一覧）
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                Padding = new Padding(0), Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // A fixed 38 px row for the top bar; the split below takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            root.Controls.Add(BuildTopBar(), 0, 0);

            var split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel1, SplitterWidth = 6,
                Size = new Size(900, 500),                 // 最小幅を設定する前に大きさを与えておく
                Panel1MinSize = 240, Panel2MinSize = 140
            };
            _split = split;
            split.Panel1.Controls.Add(BuildDetail());
            split.Panel2.Controls.Add(BuildList());

            // 幅が決まった時に一度だけ適用
            bool applied = false;
            split.SizeChanged += (s, e) =>
            {
                if (applied) return;
                // Early SizeChanged events at small or default widths are skipped until the split
                // is at least 400 px wide.
                if (split.Width < 400) return;
                applied = true;
                _splitApplied = true;
                // The requested width is used only if it is at least Panel1MinSize (240);
                // otherwise 52% of the width is used. Example: width 1000 with nothing requested
                // gives want = 520.
                int want = _pendingSplit >= split.Panel1MinSize ? _pendingSplit : Math.Max(240, (int)(split.Width * 0.52));
                try
                {
                    int maxd = split.Width - split.SplitterWidth;
                    // Clamps want between Panel1MinSize and the width minus splitter and
                    // Panel2MinSize. Example: width 1000 and want 900 gives min(900, 994-140 =
                    // 854) = 854.
                    split.SplitterDistance = Math.Max(split.Panel1MinSize, Math.Min(want, maxd - split.Panel2MinSize));
                }
                catch { }
            };
            // 初期設定が済んでから動かされたときだけ知らせる
            split.SplitterMoved += (s, e) =>
            {
                // Forwards only moves that happen after the first placement has been decided.
                if (applied && SplitMovedHandler != null) SplitMovedHandler();
            };
            root.Controls.Add(split, 0, 1);

            Controls.Add(root);
        }

        Panel BuildTopBar()
        {
            var top = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.FromArgb(235, 240, 250) };

            var btnImport = new Button
            {
                Text = "📋 貼り付けて取り込み", Location = new Point(6, 5), Size = new Size(160, 28),
                Font = new Font("Meiryo UI", 8.5f), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 230, 250)
            };
            btnImport.FlatAppearance.BorderSize = 1;
            btnImport.Click += (s, e) => DoImport();
            top.Controls.Add(btnImport);

            var btnDraw = new Button
            {
                Text = "🎲 ガチャ", Location = new Point(172, 5), Size = new Size(100, 28),
                Font = new Font("Meiryo UI", 9.5f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 190, 60)
            };
            btnDraw.FlatAppearance.BorderSize = 0;
            btnDraw.Click += (s, e) => DrawOne();
            _tips.SetToolTip(btnDraw, "ランダムに1件引きます。違うと思ったらもう一度押してください");
            top.Controls.Add(btnDraw);

            _lblCount = new Label { Location = new Point(280, 11), AutoSize = true, Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.DimGray };
            top.Controls.Add(_lblCount);

            _btnTrash = new Button
            {
                Text = "🗑 ゴミ箱", Location = new Point(440, 5), Size = new Size(110, 28),
                Font = new Font("Meiryo UI", 8.5f), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(235, 235, 235)
            };
            _btnTrash.FlatAppearance.BorderSize = 1;
            _btnTrash.Click += (s, e) => OpenTrash();
            top.Controls.Add(_btnTrash);

            _cmbTile = new ComboBox
            {
                Location = new Point(330, 6), Size = new Size(88, 24),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Meiryo UI", 8.5f)
            };
            _cmbTile.Items.AddRange(new object[] { "小", "中", "大", "特大" });
            _cmbTile.SelectedIndex = Math.Max(0, Array.IndexOf(TILE_SIZES, _tileSize));
            _cmbTile.SelectedIndexChanged += (s, e) =>
            {
                // The index is clamped into the table, so an index of -1 (no selection) maps to
                // the smallest size instead of throwing.
                int v = TILE_SIZES[Math.Max(0, Math.Min(TILE_SIZES.Length - 1, _cmbTile.SelectedIndex))];
                // Returns early when the value did not change; this is also what makes a
                // programmatic TileSize set stay silent.
                if (v == _tileSize) return;
                _tileSize = v;
                if (_listBuilt) RefreshList();
                if (TileSizeChangedHandler != null) TileSizeChangedHandler();
            };
            _tips.SetToolTip(_cmbTile, "一覧のタイルの大きさ");
            top.Controls.Add(_cmbTile);

            _btnReceive = new Button
            {
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(430, 5), Size = new Size(112, 26),
                Font = new Font("Meiryo UI", 8.5f), FlatStyle = FlatStyle.Flat
            };
            _btnReceive.FlatAppearance.BorderSize = 1;
            _mnuReceive = new ContextMenuStrip { Font = new Font("Meiryo UI", 9f) };
            string[] recvNames = { "ネタ帳を開いて前面に出す", "ネタ帳に切り替えるが、裏のまま", "裏で受け取るだけ（表示も切り替えない）" };
            _mnuReceiveItems = new ToolStripMenuItem[recvNames.Length];
            for (int i = 0; i < recvNames.Length; i++)
            {
                // Copied into a per-iteration local so each Click lambda captures its own action.
                ReceiveAction act = (ReceiveAction)i;
                var it = new ToolStripMenuItem(recvNames[i]);
                // A menu choice updates the look and notifies the host; the auto-launch item has
                // its own path through ToggleAutoLaunch.
                it.Click += (s, e) => { _receiveAction = act; UpdateReceiveButtonLook(); if (ReceiveSettingsChangedHandler != null) ReceiveSettingsChangedHandler(); };
                _mnuReceiveItems[i] = it;
                _mnuReceive.Items.Add(it);
            }
            _mnuReceive.Items.Add(new ToolStripSeparator());
            _mnuAutoLaunch = new ToolStripMenuItem("起動していなければ、送ったときに起動する");
            _mnuAutoLaunch.Click += (s, e) => ToggleAutoLaunch();
            _mnuReceive.Items.Add(_mnuAutoLaunch);
            // Opens the menu just below the button's lower-left corner.
            _btnReceive.Click += (s, e) => _mnuReceive.Show(_btnReceive, new Point(0, _btnReceive.Height));
            _tips.SetToolTip(_btnReceive, "ブラウザの拡張機能から受け取ったときの動きを選びます");
            top.Controls.Add(_btnReceive);
            UpdateReceiveButtonLook();

            // 幅に合わせて右端のボタン（ゴミ箱・タイル・受信）を置く
            top.Resize += (s, e) =>
            {
                // Right-aligns the three controls, each slot further left of the previous one.
                // Example: w = 900 puts trash at 784, tile size at 688 and receive at 568. The
                // Math.Max floors stop them sliding left past the fixed buttons.
                int w = top.ClientSize.Width;
                _btnTrash.Location = new Point(Math.Max(300, w - 116), 5);
                _cmbTile.Location = new Point(Math.Max(200, w - 116 - 96), 6);
                _btnReceive.Location = new Point(Math.Max(88, w - 116 - 96 - 120), 5);
            };
            return top;
        }

        /// <summary>詳細ペイン（編集できる欄）。上＝画像 / 下＝編集ボックス で構成</summary>
        Control BuildDetail()
        {
            _detailHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };

            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8,
                Padding = new Padding(6, 4, 6, 4), Margin = new Padding(0),
                BackColor = Color.FromArgb(250, 250, 250)
            };
            // Kept so UpdateImageRowHeight can read the table's size and change row 1's height.
            _detailTable = tbl;
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));            // 0 画像ヘッダ
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, _imgRowH));      // 1 画像（＋・ドロップ可）
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));            // 2 メモ
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));            // 3 タグ
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));            // 4 URL（開く）
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));            // 5 本文ヘッダ
            // Row 6 is the only percent row, so the body text box absorbs all height left by the
            // fixed rows and the image row.
            tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));            // 6 本文 = 下端まで
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));            // 7 動作ボタン

            // 本文（ここが下端まで）
            {
                var h = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
                h.Controls.Add(new Label { Text = "本文", Location = new Point(0, 2), AutoSize = true, Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.Gray });
                // Shows the unsaved marker, and for a moment the saved message from FlashSaved.
                _lblDirty = new Label { Text = "", Location = new Point(40, 2), AutoSize = true, Font = new Font("Meiryo UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(200, 80, 0) };
                h.Controls.Add(_lblDirty);
                tbl.Controls.Add(h, 0, 5);
            }
            _txtText = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Meiryo UI", 9f), Margin = new Padding(0, 0, 0, 4)
            };
            // Every editable field feeds MarkDirty; it ignores changes made while _loading is
            // true.
            _txtText.TextChanged += (s, e) => MarkDirty();
            tbl.Controls.Add(_txtText, 0, 6);

            // URL
            {
                var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
                p.Controls.Add(new Label { Text = "URL:", Location = new Point(0, 6), AutoSize = true, Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.DimGray });
                _txtUrl = new TextBox { Location = new Point(40, 3), Size = new Size(200, 22), Font = new Font("Meiryo UI", 9f) };
                _txtUrl.TextChanged += (s, e) => MarkDirty();
                p.Controls.Add(_txtUrl);
                var btnOpen = new Button { Text = "開く", Size = new Size(52, 24), Location = new Point(248, 2), Font = new Font("Meiryo UI", 8f), FlatStyle = FlatStyle.Flat };
                btnOpen.FlatAppearance.BorderSize = 1;
                btnOpen.Click += (s, e) => OpenUrl();
                p.Controls.Add(btnOpen);
                p.Resize += (s, e) =>
                {
                    int w = p.ClientSize.Width;
                    // The Open button sits at the right edge, and the URL box fills the space
                    // between the label and the button, at least 60 px.
                    btnOpen.Location = new Point(Math.Max(100, w - 56), 2);
                    _txtUrl.Width = Math.Max(60, w - 40 - 60);
                };
                tbl.Controls.Add(p, 0, 4);
            }

            // メモ
            {
                var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
                p.Controls.Add(new Label { Text = "メモ:", Location = new Point(0, 6), AutoSize = true, Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.DimGray });
                _txtComment = new TextBox { Location = new Point(40, 3), Size = new Size(200, 22), Font = new Font("Meiryo UI", 9f) };
                _txtComment.TextChanged += (s, e) => MarkDirty();
                p.Controls.Add(_txtComment);
                p.Resize += (s, e) => _txtComment.Width = Math.Max(60, p.ClientSize.Width - 44);
                tbl.Controls.Add(p, 0, 2);
            }

            // タグ（カンマ区切り。手入力 / 右の選択肢から足す）
            {
                var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
                p.Controls.Add(new Label { Text = "タグ:", Location = new Point(0, 6), AutoSize = true, Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.DimGray });
                _txtTags = new TextBox { Location = new Point(40, 3), Size = new Size(160, 22), Font = new Font("Meiryo UI", 9f) };
                _txtTags.TextChanged += (s, e) => MarkDirty();
                p.Controls.Add(_txtTags);
                _cmbTagPick = new ComboBox
                {
                    Location = new Point(210, 3), Size = new Size(110, 22),
                    DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Meiryo UI", 8.5f)
                };
                _cmbTagPick.SelectedIndexChanged += (s, e) =>
                {
                    // Index 0 is the placeholder entry. Resetting to 0 re-enters this handler,
                    // which then returns at the <= 0 check.
                    if (_loading || _cmbTagPick.SelectedIndex <= 0) return;
                    AddTagToBox((string)_cmbTagPick.SelectedItem);
                    _cmbTagPick.SelectedIndex = 0;
                };
                _tips.SetToolTip(_cmbTagPick, "使ったことのあるタグから選んで足す");
                p.Controls.Add(_cmbTagPick);
                p.Resize += (s, e) =>
                {
                    int w = p.ClientSize.Width;
                    _cmbTagPick.Location = new Point(Math.Max(120, w - 114), 3);
                    _txtTags.Width = Math.Max(60, w - 44 - 118);
                };
                tbl.Controls.Add(p, 0, 3);
            }

            // 画像ヘッダ：貼り付けボタン
            {
                var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
                p.Controls.Add(new Label { Text = "画像", Location = new Point(0, 4), AutoSize = true, Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.DimGray });
                var btnPaste = new Button
                {
                    Text = "＋ 画像を貼り付け", Size = new Size(130, 24), Location = new Point(120, 0),
                    Font = new Font("Meiryo UI", 8.5f), FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(220, 230, 250)
                };
                btnPaste.FlatAppearance.BorderSize = 1;
                btnPaste.Click += (s, e) => PasteImageFromClipboard();
                p.Controls.Add(btnPaste);
                p.Resize += (s, e) => btnPaste.Location = new Point(Math.Max(40, p.ClientSize.Width - 134), 0);
                tbl.Controls.Add(p, 0, 0);
            }

            // 画像エリア（貼り付け・D&D対応）
            _imgHost = new Panel
            {
                Dock = DockStyle.Fill, Margin = new Padding(0),
                BackColor = Color.FromArgb(242, 242, 242), BorderStyle = BorderStyle.FixedSingle
            };
            // WrapContents is false, so pasted images form one horizontal strip that scrolls
            // sideways.
            _imgFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight, BackColor = Color.FromArgb(242, 242, 242),
                Margin = new Padding(0), Padding = new Padding(3), AllowDrop = true
            };
            _imgFlow.DragEnter += ImgDragEnter;
            _imgFlow.DragDrop += ImgDragDrop;
            _lblImgHint = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Text = "クリックでクリップボードの画像を貼り付け\r\n（画像ファイルをここにドロップしてもOK）",
                Font = new Font("Meiryo UI", 8.5f), ForeColor = Color.Gray,
                BackColor = Color.FromArgb(242, 242, 242), Cursor = Cursors.Hand,
                AllowDrop = true
            };
            // 案内ラベルが上に重なるので、ラベル側にも付ける
            _lblImgHint.Click += (s, e) => PasteImageFromClipboard();
            // The hint covers the strip when there are no images, so it needs its own click and
            // drop handlers.
            _lblImgHint.DragEnter += ImgDragEnter;
            _lblImgHint.DragDrop += ImgDragDrop;
            _imgHost.Controls.Add(_lblImgHint);
            _imgHost.Controls.Add(_imgFlow);
            // The hint sits on top of the strip; RefreshThumbnails only hides it, so the strip
            // shows once images exist.
            _lblImgHint.BringToFront();
            tbl.Controls.Add(_imgHost, 0, 1);

            // 動作：左から「保存 → 登録 → 送る → 破棄」
            {
                var bar = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.FromArgb(240, 240, 240) };
                _btnSave = MakeActionButton("💾 保存", Color.FromArgb(200, 220, 255));
                _btnRegister = MakeActionButton("📖 登録", Color.FromArgb(150, 210, 140));
                _btnSend = MakeActionButton("▶ 送る", Color.FromArgb(215, 230, 255));
                _btnDiscard = MakeActionButton("🗑 破棄", Color.FromArgb(255, 200, 190));
                _btnSave.Click += (s, e) => SaveCurrent(true);
                _btnRegister.Click += (s, e) => DoRegister();
                _btnSend.Click += (s, e) => DoSendToBuffer();
                _btnDiscard.Click += (s, e) => DoDiscard();
                _tips.SetToolTip(_btnSave, "本文・URL・メモの変更を保存します");
                _tips.SetToolTip(_btnRegister, "分類を選んで辞書の単語として登録します");
                _tips.SetToolTip(_btnSend, "本文を下の編集バッファへ追記します");
                _tips.SetToolTip(_btnDiscard, "ゴミ箱へ移します（あとで戻せます）");
                bar.Controls.AddRange(new Control[] { _btnSave, _btnRegister, _btnSend, _btnDiscard });
                bar.Resize += (s, e) =>
                {
                    int w = bar.ClientSize.Width, gap = 4;
                    // Four equal buttons with five 4 px gaps, each at least 64 px wide. Example: w
                    // = 360 gives (360-20)/4 = 85 px.
                    int bw = Math.Max(64, (w - gap * 5) / 4);
                    var bs = new[] { _btnSave, _btnRegister, _btnSend, _btnDiscard };
                    for (int i = 0; i < bs.Length; i++)
                    {
                        bs[i].Size = new Size(bw, 30);
                        bs[i].Location = new Point(gap + i * (bw + gap), 5);
                    }
                };
                tbl.Controls.Add(bar, 0, 7);
            }

            _lblNoSelection = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Meiryo UI", 9.5f), ForeColor = Color.Gray,
                BackColor = Color.FromArgb(250, 250, 250), Visible = false
            };
            // Every resize of the table recomputes the image row, which in turn resizes the
            // thumbnails.
            tbl.Resize += (s, e) => UpdateImageRowHeight();
            _detailHost.Controls.Add(_lblNoSelection);
            _detailHost.Controls.Add(tbl);
            return _detailHost;
        }

        /// <summary>画像の行の高さをペインの大きさに合わせる</summary>
        void UpdateImageRowHeight()
        {
            if (_detailTable == null) return;
            // Thumbnails are square and as tall as the row, so the row is limited by the usable
            // width, 12 px less than the table.
            int avail = _detailTable.ClientSize.Width - 12; // 画像は正方形（高さいっぱい）で並べるので、幅に収まる高さに合わせる
            int h = _detailTable.ClientSize.Height;
            if (avail <= 0 || h <= 0) return;
            // 上段が下を圧しすぎないように上限を置く
            int target = Math.Max(150, Math.Min(avail, (int)(h * 0.6)));
            // Changes of 2 px or less are ignored, which avoids repeated relayout for tiny
            // resizes.
            if (Math.Abs(target - _imgRowH) <= 2) return;
            _imgRowH = target;
            _detailTable.RowStyles[1].Height = target;
            ResizeThumbnails();
        }

        int ThumbSize()
        {
            // 12 px below the row height for padding and border, never less than 80 px.
            return Math.Max(80, _imgRowH - 12);
        }

        void ResizeThumbnails()
        {
            int sz = ThumbSize();
            foreach (var pb in _imgFlow.Controls.OfType<PictureBox>())
            {
                pb.Size = new Size(sz, sz);
            }
        }

        // ---- 一覧ペイン ----
        Control BuildList()
        {
            var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.FromArgb(246, 246, 246) };

            // 一覧の上：並べ替え・絞り込み
            var head = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.FromArgb(238, 238, 238) };
            _cmbSort = new ComboBox { Location = new Point(6, 6), Size = new Size(136, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Meiryo UI", 9.5f) };
            _cmbSort.Items.AddRange(new object[] { "新しい順", "古い順", "引いた回数が少ない順" });
            // Clamped so a _sortMode set before construction cannot produce an invalid index.
            _cmbSort.SelectedIndex = Math.Max(0, Math.Min(2, _sortMode));
            _cmbSort.SelectedIndexChanged += (s, e) =>
            {
                // Always calls RefreshList and SortModeChangedHandler, including when SortMode's
                // setter changed the index programmatically.
                _sortMode = _cmbSort.SelectedIndex;
                if (_listBuilt) RefreshList();
                if (SortModeChangedHandler != null) SortModeChangedHandler();
            };
            head.Controls.Add(_cmbSort);
            _cmbTagFilter = new ComboBox { Location = new Point(148, 6), Size = new Size(146, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Meiryo UI", 9.5f) };
            _cmbTagFilter.SelectedIndexChanged += (s, e) =>
            {
                // Checks _loading because RefreshTagChoices and ClearFilters rebuild or reset this
                // combo, and that would otherwise trigger nested rebuilds.
                if (_listBuilt && !_loading) RefreshList();
            };
            _tips.SetToolTip(_cmbTagFilter, "タグで絞り込む");
            head.Controls.Add(_cmbTagFilter);
            _txtFilter = new TextBox { Location = new Point(300, 6), Size = new Size(176, 26), Font = new Font("Meiryo UI", 10f) };
            _txtFilter.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                // Suppressing the key press stops the single-line TextBox from beeping on Enter.
                e.Handled = true; e.SuppressKeyPress = true;
                if (_listBuilt) RefreshList();
            };
            _tips.SetToolTip(_txtFilter, "本文・メモ・URL・タグから探す（Enter で実行）");
            head.Controls.Add(_txtFilter);
            var btnFind = new Button { Text = "🔍 検索", Size = new Size(78, 26), Location = new Point(482, 6), Font = new Font("Meiryo UI", 9f), FlatStyle = FlatStyle.Flat };
            btnFind.FlatAppearance.BorderSize = 1;
            btnFind.Click += (s, e) => { if (_listBuilt) RefreshList(); };
            head.Controls.Add(btnFind);
            _chkUnseen = new CheckBox
            {
                Text = "未評価のみ", Location = new Point(574, 10),
                AutoSize = true, Font = new Font("Meiryo UI", 9.5f)
            };
            _chkUnseen.CheckedChanged += (s, e) => { if (_listBuilt) RefreshList(); };
            head.Controls.Add(_chkUnseen);
            _chkHasImg = new CheckBox { Text = "画像あり", Location = new Point(574 + 106 + 10, 10), AutoSize = true, Font = new Font("Meiryo UI", 9.5f) };
            _chkHasImg.CheckedChanged += (s, e) => { if (_listBuilt) RefreshList(); };
            head.Controls.Add(_chkHasImg);
            var btnClear = new Button { Text = "解除", Size = new Size(62, 26), Location = new Point(790, 6), Font = new Font("Meiryo UI", 9f), FlatStyle = FlatStyle.Flat };
            btnClear.FlatAppearance.BorderSize = 1;
            btnClear.Click += (s, e) => ClearFilters();
            _tips.SetToolTip(btnClear, "絞り込みをすべて解除する");
            head.Controls.Add(btnClear);
            // チェックボックスの幅に合わせて後ろの部品を詰める
            head.Layout += (s, e) =>
            {
                _chkHasImg.Location = new Point(_chkUnseen.Right + 18, 10);
                btnClear.Location = new Point(_chkHasImg.Right + 14, 6);
            };
            // ネタをタイルで並べる
            _listFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight, BackColor = Color.FromArgb(246, 246, 246),
                Padding = new Padding(4)
            };
            _lblListEmpty = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Text = "ネタ帳は空です。\r\n「📋 貼り付けて取り込み」から追加してください。",
                Font = new Font("Meiryo UI", 9f), ForeColor = Color.Gray,
                BackColor = Color.FromArgb(246, 246, 246), Visible = false
            };
            // Both the empty label and the tile flow fill the panel; RefreshList toggles the
            // label's visibility.
            p.Controls.Add(_lblListEmpty);
            p.Controls.Add(_listFlow);
            // ヘッダは最後に足す（Dock=Top を先に確保させる）
            p.Controls.Add(head);
            return p;
        }

        void UpdateReceiveButtonLook()
        {
            // Guards calls made before the button and menu exist.
            if (_btnReceive == null) return;
            bool act = _receiveAction == ReceiveAction.RaiseAndShow;
            _btnReceive.Text = act ? "⬆ 受信で前面"
                             : _receiveAction == ReceiveAction.ShowBehind ? "受信でネタ帳表示"
                             : "受信しても裏のまま";
            _btnReceive.BackColor = act ? Color.FromArgb(200, 230, 200)
                                  : _receiveAction == ReceiveAction.ShowBehind ? Color.FromArgb(215, 228, 245)
                                  : Color.FromArgb(225, 225, 225);
            _btnReceive.ForeColor = _receiveAction == ReceiveAction.Background ? Color.DimGray : Color.Black;
            // Menu items are matched to the action by index, which relies on the enum order.
            for (int i = 0; i < _mnuReceiveItems.Length; i++)
                _mnuReceiveItems[i].Checked = ((int)_receiveAction == i);
            _mnuAutoLaunch.Checked = _autoLaunch;
        }

        /// <summary>
        /// 自動起動の登録を付け外しする。成功したら設定の変更を知らせる。
        /// </summary>
        void ToggleAutoLaunch()
        {
            bool want = !_autoLaunch;
            // With no handler assigned, err is null and the toggle counts as a success.
            string err = AutoLaunchChangingHandler != null ? AutoLaunchChangingHandler(want) : null;
            if (err != null)
            {
                MessageBox.Show(this, (want ? "自動起動の登録" : "自動起動の解除") + "ができませんでした。\r\n" + err,
                    "ネタ帳", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The flag changes only after the handler reports success, so a failed change leaves
            // the previous state and checkmark in place.
            _autoLaunch = want;
            UpdateReceiveButtonLook();
            if (ReceiveSettingsChangedHandler != null) ReceiveSettingsChangedHandler();
        }

        static Button MakeActionButton(string text, Color back)
        {
            return new Button
            {
                Text = text, Size = new Size(80, 30), Font = new Font("Meiryo UI", 8.5f),
                FlatStyle = FlatStyle.Flat, BackColor = back,
                FlatAppearance = { BorderSize = 1 }
            };
        }

        /// <summary>タブを開いたときに呼ぶ</summary>
        public void OnActivated()
        {
            // Does a full rebuild the first time and after MarkListStale; otherwise only refreshes
            // the counters.
            if (!_listBuilt || _listStale)
            {
                RefreshList();
            }
            else
            {
                UpdateCount();
            }
        }

        /// <summary>外から届いたネタを一覧に加えて表示する</summary>
        public void ShowFromExternal(MemoItem item)
        {
            // Saves pending edits without a prompt, then clears _current so the rebuild highlights
            // no tile before ShowItem selects the new one.
            if (_dirty && _current != null) SaveCurrent(false);
            _dirty = false;
            _current = null;
            RefreshList();
            ShowItem(item);
            var t = TileOf(item);
            // If current filters hide the item, TileOf returns null and the list is not scrolled,
            // though the item is still shown in the detail pane.
            if (t != null) _listFlow.ScrollControlIntoView(t);
        }

        /// <summary>外側からネタが入ったならもう一度並べる</summary>
        public void MarkListStale() { _listStale = true; }

        public void OnDeactivated()
        {
            // Only a Yes/No prompt: leaving the tab cannot be cancelled from here.
            if (_current == null || !_dirty) return;
            if (MessageBox.Show("編集内容が保存されていません。保存しますか？", "ネタ帳",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                SaveCurrent(false);
            }
            else
            {
                // "No" only clears the flag. The edit boxes keep the unsaved text until the next
                // ShowItem overwrites them.
                _dirty = false;
            }
        }

        void UpdateCount()
        {
            // Falls back to the store count if nothing has been listed.
            int shown = _visible != null ? _visible.Count : _store.Count;
            // The "shown" part appears only when filtering hides items. Example: 12 of 40 gives
            // "表示 12 件 ／ 全 40 件 ／ 未評価 N 件".
            _lblCount.Text = (shown != _store.Count ? "表示 " + shown + " 件 ／ " : "")
                + "全 " + _store.Count + " 件 ／ 未評価 " + _store.UnseenCount + " 件";
            int td = _store.TrashCount;
            // The trash count is in the button label only when the trash is not empty.
            _btnTrash.Text = td > 0 ? "🗑 ゴミ箱 (" + td + ")" : "🗑 ゴミ箱";
        }

        /// <summary>
        /// 今出ている一覧に並べる集合（収集→フィルタ→並べ）。ガチャもここから引く。
        /// </summary>
        List<MemoItem> VisibleItems()
        {
            // Trashed items are always excluded; each active filter adds another Where to the
            // chain.
            IEnumerable<MemoItem> items = _store.Items.Where(i => !i.Trashed);
            if (_chkUnseen != null && _chkUnseen.Checked)
                items = items.Where(i => i.DrawCount == 0);
            if (_chkHasImg != null && _chkHasImg.Checked)
                items = items.Where(i => i.Images != null && i.Images.Count > 0);
            string tag = SelectedFilterTag();
            if (tag != null) items = items.Where(i => i.HasTag(tag));
            // Null checks on the controls allow this to run before BuildList has created them.
            string kw = _txtFilter != null ? _txtFilter.Text : "";
            if (!string.IsNullOrWhiteSpace(kw))
                items = items.Where(i => i.Matches(kw));
            switch (_sortMode)
            {
                case 1: // 古い順（取り込んだ順）
                    // Sorting compares AddedAt as strings, with a missing value treated as "", so
                    // undated items come first in ascending order.
                    items = items.OrderBy(i => i.AddedAt ?? "");
                    break;
                case 2: // 引いた回数が少ない順
                    // Ties on draw count are broken by newest AddedAt first.
                    items = items.OrderBy(i => i.DrawCount).ThenByDescending(i => i.AddedAt ?? "");
                    break;
                default: // 新しい順＝取り込んだ順の逆（最後に入れたものが先頭に来る）
                    items = items.OrderByDescending(i => i.AddedAt ?? "");
                    break;
            }
            return items.ToList();
        }

        string SelectedFilterTag()
        {
            // Index 0 is the "all tags" entry, so it and no selection both mean no tag filter.
            if (_cmbTagFilter == null || _cmbTagFilter.SelectedIndex <= 0) return null;
            return _cmbTagFilter.SelectedItem as string;
        }
        void ClearFilters()
        {
            // _loading stops the tag combo from rebuilding on its own; the checkbox handlers do
            // not check it.
            _loading = true;
            try
            {
                _txtFilter.Text = "";
                _chkUnseen.Checked = false;
                _chkHasImg.Checked = false;
                if (_cmbTagFilter.Items.Count > 0) _cmbTagFilter.SelectedIndex = 0;
            }
            finally { _loading = false; }
            // One rebuild at the end applies all cleared filters together.
            RefreshList();
        }

        void RefreshTagChoices()
        {
            var tags = _store.AllTags();
            // The previous _loading value is restored rather than set to false, so a caller that
            // already set it keeps it set.
            bool old = _loading;
            _loading = true;
            try
            {
                // Remembers the filter tag across the rebuild. If that tag no longer exists,
                // IndexOf returns -1 and the selection falls back to "all".
                string keep = SelectedFilterTag();
                _cmbTagFilter.Items.Clear();
                _cmbTagFilter.Items.Add("(タグ: すべて)");
                foreach (string t in tags) _cmbTagFilter.Items.Add(t);
                int ix = keep != null ? _cmbTagFilter.Items.IndexOf(keep) : 0;
                _cmbTagFilter.SelectedIndex = ix >= 0 ? ix : 0;
                _cmbTagPick.Items.Clear();
                _cmbTagPick.Items.Add("＋ タグを選ぶ");
                foreach (string t in tags) _cmbTagPick.Items.Add(t);
                _cmbTagPick.SelectedIndex = 0;
            }
            finally { _loading = old; }
        }

        void AddTagToBox(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            // A throwaway MemoItem is used to parse and format the comma list, so the box uses the
            // same tag rules as saved items.
            var one = new MemoItem();
            one.SetTagText(_txtTags.Text);
            // A tag already present per HasTag is not added again.
            if (one.HasTag(tag)) return;
            one.Tags.Add(tag.Trim());
            _txtTags.Text = one.TagText();
        }

        void RefreshList()
        {
            _listBuilt = true;
            _listStale = false;
            // The counter is increased before the old tiles are disposed, so a running thumbnail
            // thread sees the mismatch and stops.
            int gen = ++_listGeneration;
            DisposeTiles();
            // Must run before VisibleItems, which reads the tag filter from the rebuilt combo.
            RefreshTagChoices();
            var items = VisibleItems();
            _visible = items;
            _lblListEmpty.Visible = items.Count == 0;
            // The empty message tells apart an empty store from filters that hide every item.
            _lblListEmpty.Text = _store.Count == 0
                ? "ネタ帳は空です。\r\n「📋 貼り付けて取り込み」から追加してください。"
                : "絞り込みに合うネタがありません。\r\n「解除」で絞り込みを外せます。";
            _listFlow.SuspendLayout();
            foreach (var item in items) _listFlow.Controls.Add(BuildTile(item));
            _listFlow.ResumeLayout();
            UpdateCount();
            HighlightSelectedTile();
            // Tiles exist at this point, so thumbnails posted back can find them by TileOf.
            StartThumbLoad(gen, items);
        }

        /// <summary>各タイルの先頭の画像を別スレッドで1枚ずつ読む（UIを固めない）</summary>
        void StartThumbLoad(int gen, List<MemoItem> items)
        {
            // 画像の一覧は画面側で写しておく（読む間に貼り付け・削除で変わっても困らないように）
            var work = items.Where(i => i.Images != null && i.Images.Count > 0).Select(i => (item: i, images: i.Images.ToArray())).ToList();
            if (work.Count == 0) return;
            try
            {
                // Forces a handle so BeginInvoke has a target even before the control has been
                // shown.
                if (!IsHandleCreated) CreateControl();
            }
            catch { }
            Control marshal;
            if (!IsHandleCreated)
            {
                marshal = FindForm();
            }
            else
            {
                marshal = this;
            }
            // With no window handle anywhere, nothing can receive the thumbnails. _listBuilt is
            // then cleared so the next OnActivated rebuilds the list.
            if (marshal == null || !marshal.IsHandleCreated)
            {
                _listBuilt = false;
                return;
            }
            var th = new Thread(() =>
            {
                foreach (var (item, images) in work)
                {
                    // Stops as soon as a newer rebuild has started.
                    if (gen != _listGeneration) return;
                    Image img = null;
                    // Tries each image of the item in order and uses the first one that loads, so
                    // a missing first file does not leave the tile blank.
                    foreach (string fn in images)
                    {
                        try { img = _thumbs.Get(fn); }
                        catch { }
                        if (img != null) break;
                    }
                    if (img == null) continue;
                    try
                    {
                        // If the marshal control is gone, the image is disposed here because
                        // nothing else will take ownership.
                        if (marshal.IsDisposed || !marshal.IsHandleCreated) { img.Dispose(); return; }
                        marshal.BeginInvoke((Action)(() =>
                        {
                            // Checked again on the UI thread, because a rebuild may have happened
                            // between posting and running.
                            if (gen != _listGeneration) { img.Dispose(); return; }
                            ApplyThumb(item, img);
                        }));
                    }
                    catch
                    {
                        img.Dispose();
                        return;
                    }
                }
            })
            { IsBackground = true, Name = "ThumbLoad" };
            th.Start();
        }
        void ApplyThumb(MemoItem item, Image img)
        {
            var tile = TileOf(item);
            if (tile == null || tile.IsDisposed) { img.Dispose(); return; }
            // Controls[0] is the body that BuildTile added; it is a PictureBox only for items that
            // had images when the tile was built.
            var pb = tile.Controls.Count > 0 ? tile.Controls[0] as PictureBox : null;
            if (pb == null || pb.IsDisposed) { img.Dispose(); return; }
            var old = pb.Image;
            pb.Image = img;
            // The tile now owns the new image, and the replaced one is disposed.
            if (old != null) old.Dispose();
        }

        /// <summary>一覧の1件を作る。画像があれば画像枠（後で読み込む）、なければ本文の先頭</summary>
        Panel BuildTile(MemoItem item)
        {
            // Tag = item is how TileOf and HighlightSelectedTile find a tile's item; they compare
            // references.
            var tile = new Panel
            {
                Size = new Size(_tileSize, _tileSize),
                Margin = new Padding(4), Padding = new Padding(3),
                BackColor = Color.LightGray, Tag = item
            };
            Control body;
            if (item.Images != null && item.Images.Count > 0)
            {
                body = new PictureBox
                {
                    Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White
                };
            }
            else
            {
                // The preview length grows with tile size: 84 gives 45 chars, 116 gives 90, 160
                // gives 170, 220 gives 330.
                int chars = _tileSize <= 90 ? 45 : _tileSize <= 130 ? 90 : _tileSize <= 180 ? 170 : 330;
                body = new Label
                {
                    Dock = DockStyle.Fill, Text = item.TileText(chars),
                    Font = new Font("Meiryo UI", 8f), ForeColor = Color.FromArgb(60, 60, 60),
                    BackColor = Color.White, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(3)
                };
            }
            body.Cursor = Cursors.Hand;
            tile.Cursor = Cursors.Hand;
            tile.Controls.Add(body);
            _tips.SetToolTip(body, item.Headline(80));
            MouseEventHandler sel = (s, e) => SelectItem(item);
            // The handler goes on both tile and body because the docked body covers almost the
            // whole tile.
            tile.MouseDown += sel;
            body.MouseDown += sel;
            return tile;
        }

        /// <summary>作り直しのとき、捨てるタイルのサムネを解放する</summary>
        void DisposeTiles()
        {
            // Copied first so the collection can be cleared and the tiles disposed without
            // changing it during enumeration.
            var old = new Control[_listFlow.Controls.Count];
            _listFlow.Controls.CopyTo(old, 0);
            _listFlow.Controls.Clear();
            foreach (var tile in old)
            {
                foreach (var pb in tile.Controls.OfType<PictureBox>())
                {
                    // Images are detached before disposal, so they are released now and the
                    // PictureBox does not keep a disposed image.
                    if (pb.Image != null) { var im = pb.Image; pb.Image = null; im.Dispose(); }
                }
                tile.Dispose();
            }
        }

        void HighlightSelectedTile()
        {
            foreach (Control c in _listFlow.Controls)
            {
                // Highlights by reference equality with _current; with nothing selected, every
                // tile is grey.
                c.BackColor = (c.Tag == _current) ? Color.FromArgb(255, 150, 0) : Color.LightGray;
            }
        }

        Panel TileOf(MemoItem item)
        {
            return _listFlow.Controls.OfType<Panel>().FirstOrDefault(p => p.Tag == item);
        }

        void SelectItem(MemoItem item)
        {
            // Clicking the current tile again does nothing and raises no prompt.
            if (item == _current) return;
            if (!ConfirmLeaveCurrent()) return;
            ShowItem(item);
            var t = TileOf(item);
            if (t != null) _listFlow.ScrollControlIntoView(t);
        }

        /// <summary>選択を離れてよいか（未保存なら問い合わせる）。キャンセルなら false</summary>
        bool ConfirmLeaveCurrent()
        {
            if (_current == null || !_dirty) return true;
            var r = MessageBox.Show("編集内容が保存されていません。保存しますか？", "ネタ帳",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // Cancel keeps the current item and its edits, and the caller aborts.
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.Yes) SaveCurrent(false);
            else _dirty = false;
            return true;
        }

        /// <summary>詳細ペインへ表示する（null なら「選択してください」の案内）</summary>
        void ShowItem(MemoItem item)
        {
            // _loading stays true while the boxes are filled, so their TextChanged events do not
            // mark the item dirty.
            _loading = true;
            _current = item;
            _dirty = false;
            bool has = item != null;
            _lblNoSelection.Visible = !has;
            _lblNoSelection.Text = _store.Count == 0
                ? "右の一覧にネタがありません。"
                : "右の一覧から選ぶか、「🎲 ガチャ」を押してください。";
            // The hint label is brought above the table only when nothing is selected; otherwise
            // it is just hidden.
            if (!has) _lblNoSelection.BringToFront();
            foreach (var b in new[] { _btnSave, _btnRegister, _btnSend, _btnDiscard })
                b.Enabled = has;
            // Stored text is converted to CRLF so the multiline TextBox shows line breaks.
            _txtText.Text = has ? MemoStore.ToCrLf(item.Text) : "";
            _txtUrl.Text = has ? (item.Url ?? "") : "";
            _txtComment.Text = has ? (item.Comment ?? "") : "";
            _txtTags.Text = has ? item.TagText() : "";
            RefreshThumbnails();
            // _loading is cleared before the label update so the display reflects the clean state
            // just set.
            _loading = false;
            UpdateDirtyLabel();
            HighlightSelectedTile();
        }

        // ---- 編集状態 ----

        /// <summary>選択中のメモを実際に編集したときだけ印を付ける（読み込み中は無視）</summary>
        void MarkDirty()
        {
            if (_loading || _current == null) return;
            _dirty = true;
            UpdateDirtyLabel();
        }

        void UpdateDirtyLabel()
        {
            _lblDirty.Text = _dirty ? "● 未保存" : "";
            _btnSave.BackColor = _dirty ? Color.FromArgb(255, 190, 60) : Color.FromArgb(200, 220, 255);
        }

        /// <summary>編集欄の内容を保存する。flash=true なら「保存しました」を一瞬出す</summary>
        void SaveCurrent(bool flash)
        {
            if (_current == null) return;
            // All four boxes are written back regardless of which one changed.
            _current.Text = _txtText.Text;
            _current.Url = _txtUrl.Text;
            _current.Comment = _txtComment.Text;
            _current.SetTagText(_txtTags.Text);
            _store.Save();
            _dirty = false;
            UpdateDirtyLabel();
            // 一覧に残るなら、そのタイルだけ差し替える
            if (VisibleItems().Contains(_current) && _visible.Contains(_current))
            {
                RefreshTileOf(_current);
                // Saved tags may add new choices to the tag combos.
                RefreshTagChoices();
            }
            else
            {
                RefreshList();
                HighlightSelectedTile();
            }
            if (flash) FlashSaved();
        }

        void FlashSaved()
        {
            _lblDirty.ForeColor = Color.FromArgb(0, 130, 60);
            _lblDirty.Text = "保存しました";
            // A one-shot timer of 1.2 s. Its handler stops and disposes it, then restores the
            // label colour and normal dirty text.
            var t = new System.Windows.Forms.Timer { Interval = 1200 };
            t.Tick += (s, e) =>
            {
                t.Stop(); t.Dispose();
                _lblDirty.ForeColor = Color.FromArgb(200, 80, 0);
                UpdateDirtyLabel();
            };
            t.Start();
        }

        /// <summary>一覧の1件だけ作り直す（全部作り直すと場所が飛ぶ）</summary>
        void RefreshTileOf(MemoItem item)
        {
            var old = TileOf(item);
            if (old == null) { RefreshList(); return; }
            // The new tile is inserted at the old tile's index so the grid keeps its order and
            // scroll position.
            int ix = _listFlow.Controls.GetChildIndex(old);
            var tile = BuildTile(item);
            _listFlow.SuspendLayout();
            _listFlow.Controls.Add(tile);
            _listFlow.Controls.SetChildIndex(tile, ix);
            _listFlow.Controls.Remove(old);
            foreach (var pb in old.Controls.OfType<PictureBox>())
            {
                // The old tile's thumbnail is disposed explicitly before the tile itself.
                if (pb.Image != null) { var im = pb.Image; pb.Image = null; im.Dispose(); }
            }
            old.Dispose();
            _listFlow.ResumeLayout();
            HighlightSelectedTile();
            // Reuses the current generation so this single load is not treated as stale by the
            // check in StartThumbLoad.
            StartThumbLoad(_listGeneration, new List<MemoItem> { item });
        }

        // ---- 取り込み ----

        void DoImport()
        {
            if (!ConfirmLeaveCurrent()) return;
            using (var dlg = new MemoImportDialog())
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                var item = _store.Import(dlg.RawText, dlg.Url, dlg.Comment, false);
                // The store returns null when the body is empty; nothing is added then.
                if (item == null)
                {
                    MessageBox.Show("本文が空だったので、取り込みませんでした。", "取り込み",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                RefreshList();
                ShowItem(item);
                var tile = TileOf(item);
                if (tile != null) _listFlow.ScrollControlIntoView(tile);
            }
        }

        // ---- ガチャ ----

        void DrawOne()
        {
            if (!ConfirmLeaveCurrent()) return;
            // Passes the current item and the filtered list; the choice of item is left to the
            // store.
            var item = _store.Draw(_current, _visible);
            if (item == null)
            {
                // A null draw clears the detail pane.
                ShowItem(null);
                return;
            }
            // Marked before ShowItem and UpdateCount so the unseen count reflects this draw; the
            // tile order is not updated until the next rebuild.
            _store.MarkDrawn(item);
            ShowItem(item);
            UpdateCount();
            var t = TileOf(item);
            if (t != null) _listFlow.ScrollControlIntoView(t);
        }

        /// <summary>「辞書に登録」。成功したらネタ帳からはゴミ箱に移す</summary>
        void DoRegister()
        {
            if (_current == null || RegisterHandler == null) return;
            // Saves first so the handler gets the edited text, not the stored one.
            if (_dirty) SaveCurrent(false);
            // A false result leaves the item in the list.
            if (!RegisterHandler(_current)) return; // 失敗・キャンセルなら残す
            _store.MoveToTrash(_current);
            AfterRemovedFromList();
        }

        void DoSendToBuffer()
        {
            if (_current == null || SendToBufferHandler == null) return;
            SendToBufferHandler(_txtText.Text);    // 編集中の本文を渡す（メモは残す）
        }

        void DoDiscard()
        {
            if (_current == null) return;
            // No confirmation; the item goes to the store's trash, which can restore it.
            _store.MoveToTrash(_current);
            AfterRemovedFromList();
        }

        void AfterRemovedFromList()
        {
            _dirty = false;
            // Cleared before the rebuild so no tile stays highlighted. The next item is then drawn
            // from the new _visible.
            _current = null;
            RefreshList();
            var next = _store.Draw(null, _visible); // 残りから引き直して続けられるように
            if (next == null) ShowItem(null);
            else ShowItem(next);
        }

        /// <summary>「🗑 ゴミ箱」を開く</summary>
        void OpenTrash()
        {
            if (!ConfirmLeaveCurrent()) return;
            using (var dlg = new MemoTrashDialog(_store))
            {
                dlg.ShowDialog(FindForm());
            }
            // The dialog may delete or trash the current item. Both cases clear the selection and
            // show another drawn item.
            bool wasCur = _current != null && (!_store.Items.Contains(_current) || _current.Trashed);
            if (wasCur) { _current = null; _dirty = false; }
            RefreshList();
            if (wasCur) ShowItem(_store.Draw(null, _visible));
        }

        // ---- 画像 ----

        void RefreshThumbnails()
        {
            // Images from the previous item are disposed before the new ones load.
            ClearThumbnails();
            if (_current == null)
            {
                // Hidden for no selection, because there is nothing to paste into.
                _lblImgHint.Visible = false;
                return;
            }
            _lblImgHint.Visible = _current.Images.Count == 0;
            // Iterates a copy; name and path are captured per iteration for the click handler.
            foreach (var name in _current.Images.ToList())
            {
                string path = _store.ImagePath(name);
                var img = ImageFolder.LoadUnlocked(path);
                // Images that fail to load are skipped.
                if (img == null) continue; // 読めない画像は出さない
                var pb = new PictureBox
                {
                    Size = new Size(ThumbSize(), ThumbSize()), Margin = new Padding(3),
                    SizeMode = PictureBoxSizeMode.Zoom, Image = img,
                    BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                    Cursor = Cursors.Hand
                };
                pb.MouseUp += (s, e) =>
                {
                    // Left click opens the viewer and right click asks to delete; other buttons do
                    // nothing.
                    if (e.Button == MouseButtons.Left) EntryImageViewer.Show(this, path);
                    else if (e.Button == MouseButtons.Right) DeleteImage(name);
                };
                _tips.SetToolTip(pb, "クリックで拡大 / 右クリックで削除");
                _imgFlow.Controls.Add(pb);
            }
        }

        void ClearThumbnails()
        {
            // Copied first so the flow can be cleared before each control and its image is
            // disposed.
            var arr = new Control[_imgFlow.Controls.Count];
            _imgFlow.Controls.CopyTo(arr, 0);
            _imgFlow.Controls.Clear();
            foreach (var c in arr)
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

        void ImgDragEnter(object sender, DragEventArgs e)
        {
            // Offers Copy only for file drops while an item is selected; anything else is refused.
            e.Effect = (_current != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        void ImgDragDrop(object sender, DragEventArgs e)
        {
            if (_current == null) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;
            int added = 0;
            foreach (var f in files)
            {
                // The store returns null for files it does not accept, and those are skipped.
                string name = _store.AddImageFromFile(f);
                if (name == null) continue;
                _current.Images.Add(name);
                added++;
            }
            // Saves once after all files and refreshes only if at least one was added.
            if (added > 0)
            {
                _store.Save();
                RefreshThumbnails();
                RefreshTileOf(_current); // 一覧のタイルにも画像を出す
            }
        }

        public void PasteImageFromClipboard()
        {
            if (_current == null) return;
            try
            {
                // A bitmap on the clipboard takes precedence over a copied file list.
                if (Clipboard.ContainsImage())
                {
                    // The clipboard image is disposed after the store has added it.
                    using (var img = Clipboard.GetImage())
                    {
                        string name = _store.AddImage(img);
                        if (name != null)
                        {
                            _current.Images.Add(name);
                            _store.Save();
                            RefreshThumbnails();
                            RefreshTileOf(_current);
                        }
                    }
                    return;
                }
                if (Clipboard.ContainsFileDropList())
                {
                    int added = 0;
                    foreach (var f in Clipboard.GetFileDropList())
                    {
                        string name = _store.AddImageFromFile(f);
                        if (name == null) continue;
                        _current.Images.Add(name);
                        added++;
                    }
                    // If the copied files yield no usable image (for example only a .txt file),
                    // execution falls through to the "no image" message.
                    if (added > 0)
                    {
                        _store.Save();
                        RefreshThumbnails();
                        RefreshTileOf(_current);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the paste is reported, and the "no image" message is not
                // shown.
                MessageBox.Show("画像を貼り付けられませんでした: " + ex.Message, "画像を貼り付け", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show("クリップボードに画像がありません。", "画像を貼り付け",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void DeleteImage(string fileName)
        {
            if (_current == null) return;
            if (MessageBox.Show("この画像を削除しますか？", "確認",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The name is removed from the item, the file is deleted, and the store is saved; then
            // both the detail strip and the tile are redrawn.
            _current.Images.Remove(fileName);
            _store.DeleteImageFile(fileName);
            _store.Save();
            RefreshThumbnails();
            RefreshTileOf(_current);
        }

        void OpenUrl()
        {
            string u = (_txtUrl.Text ?? "").Trim();
            if (u.Length == 0) return;
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("http:// または https:// で始まるURLのみ開けます。", "URLを開く",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Passes the URL to Process.Start; a failure to launch is ignored without a message.
            try { Process.Start(u); } catch { }
        }
    }
}

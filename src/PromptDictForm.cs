/*
 * Runs a Windows Forms window for a prompt word dictionary. A category tree sits on the left, the
 * selected category's words appear on the right as buttons, thumbnail tiles or an editable grid,
 * and a text buffer below collects clicked words joined by the chosen comma style. LoadData reads
 * the dictionary JSON once at construction, and SaveData rewrites it after every change. Window
 * layout and view settings go to a separate JSON file through SaveWindowPos, which stays silent
 * until ShowWithRestore marks the window ready. Two pseudo nodes at the top of the tree switch the
 * right side to the memo panel or to a filtered view across all categories. Text arriving through
 * MemoReceiver is marshalled onto the UI thread and added to the memo store, and sending tries a
 * length-prefixed TCP message on the local machine before falling back to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace PromptDictionary
{
    /// <summary>
    /// Most methods share three pieces of state: _data is the dictionary held in memory, the tree's
    /// selected node decides what RefreshWords draws, and _txtBuffer holds the text that DoSendToSD
    /// sends.
    /// </summary>
    public class PromptDictForm : Form
    {
        /// <summary>
        /// The settings file sits next to the executable rather than next to the dictionary, so
        /// passing another dictionary path to the constructor does not change where layout and view
        /// settings are stored.
        /// </summary>
        private static readonly string DICT_POS_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dict_window.json");

        // ── 単語の見本画像タイル ────────────────────────────
        // 「🖼 サムネイル」モードで、単語を並べるときのタイルの一辺の大きさ。
        private int _wordTileSize = 116; // 小=84, 中=116, 大=160, 特大=220 から選ぶ
        /// <summary>
        /// The entries follow the order of the size combo's items, so a combo index maps straight
        /// to a pixel size. A saved ThumbSize that is not in this array falls back to 116 in
        /// BuildUI.
        /// </summary>
        private static readonly int[] WORD_TILE_SIZES = { 84, 116, 160, 220 };
        /// <summary>
        /// Point size of the buffer text; BuildUI accepts a saved value only between 6 and 20, and
        /// otherwise uses 9.
        /// </summary>
        private float _bufFontSize = 9f;
        /// <summary>
        /// Height in pixels of the bottom buffer pane. It is applied to the main splitter once that
        /// splitter is tall enough, and it is updated whenever the user drags the splitter
        /// afterwards.
        /// </summary>
        private int _bufH = 260;
        /// <summary>
        /// Width of the category tree pane. It is applied together with the buffer height and
        /// changes only when the vertical splitter is dragged after the window is ready.
        /// </summary>
        private int _treeW = 160;

        // ── 単語の検索結果 ──────────────────────────────────
        // 検索欄の候補一覧 (_lstSearchResult) に出す一行。
        private class SearchHit
        {
            /// <summary>
            /// The hit holds the live entry object rather than a copy of its text, so
            /// ApplySearchSelection reads the current prompt. ToString is both what the candidate
            /// list shows and the line that FindDuplicateLines reports.
            /// </summary>
            public DictEntry Entry { get; }
            public string CategoryName { get; }
            public SearchHit(DictEntry entry, string categoryName)
            {
                Entry = entry;
                CategoryName = categoryName;
            }
            public override string ToString()
                => $"{Entry.Label}  [{Entry.Value}]  カテゴリ：{CategoryName}";
        }

        // ── ウィンドウ位置・状態（保存用クラス・フィールド）─────────
        private class WindowPos
        {
            /// <summary>
            /// Bounds are stored in pixels at the DPI recorded in Dpi, so ShowWithRestore can
            /// rescale them when the window reopens on a screen with a different scale.
            /// </summary>
            public int X { get; set; }
            public int Y { get; set; }
            public int W { get; set; }
            public int H { get; set; }
            /// <summary>
            /// A settings file without this field counts as 96 DPI, which gives a scale factor of
            /// exactly 1 when the current screen is also at 96.
            /// </summary>
            public int Dpi { get; set; } = 96;
            public bool Maximized { get; set; }
            public int BufH { get; set; } = 260;
            public int TreeW { get; set; } = 160;
            public int MemoSplit { get; set; }
            public int TileSize { get; set; } = 116;
            public bool RaiseOnReceive { get; set; } = true;
            /// <summary>
            /// -1 means no mode was stored. SavedReceiveAction then falls back to RaiseOnReceive,
            /// and SaveWindowPos writes both fields so that either reading gives the same answer.
            /// </summary>
            public int ReceiveMode { get; set; } = -1;
            public bool AutoLaunch { get; set; }
            public bool ThumbMode { get; set; }
            public int ThumbSize { get; set; } = 116;
            public float BufFont { get; set; } = 9f;
            public int SortMode { get; set; }
        }

        /// <summary>
        /// This starts empty and is replaced by LoadData in the constructor, either with the file's
        /// contents or with a one-category sample.
        /// </summary>
        private DictionaryData _data = new DictionaryData();
        private readonly string _dictPath;
        /// <summary>
        /// Set only when reading or parsing the file throws. SaveData clears it after the
        /// timestamped copy has been made.
        /// </summary>
        private bool _dictReadFailed; // 読めなかった辞書ファイルは、最初の保存の前に別名で残す
        /// <summary>
        /// A single ToolTip instance serves every button and tile. Disposed word controls are not
        /// removed from it explicitly.
        /// </summary>
        private readonly ToolTip _sharedToolTip = new ToolTip();
        private TreeView _tree;
        private FlowLayoutPanel _wordPanel;
        private Panel _wordScroll;
        private ComboBox _cmbComma;
        private Button _btnEditMode;
        private Panel _catEditBar;
        private TextBox _txtSearch;
        private ListBox _lstSearchResult;
        private Panel _searchResultPanel;
        private TextBox _txtBuffer;
        /// <summary>
        /// Single-level undo: the buffer text as it was before the last wildcard or memo append.
        /// UndoBuffer swaps it with the current text, so pressing undo a second time restores the
        /// newer text.
        /// </summary>
        private string _undoBuffer;
        private Button _btnSend;
        /// <summary>
        /// This is captured right after the button is built, so FlashSendButton can put the label
        /// back after showing a temporary result.
        /// </summary>
        private string _btnSendDefaultText;
        private Timer _flashTimer;
        private Button _btnClear;
        private bool _editMode;
        /// <summary>
        /// Together with _lastRenderedEdit and _lastRenderedThumb, this records what the word panel
        /// currently shows, so an unforced RefreshWords can skip the rebuild. Setting it to null
        /// makes the next call rebuild.
        /// </summary>
        private DictCategory _lastRenderedCat;
        private bool _lastRenderedEdit;

        // ── サムネイル表示 ────────────────────────────
        private bool _thumbMode;
        private bool _lastRenderedThumb;
        private CheckBox _chkThumb;
        private ComboBox _cmbThumbSize;
        private ComboBox _cmbBufFont;

        // ── ドラッグ ──
        private TreeNode _dragNode;

        // ── エントリードラッグ ──
        private DictEntry _dragEntry;
        /// <summary>
        /// _dragEntry is the word being dragged between panels in edit mode. A drop only reorders
        /// when both the dragged word and the target word are found in the category being drawn.
        /// </summary>
        private DictCategory _dragEntryCat;

        // ── ネタ帳（ツリー最上段の擬似分類）──────────────────────
        // Tag に特別な文字列を入れて、通常ノードと区別する。
        private const string MEMO_NODE_TAG = "__MEMO__";
        /// <summary>
        /// These tags are strings, so "Tag as DictCategory" gives null for both pseudo nodes. That
        /// is how the category reordering, the edit bar and the add-word fallback leave them out.
        /// </summary>
        private const string CROSS_NODE_TAG = "__CROSS__";

        // ── 横断ビュー：すべての単語を、分類の枠なくひとつに並べて絞り込む ──
        private bool _crossMode;
        /// <summary>
        /// These controls belong to the filter row of the cross view. BuildCrossBar creates them,
        /// and they stay in row 1 of the word area, which has zero height outside the cross view.
        /// </summary>
        private Panel _crossBar;
        private ComboBox _cwSort;
        private ComboBox _cwTag;
        private TextBox _cwFilter;
        private CheckBox _cwHasImg;
        private Label _cwCount;
        private int _cwSortMode;       // 0=分類順, 1=表示名順, 2=プロンプト順
        private bool _crossShowAll;    // 絞り込みなしで全件を出すことを、本人が選んだ印
        /// <summary>
        /// The memo store is shared with _memoPanel. ApplyExternalAdd and RegisterMemoToDictionary
        /// also read and write it directly.
        /// </summary>
        private MemoStore _memo;
        private MemoPanel _memoPanel;
        /// <summary>
        /// _dictImages is the image folder of the dictionary, and _dictThumbs reads tile images
        /// from it for MakeWordTile.
        /// </summary>
        private ImageFolder _dictImages;
        private ThumbCache _dictThumbs;
        private MemoReceiver _receiver;
        private WheelRouter _wordWheel; // 候補欄の上では単語一覧へ回さない
        private Panel _rightHost;       // 単語一覧とネタ帳を重ねておく板
        private Control _wordArea;      // 単語一覧側（検索欄／横断ビューの絞り込み欄／単語一覧）
        private SplitContainer _mainSplit;
        private SplitContainer _midSplit;
        private bool _bufHApplied;       // バッファ高さを一度だけ適用
        /// <summary>
        /// Loaded once by BuildUI. The memo panel settings, the constructor's AutoLaunch check and
        /// the splitter defaults all read it.
        /// </summary>
        private WindowPos _savedPos;
        private bool _ready;             // 初期配置が終わるまでは位置保存を止める
        private Point _restoredLocation; // 復元後の位置
        private Size _restoredSize;      // 復元後のサイズ
        /// <summary>
        /// This is compared with Environment.TickCount in milliseconds; ShowWithRestore sets it
        /// three seconds ahead.
        /// </summary>
        private int _suppressUntil;      // この時刻までは元に戻す
        /// <summary>
        /// These are the two window messages that WndProc watches during the restore period. Either
        /// one can follow a move or a change in scale when the window appears.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;
        private const int WM_WINDOWPOSCHANGED = 0x0047;
        /// <summary>
        /// Local TCP port and four-byte ASCII marker that open every message written by
        /// TrySendToSDWFAsync.
        /// </summary>
        private const int SDWF_LISTEN_PORT = 51888;
        private const string SDWF_LISTEN_MAGIC = "SDWD";
        /// <summary>
        /// This is the fixed number of words per row in the button and edit layouts. Rows never
        /// wrap, so a category of 25 words becomes three rows holding 10, 10 and 5 words.
        /// </summary>
        private const int WORDS_PER_ROW = 10;

        // ── コンストラクタ ──────────────────────────────────
        public PromptDictForm(string dictPathOverride = null)
        {
            // The order matters here. LoadData must fill _data before BuildUI reads its comma
            // mode, BuildUI loads _savedPos before the AutoLaunch check below reads it, and
            // RefreshTree needs the tree that BuildUI creates. The receiver starts before the
            // window has a handle, and OnExternalAdd answers with a message in that case.
            _dictPath = string.IsNullOrEmpty(dictPathOverride) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dictionary.json") : dictPathOverride;
            // Entry images live in a dict_images folder beside the dictionary file; when the path
            // has no directory part, the executable's folder is used instead.
            _dictImages = new ImageFolder(Path.Combine(Path.GetDirectoryName(_dictPath) ?? AppDomain.CurrentDomain.BaseDirectory, "dict_images"));
            _dictThumbs = new ThumbCache(_dictImages);
            LoadData();
            _memo = new MemoStore(AppDomain.CurrentDomain.BaseDirectory);
            BuildUI();
            RefreshTree();
            _receiver = new MemoReceiver(OnExternalAdd);
            _receiver.Start();
            // Registration is done again at each start, but only when the saved AutoLaunch setting
            // is on. Toggling the setting later goes through the memo panel's
            // AutoLaunchChangingHandler instead.
            if (_savedPos.AutoLaunch)
            {
                UrlProtocol.Register();
            }
            // ホイールを単語一覧へ回す。候補欄の上にマウスがあるときは回さない。
            _wordWheel = new WheelRouter(_wordScroll)
            {
                Suppress = () => _searchResultPanel != null
                    && _searchResultPanel.Visible
                    && _searchResultPanel.RectangleToScreen(_searchResultPanel.ClientRectangle).Contains(Cursor.Position)
            };
            // A message filter applies to the whole application, so TryClose removes it again
            // before the form finally closes.
            Application.AddMessageFilter(_wordWheel);
        }

        // ══════════════════════════════════════════════════════
        // データ ロード／セーブ
        // ══════════════════════════════════════════════════════
        private static WindowPos LoadSavedPos()
        {
            // A missing file, a read or parse failure and a JSON null all yield a new WindowPos
            // with its property defaults, so callers never receive null.
            try
            {
                if (File.Exists(DICT_POS_PATH))
                {
                    var sp = JsonConvert.DeserializeObject<WindowPos>(File.ReadAllText(DICT_POS_PATH, Encoding.UTF8));
                    if (sp != null) return sp;
                }
            }
            catch { }
            return new WindowPos();
        }

        private static MemoPanel.ReceiveAction SavedReceiveAction(WindowPos p)
        {
            // Values from 0 to 2 are cast straight to the enum. Anything else, including the
            // default -1, uses the boolean instead: true gives RaiseAndShow and false gives
            // Background.
            if (p.ReceiveMode >= 0 && p.ReceiveMode <= 2) return (MemoPanel.ReceiveAction)p.ReceiveMode;
            return p.RaiseOnReceive ? MemoPanel.ReceiveAction.RaiseAndShow : MemoPanel.ReceiveAction.Background;
        }

        /// <summary>
        /// A missing file and an unreadable file both end in the one-category sample. Only the
        /// unreadable case sets _dictReadFailed, so the bad file is copied aside before the first
        /// save overwrites it.
        /// </summary>
        private void LoadData()
        {
            try
            {
                if (File.Exists(_dictPath))
                {
                    _data = JsonConvert.DeserializeObject<DictionaryData>(File.ReadAllText(_dictPath, Encoding.UTF8)) ?? new DictionaryData();
                    // Entries read from JSON may lack Images or Tags. Empty lists let later code
                    // call Count, Add and TagText without null checks.
                    foreach (var cat in _data.Categories)
                        foreach (var e in cat.Entries)
                        {
                            if (e.Images == null) e.Images = new List<string>();
                            if (e.Tags == null) e.Tags = new List<string>();
                        }
                    return;
                }
            }
            catch (Exception ex)
            {
                _dictReadFailed = true;
                MessageBox.Show("辞書ファイルを読めなかったので、見本の辞書で始めます。\r\n元のファイルは最初の保存のときに .bak として残します。\r\n" + ex.Message,
                    "辞書", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Reached when the file does not exist or could not be read. The sample has a single
            // category with three words.
            _data = new DictionaryData();
            var cat0 = new DictCategory("表情");
            cat0.Entries.Add(new DictEntry("笑顔", "smile", null));
            cat0.Entries.Add(new DictEntry("照れ", "blush", null));
            cat0.Entries.Add(new DictEntry("目を閉じる", "closed_eyes", null));
            _data.Categories.Add(cat0);
        }

        /// <summary>
        /// Writes the whole dictionary as indented UTF-8 JSON after each change. Errors appear in a
        /// message box, and the data in memory is kept as it is.
        /// </summary>
        private void SaveData()
        {
            try
            {
                // This runs at most once per failed load. The flag is cleared only after File.Copy
                // returns, so if the copy throws, nothing is written and the next save tries
                // again. The copy's name is the dictionary path plus a yyyyMMddHHmmss stamp and
                // .bak.
                if (_dictReadFailed && File.Exists(_dictPath))
                    File.Copy(_dictPath, _dictPath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak");
                _dictReadFailed = false;
                File.WriteAllText(_dictPath, JsonConvert.SerializeObject(_data, Formatting.Indented), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("辞書を保存できませんでした: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ══════════════════════════════════════════════════════
        // UI 構築
        // ══════════════════════════════════════════════════════
        private void BuildUI()
        {
            // Builds the whole control tree in one pass. A fixed 42-pixel settings row sits above
            // a horizontal splitter; its top half holds the tree and word area, and its bottom
            // half holds the buffer. The saved settings are loaded part way through, before the
            // first control that reads them is created.
            Text = "プロンプト辞書";
            // With scaling off, every size and location in this method is in raw pixels.
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(720, 580);
            MinimumSize = new Size(500, 400);
            // Manual placement lets ShowWithRestore and ShowStandalone set Location themselves.
            StartPosition = FormStartPosition.Manual;
            // ウィンドウのアイコン
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pd.ico");
            if (File.Exists(iconPath))
            {
                try { Icon = new Icon(iconPath); } catch { }
            }

            FormBorderStyle = FormBorderStyle.Sizable;
            TopMost = false;
            ShowInTaskbar = true;
            // KeyPreview sends keys to OnKeyDown before the focused control sees them, so the
            // shortcuts work from anywhere in the window.
            KeyPreview = true;
            FormClosing += OnFormClosing;
            // Every move or resize writes the settings file. SaveWindowPos returns at once until
            // _ready is set, so the moves made during restoring are never written.
            ResizeEnd += (s, e) => SaveWindowPos();
            Move += (s, e) => SaveWindowPos();
            Resize += (s, e) => SaveWindowPos();
            KeyDown += OnKeyDown;
            // Once the window has its first real size, the word panel's width is matched to the
            // scroll viewport.
            Load += (s, e) =>
            {
                if (_wordScroll != null)
                {
                    _wordPanel.Width = _wordScroll.ClientSize.Width;
                }
            };

            // ①②を縦にTableLayoutPanelで管理（高さ自由）
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0),
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f)); // 設定行
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // The constructor's AutoLaunch check runs after BuildUI, so it relies on this
            // assignment.
            _savedPos = LoadSavedPos();
            // Saved sizes below the minimum fall back to the defaults; for example, a BufH of 50
            // becomes 260 and a TreeW of 40 becomes 160.
            _bufH = _savedPos.BufH >= 90 ? _savedPos.BufH : 260;
            _treeW = _savedPos.TreeW >= 80 ? _savedPos.TreeW : 160;
            _thumbMode = _savedPos.ThumbMode;
            // Only the four listed tile sizes are accepted, so a saved 100 becomes 116.
            _wordTileSize = Array.IndexOf(WORD_TILE_SIZES, _savedPos.ThumbSize) >= 0 ? _savedPos.ThumbSize : 116;
            _bufFontSize = (_savedPos.BufFont >= 6f && _savedPos.BufFont <= 20f) ? _savedPos.BufFont : 9f;

            // ①と②の間にドラッグで高さを変える線を入れる
            _mainSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                FixedPanel = FixedPanel.Panel2,
                SplitterWidth = 6,
                Size = new Size(900, 700),
                Panel1MinSize = 120,
                Panel2MinSize = 194,
            };
            // This is ignored until the saved height has been applied, so splitter moves caused by
            // the first layout do not overwrite _bufH. Example: a height of 580, a splitter width
            // of 6 and a distance of 314 give a buffer height of 260.
            _mainSplit.SplitterMoved += (s, e) =>
            {
                if (!_bufHApplied) return;
                _bufH = Math.Max(_mainSplit.Panel2MinSize, _mainSplit.Height - _mainSplit.SplitterWidth - _mainSplit.SplitterDistance);
                SaveWindowPos();
            };
            // Runs once, at the first size of at least 220 pixels, so the saved splitter positions
            // are clamped against the real size. Setting _bufHApplied also lets SplitterMoved
            // start recording.
            _mainSplit.SizeChanged += (s, e) =>
            {
                if (_bufHApplied || _mainSplit.Height < 220) return;
                ApplyBufferHeight(_bufH);
                ApplyTreeWidth(_treeW);
                _bufHApplied = true;
            };

            // ── ①設定行
            var settingsRow = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(230, 230, 230),
            };

            settingsRow.Controls.Add(new Label { Text = "カンマ:", Location = new Point(8, 10), AutoSize = true, Font = new Font("Meiryo UI", 9f) });
            _cmbComma = new ComboBox
            {
                Location = new Point(62, 6),
                Size = new Size(120, 24),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Meiryo UI", 9f),
            };
            _cmbComma.Items.AddRange(new object[] { "後ろに付ける", "前に付ける", "付けない" });
            // "before" maps to index 1 and "none" to index 2. Any other value, including null,
            // shows "after" at index 0.
            _cmbComma.SelectedIndex = _data.CommaMode == "before" ? 1 : (_data.CommaMode == "none" ? 2 : 0);
            _cmbComma.SelectedIndexChanged += (s, e) =>
            {
                // The comma mode is part of the dictionary data, so a change rewrites the
                // dictionary file rather than the window settings.
                _data.CommaMode = _cmbComma.SelectedIndex == 1 ? "before" : (_cmbComma.SelectedIndex == 2 ? "none" : "after");
                SaveData();
            };
            settingsRow.Controls.Add(_cmbComma);

            _btnEditMode = new Button
            {
                Text = "✏ 編集",
                Location = new Point(190, 5),
                Size = new Size(70, 26),
                Font = new Font("Meiryo UI", 8.5f),
            };
            _btnEditMode.Click += (s, e) => ToggleEditMode();
            settingsRow.Controls.Add(_btnEditMode);

            var btnAddWord = new Button
            {
                Text = "＋ 単語追加",
                Location = new Point(268, 5),
                Size = new Size(104, 26),
                Font = new Font("Meiryo UI", 8.5f),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(200, 230, 200),
            };
            btnAddWord.FlatAppearance.BorderSize = 1;
            btnAddWord.Click += (s, e) => AddEntryFromToolbar();
            _sharedToolTip.SetToolTip(btnAddWord, "今の分類に単語を追加します");
            settingsRow.Controls.Add(btnAddWord);

            _chkThumb = new CheckBox
            {
                Appearance = Appearance.Button,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "🖼 サムネイル",
                Location = new Point(380, 5),
                Size = new Size(110, 26),
                Font = new Font("Meiryo UI", 8.5f),
                FlatStyle = FlatStyle.Flat,
                Checked = _thumbMode,
            };
            _chkThumb.FlatAppearance.BorderSize = 1;
            _chkThumb.CheckedChanged += (s, e) =>
            {
                _thumbMode = _chkThumb.Checked;
                _chkThumb.BackColor = _thumbMode ? Color.FromArgb(255, 242, 205) : SystemColors.Control;
                // The size combo is built after this check box, so it may not exist yet when the
                // handler first runs.
                if (_cmbThumbSize != null) _cmbThumbSize.Enabled = _thumbMode;
                RefreshWords(true);
                SaveWindowPos();
            };
            _sharedToolTip.SetToolTip(_chkThumb, "単語一覧を見本画像のタイルで表示します");
            settingsRow.Controls.Add(_chkThumb);

            _cmbThumbSize = new ComboBox
            {
                Location = new Point(496, 6),
                Size = new Size(88, 24),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Meiryo UI", 8.5f),
                Enabled = _thumbMode,
            };
            _cmbThumbSize.Items.AddRange(new object[] { "小", "中", "大", "特大" });
            // The size is already validated against WORD_TILE_SIZES, and Max keeps the index at 0
            // or above in any case.
            _cmbThumbSize.SelectedIndex = Math.Max(0, Array.IndexOf(WORD_TILE_SIZES, _wordTileSize));
            _cmbThumbSize.SelectedIndexChanged += (s, e) =>
            {
                // Clamping the index keeps it inside the array, and an unchanged size returns
                // without a redraw.
                int sz = WORD_TILE_SIZES[Math.Max(0, Math.Min(WORD_TILE_SIZES.Length - 1, _cmbThumbSize.SelectedIndex))];
                if (sz == _wordTileSize) return;
                _wordTileSize = sz;
                RefreshWords(true);
                SaveWindowPos();
            };
            _sharedToolTip.SetToolTip(_cmbThumbSize, "サムネイルの大きさ");
            settingsRow.Controls.Add(_cmbThumbSize);

            var btnHelp = new Button
            {
                Text = "？",
                Location = new Point(592, 5),
                Size = new Size(30, 26),
                Font = new Font("Meiryo UI", 8.5f),
                FlatStyle = FlatStyle.Flat,
            };
            btnHelp.FlatAppearance.BorderSize = 1;
            btnHelp.Click += (s, e) => ShowShortcutHelp(this);
            _sharedToolTip.SetToolTip(btnHelp, "ショートカット一覧 (F1)");
            settingsRow.Controls.Add(btnHelp);

            root.Controls.Add(settingsRow, 0, 0);

            // ②左に辞書の分類ツリー、右に選んだ分類の単語一覧を置く
            var midLayout = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel1,
                SplitterWidth = 6,
                Size = new Size(900, 600),
                Panel1MinSize = 80,
                Panel2MinSize = 200,
            };
            // A field reference lets ApplyTreeWidth reach this splitter from the main splitter's
            // SizeChanged handler.
            _midSplit = midLayout; // 縦線のドラッグで分類欄の幅を覚える
            // This is gated by _ready rather than by _bufHApplied, so tree widths are recorded
            // only after the restore has finished.
            midLayout.SplitterMoved += (s, e) =>
            {
                if (!_ready) return;
                _treeW = midLayout.SplitterDistance;
                SaveWindowPos();
            };

            _tree = new TreeView
            {
                Dock = DockStyle.Fill,
                Font = new Font("Meiryo UI", 9.5f),
                HideSelection = false,
                AllowDrop = true,
            };
            _tree.AfterSelect += (s, e) => OnTreeSelect();
            _tree.ItemDrag += Tree_ItemDrag;
            // Any dragged data is shown as a move here; Tree_DragDrop decides whether anything
            // actually moves.
            _tree.DragEnter += (s, e) => { e.Effect = DragDropEffects.Move; };
            _tree.DragOver += Tree_DragOver;
            _tree.DragDrop += Tree_DragDrop;
            midLayout.Panel1.Controls.Add(_tree);

            // 右は単語の一覧とネタ帳が場所を奪い合わないよう、ひとつの板に重ねて出している。
            _rightHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };

            var wordArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0),
                BackColor = Color.FromArgb(250, 250, 250),
            };
            wordArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            wordArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); // 検索欄
            wordArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));  // 横断ビューの絞り込み欄（出るときだけ伸ばす）
            wordArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // 単語一覧
            // The count is set after the three row styles are added, so the cross filter row sits
            // between the search bar and the word list.
            wordArea.RowCount = 3;

            // ── 上の検索欄
            var searchBar = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
            };
            searchBar.Controls.Add(new Label
            {
                Text = "🔍",
                Location = new Point(6, 12),
                AutoSize = true,
                Font = new Font("Meiryo UI", 10f),
            });
            _txtSearch = new TextBox
            {
                Location = new Point(30, 10),
                Size = new Size(300, 22),
                Font = new Font("Meiryo UI", 9f),
            };
            _txtSearch.TextChanged += OnSearchChanged;
            _txtSearch.KeyDown += OnSearchKeyDown;
            searchBar.Controls.Add(_txtSearch);

            // The search box keeps 40 pixels of the bar for the magnifier label and the margin.
            searchBar.Resize += (s, e) =>
            {
                _txtSearch.Width = searchBar.Width - 40;
            };

            wordArea.Controls.Add(searchBar, 0, 0);
            wordArea.Controls.Add(BuildCrossBar(), 0, 1);

            // ── 下の単語一覧
            var wordListPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(250, 250, 250),
            };

            // AutoScroll on this outer panel provides the scrolling. The inner flow panel grows
            // with its content, and its width is kept equal to the viewport.
            _wordScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(250, 250, 250),
            };

            // A top-down flow without wrapping stacks row panels vertically. Each row is its own
            // left-to-right FlowLayoutPanel built by MakeRow.
            _wordPanel = new FlowLayoutPanel
            {
                Location = new Point(0, 0),
                Width = 500,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(4),
                BackColor = Color.FromArgb(250, 250, 250),
            };
            _wordScroll.Controls.Add(_wordPanel);
            _wordScroll.Resize += (s, e) => { _wordPanel.Width = _wordScroll.ClientSize.Width; };

            wordListPanel.Controls.Add(_wordScroll);

            // The candidate list floats over the top-left corner of the word list. It is added
            // after the scroll panel and brought to the front, so it draws above the words instead
            // of taking layout space.
            _searchResultPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(300, 150),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = EntryEditDialog.DupBack,
                Visible = false,
            };
            _lstSearchResult = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Meiryo UI", 9f),
                BorderStyle = BorderStyle.None,
                BackColor = EntryEditDialog.DupBack,
            };
            _lstSearchResult.MouseDoubleClick += (s, e) => ApplySearchSelection();
            _lstSearchResult.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) ApplySearchSelection(); };
            _searchResultPanel.Controls.Add(_lstSearchResult);
            wordListPanel.Controls.Add(_searchResultPanel);
            _searchResultPanel.BringToFront();

            wordArea.Controls.Add(wordListPanel, 0, 2);
            _wordArea = wordArea;

            // The memo panel gets its saved split, tile size, receive mode, auto-launch flag and
            // sort mode. Every change handler points at SaveWindowPos, so all of these persist in
            // the settings file.
            _memoPanel = new MemoPanel(_memo)
            {
                Dock = DockStyle.Fill,
                Visible = false,
                RegisterHandler = RegisterMemoToDictionary,
                SendToBufferHandler = AppendMemoToBuffer,
                SplitMovedHandler = SaveWindowPos,
                SplitPos = _savedPos.MemoSplit,
                TileSizeChangedHandler = SaveWindowPos,
                TileSize = _savedPos.TileSize,
                ReceiveSettingsChangedHandler = SaveWindowPos,
                AutoLaunchChangingHandler = on => on ? UrlProtocol.Register() : UrlProtocol.Unregister(),
                OnReceive = SavedReceiveAction(_savedPos),
                AutoLaunch = _savedPos.AutoLaunch,
                SortModeChangedHandler = SaveWindowPos,
                SortMode = _savedPos.SortMode,
            };

            // Both children fill _rightHost. OnTreeSelect makes exactly one of them visible.
            _rightHost.Controls.Add(_memoPanel);
            _rightHost.Controls.Add(wordArea);
            midLayout.Panel2.Controls.Add(_rightHost);

            _mainSplit.Panel1.Controls.Add(midLayout);
            root.Controls.Add(_mainSplit, 0, 1);

            // ── ②編集バッファ（ドラッグで高さを変えられる下の欄）
            var bufPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 245, 255) };

            var lblBuf = new Label
            {
                Text = "編集バッファ:",
                Location = new Point(6, 4),
                AutoSize = true,
                Font = new Font("Meiryo UI", 8f),
                ForeColor = Color.Gray,
            };
            bufPanel.Controls.Add(lblBuf);

            // The anchors let the box stretch with the pane. The Resize handler below also sets
            // its size explicitly.
            _txtBuffer = new TextBox
            {
                Location = new Point(6, 22),
                Size = new Size(600, 148),
                Font = new Font("Meiryo UI", _bufFontSize),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            _txtBuffer.KeyDown += OnBufferKeyDown;
            bufPanel.Controls.Add(_txtBuffer);

            _btnClear = new Button
            {
                Text = "クリア",
                Size = new Size(80, 26),
                Font = new Font("Meiryo UI", 8.5f),
                BackColor = Color.FromArgb(255, 230, 80),
                FlatStyle = FlatStyle.Flat,
            };
            _btnClear.FlatAppearance.BorderSize = 1;
            // Clearing does not call SaveUndo.
            _btnClear.Click += (s, e) => _txtBuffer.Clear();
            bufPanel.Controls.Add(_btnClear);

            _btnSend = new Button
            {
                Text = "▶ 送信",
                Size = new Size(166, 26),
                Font = new Font("Meiryo UI", 8.5f),
                BackColor = Color.FromArgb(0, 150, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            _btnSend.FlatAppearance.BorderSize = 0;
            // This is kept so FlashSendButton can restore the label after showing a temporary
            // result.
            _btnSendDefaultText = _btnSend.Text;
            _btnSend.Click += async (s, e) => await DoSendToSD();
            bufPanel.Controls.Add(_btnSend);

            var btnEmUp = new Button
            {
                Text = "強調 ＋",
                Size = new Size(80, 26),
                Font = new Font("Meiryo UI", 8.5f),
                BackColor = Color.FromArgb(200, 220, 255),
                FlatStyle = FlatStyle.Flat,
            };
            btnEmUp.FlatAppearance.BorderSize = 1;
            // Each press adds 0.1 to the weight of the item at the caret, as Ctrl+Up does in the
            // buffer.
            btnEmUp.Click += (s, e) => AdjustEmphasis(0.1m);
            bufPanel.Controls.Add(btnEmUp);

            var btnEmDown = new Button
            {
                Text = "強調 －",
                Size = new Size(80, 26),
                Font = new Font("Meiryo UI", 8.5f),
                BackColor = Color.FromArgb(255, 220, 200),
                FlatStyle = FlatStyle.Flat,
            };
            btnEmDown.FlatAppearance.BorderSize = 1;
            btnEmDown.Click += (s, e) => AdjustEmphasis(-0.1m);
            bufPanel.Controls.Add(btnEmDown);

            var btnWildcard = new Button
            {
                Text = "W化",
                Size = new Size(80, 26),
                Font = new Font("Meiryo UI", 8.5f),
                BackColor = Color.FromArgb(150, 210, 140),
                FlatStyle = FlatStyle.Flat,
            };
            btnWildcard.FlatAppearance.BorderSize = 1;
            btnWildcard.Click += (s, e) => ApplyWildcard();
            bufPanel.Controls.Add(btnWildcard);

            var btnWildcardEqual = new Button
            {
                Text = "均等W化",
                Size = new Size(80, 26),
                Font = new Font("Meiryo UI", 8.5f),
                BackColor = Color.FromArgb(200, 230, 140),
                FlatStyle = FlatStyle.Flat,
            };
            btnWildcardEqual.FlatAppearance.BorderSize = 1;
            btnWildcardEqual.Click += (s, e) => ApplyWildcardEqual();
            bufPanel.Controls.Add(btnWildcardEqual);

            var btnUndo = new Button
            {
                Text = "元に戻す",
                Size = new Size(80, 26),
                Font = new Font("Meiryo UI", 8.5f),
                BackColor = Color.FromArgb(210, 210, 210),
                FlatStyle = FlatStyle.Flat,
            };
            btnUndo.FlatAppearance.BorderSize = 1;
            btnUndo.Click += (s, e) => UndoBuffer();
            bufPanel.Controls.Add(btnUndo);

            var lblBufFont = new Label
            {
                Text = "文字サイズ:",
                AutoSize = true,
                Font = new Font("Meiryo UI", 8f),
                ForeColor = Color.Gray,
            };
            bufPanel.Controls.Add(lblBufFont);
            _cmbBufFont = new ComboBox
            {
                Size = new Size(64, 24),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Meiryo UI", 8.5f),
            };
            _cmbBufFont.Items.AddRange(new object[] { "8", "9", "10", "11", "12", "14" });
            // A fractional saved size is truncated for matching, so 10.5 selects "10".
            _cmbBufFont.SelectedItem = ((int)_bufFontSize).ToString();
            // An unlisted saved size such as 7 selects nothing, so the list falls back to "9". The
            // handler is attached only afterwards, so this setup does not raise it.
            if (_cmbBufFont.SelectedIndex < 0) _cmbBufFont.SelectedIndex = 1;
            _cmbBufFont.SelectedIndexChanged += (s, e) =>
            {
                // The handler parses the chosen item's text into a new point size, builds a new
                // Font for the buffer and saves the setting.
                if (!float.TryParse((string)_cmbBufFont.SelectedItem, out var sz)) return;
                _bufFontSize = sz;
                _txtBuffer.Font = new Font("Meiryo UI", sz);
                SaveWindowPos();
            };
            bufPanel.Controls.Add(_cmbBufFont);

            // Lays out the buttons as a two-column block along the right edge, at fixed offsets
            // from the panel width, and leaves the text box 190 pixels narrower than the panel.
            // For a 700-pixel panel, the columns start at 530 and 614 and the text box is 510
            // wide.
            bufPanel.Resize += (s, e) =>
            {
                int panelW = bufPanel.ClientSize.Width;
                int panelH = bufPanel.ClientSize.Height;
                _txtBuffer.Width = panelW - 190;
                // The text box is never made shorter than 40 pixels, however small the pane
                // becomes.
                _txtBuffer.Height = Math.Max(40, panelH - 40);
                int btnY = 26;
                btnWildcard.Location = new Point(panelW - 170, btnY);
                btnWildcardEqual.Location = new Point(panelW - 86, btnY);
                btnEmUp.Location = new Point(panelW - 170, btnY + 32);
                btnEmDown.Location = new Point(panelW - 86, btnY + 32);
                btnUndo.Location = new Point(panelW - 170, btnY + 64);
                _btnClear.Location = new Point(panelW - 86, btnY + 64);
                _btnSend.Location = new Point(panelW - 170, btnY + 96);
                lblBufFont.Location = new Point(panelW - 170, btnY + 132);
                _cmbBufFont.Location = new Point(panelW - 100, btnY + 128);
            };

            _mainSplit.Panel2.Controls.Add(bufPanel);

            Controls.Add(root);
        }

        // ①と②の間のドラッグ線を、保存しておいた高さの位置に置く
        private void ApplyBufferHeight(int h)
        {
            // The requested height is clamped between Panel2MinSize and the space left after
            // Panel1MinSize, then turned into a distance from the top. With a height of 580 and a
            // splitter width of 6, the total is 574: h = 260 gives a distance of 314, while h =
            // 100 rises to 194 and gives 380.
            if (_mainSplit == null) return;
            try
            {
                int total = _mainSplit.Height - _mainSplit.SplitterWidth;
                int bufH = Math.Max(_mainSplit.Panel2MinSize, Math.Min(h, total - _mainSplit.Panel1MinSize));
                _mainSplit.SplitterDistance = Math.Max(_mainSplit.Panel1MinSize, total - bufH);
            }
            catch { }
        }

        /// <summary>
        /// Clamps the width between Panel1MinSize and the space left for Panel2MinSize. A 700-pixel
        /// container gives a total of 694, so w = 160 stays 160 and w = 600 is cut to 494. Any
        /// exception from SplitterDistance is ignored.
        /// </summary>
        private void ApplyTreeWidth(int w)
        {
            if (_midSplit == null) return;
            try
            {
                int total = _midSplit.Width - _midSplit.SplitterWidth;
                int keep = Math.Max(_midSplit.Panel1MinSize, Math.Min(w, total - _midSplit.Panel2MinSize));
                _midSplit.SplitterDistance = keep;
            }
            catch { }
        }

        /// <summary>
        /// These are the window-wide shortcuts: Ctrl+Enter sends, Ctrl+D adds a word, and F1 with
        /// no modifier shows help. Ctrl+V is taken over only for images while the memo node is
        /// selected.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                DoSendToSD();
            }
            else if (e.Control && e.KeyCode == Keys.D)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                AddEntryFromToolbar();
            }
            else if (e.KeyCode == Keys.F1 && e.Modifiers == Keys.None)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ShowShortcutHelp(this);
            }
            else if (e.Control && e.KeyCode == Keys.V)
            {
                // ネタ帳を見ているとき、クリップボードに画像があれば、ネタ帳へ貼り付ける。
                Control focused = ActiveControl;
                while (focused is ContainerControl cc && cc.ActiveControl != null) focused = cc.ActiveControl;
                // The focus walk above descends through nested containers to the control that
                // really has focus. A TextBox anywhere keeps its normal paste, and so does every
                // other control outside the memo view.
                if (focused is TextBox) return;
                if (!IsMemoNode(_tree.SelectedNode) || _memoPanel == null) return;
                bool img = false;
                // Clipboard access can throw while another process holds the clipboard; that case
                // counts as having no image.
                try { img = Clipboard.ContainsImage() || Clipboard.ContainsFileDropList(); } catch { }
                if (!img) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                _memoPanel.PasteImageFromClipboard();
            }
        }

        /// <summary>ショートカット一覧を出す。</summary>
        internal static void ShowShortcutHelp(Form owner)
        {
            // The help window is modal, owned by the caller and disposed when it closes.
            using (var f = new ShortcutHelpForm(owner))
            {
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The checks are separate if statements, but each one tests a different key, so at most
        /// one runs per key press. Ctrl+Up and Ctrl+Down change the weight of the item at the caret
        /// by 0.1.
        /// </summary>
        private void OnBufferKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                DoSendToSD();
            }
            if (e.Control && e.KeyCode == Keys.Z)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                UndoBuffer();
            }
            if (e.Control && e.KeyCode == Keys.Up)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                AdjustEmphasis(0.1m);
            }
            if (e.Control && e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                AdjustEmphasis(-0.1m);
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Every close attempt is first cancelled here, and TryClose makes the real decision
            // after the window position has been saved.
            e.Cancel = true;
            SaveWindowPos();
            TryClose();
        }
        private void TryClose()
        {
            // A buffer holding only whitespace closes without asking. Answering No leaves the
            // window open with the receiver and the wheel filter still active.
            if (!string.IsNullOrWhiteSpace(_txtBuffer.Text))
            {
                if (MessageBox.Show("バッファに内容が残っています。閉じますか？", "確認",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            _txtBuffer.Clear();
            // The receiver and the message filter are released only on this accepted path.
            if (_receiver != null) { _receiver.Dispose(); _receiver = null; }
            if (_wordWheel != null) { Application.RemoveMessageFilter(_wordWheel); _wordWheel = null; }
            // Unsubscribing first lets the Close call below finish instead of being cancelled by
            // OnFormClosing again.
            FormClosing -= OnFormClosing;
            Close();
        }

        /// <summary>
        /// Sends the trimmed buffer, and does nothing if it is empty or only whitespace. Both ways
        /// of succeeding clear the buffer and briefly relabel the send button. If the TCP attempt
        /// fails, the text goes to the clipboard; if that throws as well, the buffer is kept and an
        /// error is shown.
        /// </summary>
        private async Task DoSendToSD()
        {
            string text = _txtBuffer.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;
            if (await TrySendToSDWFAsync(text))
            {
                _txtBuffer.Clear();
                FlashSendButton("✔ SDWFへ送信");
                return;
            }
            try
            {
                Clipboard.SetText(text);
                _txtBuffer.Clear();
                FlashSendButton("📋 コピーしました");
            }
            catch (Exception ex)
            {
                MessageBox.Show("クリップボードへのコピーに失敗しました: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The message is the 4-byte marker, then a 4-byte Int32 length in the machine's byte order
        /// as BitConverter writes it, then the UTF-8 text. For "smile" that is 4 + 4 + 5 = 13
        /// bytes. A refused connection, any exception, or no connection within 400 ms all return
        /// false.
        /// </summary>
        private async Task<bool> TrySendToSDWFAsync(string text)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(IPAddress.Loopback, SDWF_LISTEN_PORT);
                    var timeoutTask = Task.Delay(400);
                    // WhenAny with a delay limits the wait to 400 ms. The connect task itself is
                    // not cancelled; the using block disposes the client when this method leaves
                    // early.
                    var completed = await Task.WhenAny(connectTask, timeoutTask);
                    if (completed != connectTask || !client.Connected)
                        return false;
                    // The length prefix counts bytes, not characters. Each kanji of 笑顔 takes three
                    // bytes in UTF-8, so those two characters send a length of 6.
                    byte[] payload = Encoding.UTF8.GetBytes(text);
                    byte[] magic = Encoding.ASCII.GetBytes(SDWF_LISTEN_MAGIC);
                    byte[] lenBytes = BitConverter.GetBytes(payload.Length);
                    using (var stream = client.GetStream())
                    {
                        await stream.WriteAsync(magic, 0, magic.Length);
                        await stream.WriteAsync(lenBytes, 0, lenBytes.Length);
                        await stream.WriteAsync(payload, 0, payload.Length);
                        await stream.FlushAsync();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any running timer is stopped first, so a second send within 1.4 seconds restarts the
        /// countdown. The new timer replaces the field and puts the default label back on its first
        /// tick.
        /// </summary>
        private void FlashSendButton(string tempText)
        {
            _btnSend.Text = tempText;
            _flashTimer?.Stop();
            _flashTimer = new Timer { Interval = 1400 };
            _flashTimer.Tick += (s, e) =>
            {
                _flashTimer.Stop();
                _btnSend.Text = _btnSendDefaultText;
            };
            _flashTimer.Start();
        }

        /// <summary>
        /// Swaps rather than restores, so pressing undo again brings back the text from before the
        /// undo. With no saved text, nothing happens.
        /// </summary>
        private void UndoBuffer()
        {
            if (_undoBuffer == null) return;
            string tmp = _txtBuffer.Text;
            _txtBuffer.Text = _undoBuffer;
            _undoBuffer = tmp;
            _txtBuffer.SelectionStart = _txtBuffer.Text.Length;
        }

        /// <summary>
        /// Only ApplyWildcard, ApplyWildcardEqual and AppendMemoToBuffer call this. Typing, adding
        /// words and emphasis changes do not.
        /// </summary>
        private void SaveUndo()
        {
            _undoBuffer = _txtBuffer.Text;
        }

        /// <summary>
        /// Turns the buffer's non-empty lines into one brace group separated by bars. The lines
        /// "red hair", "" and "blue hair" become "{", "red hair", "| blue hair" and "}" on separate
        /// lines, ending without a line break. Blank lines are dropped before counting.
        /// </summary>
        private void ApplyWildcard()
        {
            string buf = _txtBuffer.Text;
            if (string.IsNullOrEmpty(buf)) return;
            SaveUndo();
            var lines = buf.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Where(l => l.Length > 0).ToList();
            // At least two non-empty lines are needed; anything less leaves the buffer unchanged
            // and shows a notice.
            if (lines.Count < 2)
            {
                MessageBox.Show("ワイルド化には2行以上の内容が必要です。", "ワイルド化",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine(lines[0]);
            for (int i = 1; i < lines.Count; i++)
                sb.AppendLine("| " + lines[i]);
            sb.Append("}");
            _txtBuffer.Text = sb.ToString();
            _txtBuffer.SelectionStart = _txtBuffer.Text.Length;
        }

        /// <summary>
        /// Works like ApplyWildcard, but each line also gets a "1:: " prefix. The lines "red hair"
        /// and "blue hair" become "{", "1:: red hair", "| 1:: blue hair" and "}".
        /// </summary>
        private void ApplyWildcardEqual()
        {
            string buf = _txtBuffer.Text;
            if (string.IsNullOrEmpty(buf)) return;
            SaveUndo();
            var lines = buf.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Where(l => l.Length > 0).ToList();
            if (lines.Count < 2)
            {
                MessageBox.Show("均等W化には2行以上の内容が必要です。", "均等W化",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("1:: " + lines[0]);
            for (int i = 1; i < lines.Count; i++)
                sb.AppendLine("| 1:: " + lines[i]);
            sb.Append("}");
            _txtBuffer.Text = sb.ToString();
            _txtBuffer.SelectionStart = _txtBuffer.Text.Length;
        }

        /// <summary>
        /// Finds the item around the caret, delimited by commas or line breaks, and rewrites only
        /// that item's weight. A leading "| " prefix, a BREAK keyword and the item's surrounding
        /// spaces are kept. Three forms are handled: a lora tag in angle brackets, a parenthesized
        /// word:number group, and a plain word.
        /// </summary>
        private void AdjustEmphasis(decimal delta)
        {
            string buf = _txtBuffer.Text;
            int cursor = _txtBuffer.SelectionStart;
            if (string.IsNullOrEmpty(buf)) return;

            // The item starts just after the nearest comma or LF before the caret and ends at the
            // next comma, CR or LF. In "smile, blush" with the caret inside blush, currentLine is
            // " blush", including its leading space.
            int lineStart = cursor;
            while (lineStart > 0 && buf[lineStart - 1] != ',' && buf[lineStart - 1] != '\n') lineStart--;
            int lineEnd = cursor;
            while (lineEnd < buf.Length && buf[lineEnd] != ',' && buf[lineEnd] != '\r' && buf[lineEnd] != '\n') lineEnd++;

            string currentLine = buf.Substring(lineStart, lineEnd - lineStart);
            string trimmed = currentLine.Trim();
            if (string.IsNullOrEmpty(trimmed)) return;

            string prefix = "";
            string after = trimmed;
            // A bar-prefixed line from ApplyWildcard keeps its "|" and following spaces in front,
            // so "| blue hair" becomes "| (blue hair:1.1)".
            if (after.StartsWith("|"))
            {
                int si = 1;
                while (si < after.Length && after[si] == ' ') si++;
                prefix = after.Substring(0, si);
                after = after.Substring(si);
                trimmed = after;
            }

            string breakPrefix = "";
            string core = trimmed;
            // A leading BREAK and its whitespace are kept aside, so "BREAK smile" becomes "BREAK
            // (smile:1.1)".
            var breakMatch = Regex.Match(trimmed, @"^(BREAK\s+)(.+)$", RegexOptions.IgnoreCase);
            if (breakMatch.Success)
            {
                breakPrefix = breakMatch.Groups[1].Value;
                core = breakMatch.Groups[2].Value.Trim();
            }

            if (string.IsNullOrEmpty(core)) return;

            string newCoreText;
            // The strength defaults to 1.0 when absent and may go below zero. "<lora:foo>" plus
            // 0.1 gives "<lora:foo:1.1>", and the 0.0# format writes 1 as "1.0".
            var loraMatch = Regex.Match(core, @"^<(lora:[^:>]+)(?::(-?\d+(?:\.\d+)?))?>\s*$", RegexOptions.IgnoreCase);
            if (loraMatch.Success)
            {
                string name = loraMatch.Groups[1].Value;
                decimal curStrength = loraMatch.Groups[2].Success
                    ? decimal.Parse(loraMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : 1.0m;
                decimal newStrength = Math.Round(curStrength + delta, 1);
                newCoreText = "<" + name + ":" + newStrength.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + ">";
            }
            else
            {
                // The greedy word group makes the last colon before the number the separator, so
                // "(a:b:1.2)" splits into word "a:b" and weight 1.2.
                var emphMatch = Regex.Match(core, @"^\((.+):\s*(-?\d+(?:\.\d+)?)\)$");
                if (emphMatch.Success)
                {
                    string word = emphMatch.Groups[1].Value;
                    decimal curEmph = decimal.Parse(emphMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // A negative weight stops here without changing the buffer.
                    if (curEmph < 0m)
                    {
                        MessageBox.Show(
                            $"強調値がマイナス（{curEmph}）のため操作できません。\n手動で修正してください。",
                            "強調調整", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    decimal newEmph = Math.Round(curEmph + delta, 1);
                    // Lowering stops at 0.0, and a result of exactly 1.0 drops the parentheses:
                    // "(blush:1.1)" minus 0.1 gives plain "blush".
                    if (newEmph < 0m) newEmph = 0.0m;
                    newCoreText = (newEmph == 1.0m)
                        ? word
                        : "(" + word + ":" + newEmph.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")";
                }
                else
                {
                    // A plain word counts as weight 1.0, so one step turns it into "(word:1.1)" or
                    // "(word:0.9)".
                    decimal emph = Math.Round(1.0m + delta, 1);
                    newCoreText = "(" + core + ":" + emph.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")";
                }
            }

            string newEntry = prefix + breakPrefix + newCoreText;

            // The old item's leading spaces and tabs come back as spaces only, and its trailing
            // whitespace is kept without CR or LF. The caret lands right after the rewritten item.
            int leadingWs = currentLine.Length - currentLine.TrimStart(' ', '\t').Length;
            string trailingWs = currentLine.Substring(currentLine.TrimEnd().Length).Replace("\r", "").Replace("\n", "");
            string newLine = new string(' ', leadingWs) + newEntry + trailingWs;

            _txtBuffer.Text = buf.Substring(0, lineStart) + newLine + buf.Substring(lineEnd);
            int newCursor = lineStart + leadingWs + newEntry.Length;
            _txtBuffer.SelectionStart = Math.Min(newCursor, _txtBuffer.Text.Length);
        }

        /// <summary>
        /// Adds one prompt to the buffer and moves the caret to the end. In "after" mode, adding
        /// smile and then blush gives "smile, blush, ": the first word gets its own trailing comma,
        /// and later words are joined to the trimmed buffer by one space plus BuildWord. Undo text
        /// is not saved here.
        /// </summary>
        private void AppendToBuffer(string word)
        {
            string buf = _txtBuffer.Text;
            string entry = BuildWord(word);
            if (string.IsNullOrEmpty(buf))
            {
                // For an empty buffer the comma is placed directly, so "before" mode adds the word
                // with no leading comma.
                _txtBuffer.Text = word + (_data.CommaMode == "after" ? ", " : "");
            }
            else
            {
                _txtBuffer.Text = buf.TrimEnd() + " " + entry;
            }
            _txtBuffer.SelectionStart = _txtBuffer.Text.Length;
        }

        /// <summary>
        /// Maps the comma mode to the text added for one word. Any value other than "after" or
        /// "before" adds the word alone.
        /// </summary>
        private string BuildWord(string value)
        {
            if (_data.CommaMode == "after") return value + ", ";
            if (_data.CommaMode == "before") return ", " + value;
            return value;
        }

        // ── 検索 ────────────────────────────────────────────
        private void OnSearchChanged(object sender, EventArgs e)
        {
            // Rebuilds the candidate list on every keystroke. The height is 18 pixels per hit plus
            // 8, capped at 200, so 3 hits give 62 pixels and 11 or more give 200. The first hit is
            // preselected, so Enter takes it at once.
            string q = _txtSearch.Text.Trim();
            if (string.IsNullOrEmpty(q))
            {
                _searchResultPanel.Visible = false;
                return;
            }

            var results = FindHits(q);
            _lstSearchResult.Items.Clear();
            foreach (var r in results) _lstSearchResult.Items.Add(r);

            if (results.Count > 0)
            {
                // The panel is never narrower than 200 pixels, even when the search box is.
                _searchResultPanel.Size = new Size(Math.Max(200, _txtSearch.Width), Math.Min(200, results.Count * 18 + 8));
                _searchResultPanel.Visible = true;
                _searchResultPanel.BringToFront();
                if (_lstSearchResult.Items.Count > 0) _lstSearchResult.SelectedIndex = 0;
            }
            else
            {
                _searchResultPanel.Visible = false;
            }
        }

        // 表示名かプロンプトに検索語を含む単語を、分類名つきで集める。
        private List<SearchHit> FindHits(string q)
        {
            // Matches the search text as a substring of the label or the prompt, ignoring case,
            // with null fields treated as empty. Hits follow category order and then entry order,
            // and each entry appears once even when both fields match.
            var results = new List<SearchHit>();
            foreach (var cat in _data.Categories)
                foreach (var entry in cat.Entries)
                    if ((entry.Label ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                        || (entry.Value ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        results.Add(new SearchHit(entry, cat.Name));
            return results;
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            // While the list is hidden, Up, Down and Enter keep their normal meaning in the search
            // box. Escape hides the list but keeps the text.
            if (!_searchResultPanel.Visible) return;
            if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                if (_lstSearchResult.SelectedIndex < _lstSearchResult.Items.Count - 1)
                    _lstSearchResult.SelectedIndex++;
            }
            else if (e.KeyCode == Keys.Up)
            {
                e.Handled = true;
                if (_lstSearchResult.SelectedIndex > 0)
                    _lstSearchResult.SelectedIndex--;
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ApplySearchSelection();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                _searchResultPanel.Visible = false;
            }
        }

        private void ApplySearchSelection()
        {
            // 候補欄で選んだ単語のプロンプトをバッファへ足す。
            if (_lstSearchResult.SelectedItem is SearchHit hit)
            {
                AppendToBuffer(hit.Entry.Value);
                _searchResultPanel.Visible = false;
                // Clearing the search text raises OnSearchChanged with an empty query, which keeps
                // the panel hidden.
                _txtSearch.Clear();
                _txtBuffer.Focus();
            }
        }

        // ── ツリー ドラッグ ──────────────────────────────────
        private void Tree_ItemDrag(object sender, ItemDragEventArgs e)
        {
            // The node is kept in a field because Tree_DragDrop reads it from there rather than
            // from the drag data.
            _dragNode = e.Item as TreeNode;
            DoDragDrop(e.Item, DragDropEffects.Move);
        }

        /// <summary>
        /// Selecting the node under the pointer raises AfterSelect, so the right side redraws for
        /// each node the drag passes over.
        /// </summary>
        private void Tree_DragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
            var pt = _tree.PointToClient(new Point(e.X, e.Y));
            var node = _tree.GetNodeAt(pt);
            if (node != null) _tree.SelectedNode = node;
        }

        /// <summary>
        /// Reorders categories. Moving a category down places it after the target, and moving it up
        /// places it before: in [A,B,C,D], dropping B on D gives [A,C,D,B], and dropping D on B
        /// gives [A,D,B,C].
        /// </summary>
        private void Tree_DragDrop(object sender, DragEventArgs e)
        {
            if (_dragNode == null) return;
            var pt = _tree.PointToClient(new Point(e.X, e.Y));
            var target = _tree.GetNodeAt(pt);
            if (target == null || target == _dragNode) return;

            // A pseudo node has a string tag, so its index is -1 and the drop is ignored, whether
            // it is the dragged node or the target.
            int fromIdx = _data.Categories.IndexOf(_dragNode.Tag as DictCategory);
            int toIdx = _data.Categories.IndexOf(target.Tag as DictCategory);
            if (fromIdx < 0 || toIdx < 0) return;
            var moved = _data.Categories[fromIdx];
            _data.Categories.RemoveAt(fromIdx);
            _data.Categories.Insert(toIdx, moved);
            SaveData();
            RefreshTree();
            // RefreshTree has already selected by the earlier name. This loop then moves the
            // selection to the category that was moved.
            foreach (TreeNode n in _tree.Nodes)
                if (n.Tag == moved) { _tree.SelectedNode = n; break; }
        }

        // ── ネタ帳 ─────────────────────────────────────────
        private static bool IsMemoNode(TreeNode n) => n != null && (n.Tag as string) == MEMO_NODE_TAG;
        private static bool IsCrossNode(TreeNode n) => n != null && (n.Tag as string) == CROSS_NODE_TAG;

        // 辞書に入っているタグを集める。
        private List<string> AllWordTags()
        {
            // Collects tags across all entries: blanks are dropped, values are trimmed, duplicates
            // are merged ignoring case, and the result is sorted ignoring case.
            return _data.Categories.SelectMany(c => c.Entries).Where(e => e.Tags != null).SelectMany(e => e.Tags)
                .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ── 横断ビュー ──────────────────────────────────────
        // すべての単語を、分類の枠なくひとつの一覧に並べて絞り込む。
        private Panel BuildCrossBar()
        {
            // Only the tag and image controls redraw as soon as they change; the text filter waits
            // for Enter or the search button. Changing the tag or image filter, or pressing the
            // reset button, withdraws an earlier choice to show every word.
            _crossBar = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(238, 238, 238), Visible = false };
            _cwSort = new ComboBox { Location = new Point(6, 6), Size = new Size(136, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Meiryo UI", 9.5f) };
            _cwSort.Items.AddRange(new object[] { "分類順", "表示名順", "プロンプト順" });
            _cwSort.SelectedIndex = 0;
            // A sort change redraws even outside the cross view. RefreshWords ignores the sort in
            // that case.
            _cwSort.SelectedIndexChanged += (s, e) => { _cwSortMode = _cwSort.SelectedIndex; RefreshWords(true); };
            _crossBar.Controls.Add(_cwSort);
            _cwTag = new ComboBox { Location = new Point(148, 6), Size = new Size(146, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Meiryo UI", 9.5f) };
            // Outside the cross view these changes are ignored.
            _cwTag.SelectedIndexChanged += (s, e) => { if (_crossMode) { _crossShowAll = false; RefreshWords(true); } };
            _sharedToolTip.SetToolTip(_cwTag, "タグで絞り込む");
            _crossBar.Controls.Add(_cwTag);
            _cwFilter = new TextBox { Location = new Point(300, 6), Size = new Size(176, 26), Font = new Font("Meiryo UI", 10f) };
            _cwFilter.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = true; e.SuppressKeyPress = true; RefreshWords(true); } };
            _sharedToolTip.SetToolTip(_cwFilter, "表示名・プロンプト・メモ・タグから探す（Enter で実行）");
            _crossBar.Controls.Add(_cwFilter);
            var btnRun = new Button { Text = "🔍 検索", Size = new Size(78, 26), Location = new Point(482, 6), Font = new Font("Meiryo UI", 9f), FlatStyle = FlatStyle.Flat };
            btnRun.FlatAppearance.BorderSize = 1;
            btnRun.Click += (s, e) => RefreshWords(true);
            _crossBar.Controls.Add(btnRun);

            _cwHasImg = new CheckBox { Text = "画像あり", Location = new Point(574, 10), AutoSize = true, Font = new Font("Meiryo UI", 9.5f) };
            _cwHasImg.CheckedChanged += (s, e) => { if (_crossMode) { _crossShowAll = false; RefreshWords(true); } };
            _crossBar.Controls.Add(_cwHasImg);
            var btnClear = new Button { Text = "解除", Size = new Size(62, 26), Location = new Point(680, 6), Font = new Font("Meiryo UI", 9f), FlatStyle = FlatStyle.Flat };
            btnClear.FlatAppearance.BorderSize = 1;
            btnClear.Click += (s, e) =>
            {
                // Unchecking the image box and resetting the tag can each raise their own redraw
                // before the final one below.
                _cwFilter.Text = ""; _cwHasImg.Checked = false;
                if (_cwTag.Items.Count > 0) _cwTag.SelectedIndex = 0;
                _crossShowAll = false;
                RefreshWords(true);
            };
            _sharedToolTip.SetToolTip(btnClear, "絞り込みをすべて解除する");
            _crossBar.Controls.Add(btnClear);
            _cwCount = new Label { Location = new Point(760, 11), AutoSize = true, Font = new Font("Meiryo UI", 9f), ForeColor = Color.DimGray };
            _crossBar.Controls.Add(_cwCount);
            // The reset button and count label follow the image check box's right edge, which
            // depends on the width of its auto-sized text.
            _crossBar.Layout += (s, e) => { btnClear.Location = new Point(_cwHasImg.Right + 14, 6); _cwCount.Location = new Point(btnClear.Right + 14, 11); };
            return _crossBar;
        }

        private void RefreshCrossTagChoices()
        {
            // The chosen tag is remembered by text, so it survives the list being rebuilt from a
            // dictionary that may have changed.
            var sel = _cwTag.SelectedIndex > 0 ? _cwTag.SelectedItem as string : null;
            _cwTag.Items.Clear(); _cwTag.Items.Add("(タグ: すべて)");
            foreach (var t in AllWordTags()) _cwTag.Items.Add(t);
            // If the old tag no longer exists, the selection goes back to index 0, the all-tags
            // item.
            int at = sel != null ? _cwTag.Items.IndexOf(sel) : 0;
            _cwTag.SelectedIndex = at >= 0 ? at : 0;
        }

        // 条件に合う単語を、分類への帰属つきで並べる
        private List<KeyValuePair<DictCategory, DictEntry>> CrossItems()
        {
            // Pairs each entry with its category, then applies the image, tag and keyword filters
            // in that order. All of it stays lazy until ToList.
            var all = _data.Categories.SelectMany(c => c.Entries.Select(e => new KeyValuePair<DictCategory, DictEntry>(c, e)));
            if (_cwHasImg != null && _cwHasImg.Checked)
                all = all.Where(p => p.Value.Images != null && p.Value.Images.Count > 0);
            string tag = _cwTag != null && _cwTag.SelectedIndex > 0 ? _cwTag.SelectedItem as string : null;
            if (tag != null) all = all.Where(p => p.Value.HasTag(tag));
            string kw = _cwFilter != null ? _cwFilter.Text : "";
            if (!string.IsNullOrWhiteSpace(kw)) all = all.Where(p => p.Value.Matches(kw));
            // OrderBy is a stable sort, so words with equal labels or prompts keep their category
            // order.
            switch (_cwSortMode)
            {
                case 1: all = all.OrderBy(p => p.Value.Label ?? "", StringComparer.OrdinalIgnoreCase); break;
                case 2: all = all.OrderBy(p => p.Value.Value ?? "", StringComparer.OrdinalIgnoreCase); break;
                default: break; // 分類順＝分類の並び順、それぞれの分類の中の並び順のまま
            }
            return all.ToList();
        }

        /// <summary>
        /// Switches the right side according to the selected node's tag: the memo string, the cross
        /// string or a category. Entering or leaving the cross view clears _lastRenderedCat, so the
        /// next category view is rebuilt. The cross view always redraws because RefreshWords
        /// receives forceRefresh = cross.
        /// </summary>
        private void OnTreeSelect()
        {
            bool memo = IsMemoNode(_tree.SelectedNode);
            bool cross = IsCrossNode(_tree.SelectedNode);
            if (_memoPanel != null) _memoPanel.Visible = memo;
            if (_wordArea != null) _wordArea.Visible = !memo;
            if (_crossBar != null)
            {
                // The row height lives on the parent table layout, so both the bar's visibility
                // and row 1's height must change together.
                var tlp = _crossBar.Parent as TableLayoutPanel;
                if (tlp != null)
                {
                    _crossBar.Visible = cross;
                    tlp.RowStyles[1].Height = cross ? 38f : 0f; // 絞り込み欄ぶんの高さを伸ばす／戻す
                }
            }
            if (cross != _crossMode) { _crossMode = cross; _lastRenderedCat = null; }
            // Selecting a pseudo node disables the rename and delete buttons on the category edit
            // bar.
            UpdateCatEditBarEnabled();
            if (memo)
            {
                _memoPanel.BringToFront();
                _memoPanel.OnActivated();
            }
            else
            {
                if (_memoPanel != null) _memoPanel.OnDeactivated();
                // The tag choices are rebuilt on every entry to the cross view, so tags added
                // since the last visit appear.
                if (cross) RefreshCrossTagChoices();
                RefreshWords(cross);
            }
        }

        // ── 外部からの取り込み（受信スレッドから来る）────────
        // 届いた文字と画像は、ネタ帳へ足す。
        // いま開いているのが別の分類でも、手を止めさせず、ネタ帳へ置いておく。
        private string OnExternalAdd(MemoReceiver.Payload p)
        {
            // Returns null on success, or a short message describing the failure, to MemoReceiver.
            // Invoke blocks the calling thread until ApplyExternalAdd has finished on the UI
            // thread, and an exception there comes back as its message.
            if (IsDisposed || !IsHandleCreated) return "ウィンドウがまだ準備できていません";
            try
            {
                return (string)Invoke(new Func<string>(() => ApplyExternalAdd(p)));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// In "append-image" mode (compared ignoring case), the image is attached to the memo item
        /// added last. Any other mode imports a new item from the text and URL, with an optional
        /// image. In that case, a failed image save still keeps the new item without its picture
        /// and reports success.
        /// </summary>
        private string ApplyExternalAdd(MemoReceiver.Payload p)
        {
            byte[] img = null;
            if (!string.IsNullOrEmpty(p.Image))
            {
                // Bad base64 returns a message before anything in the store changes.
                try { img = Convert.FromBase64String(p.Image); }
                catch { return "画像を読み取れませんでした"; }
            }

            MemoItem item;
            // Appending requires both an existing item and an image; each missing piece gives its
            // own message.
            if (string.Equals(p.Mode, "append-image", StringComparison.OrdinalIgnoreCase))
            {
                item = _memo.LastAdded();
                if (item == null) return "追加先のネタがありません";
                if (img == null) return "画像が入っていません";
                string fn = _memo.Images.AddBytes(img, p.ImageType);
                if (fn == null) return "画像を保存できませんでした";
                item.Images.Add(fn);
                _memo.Save();
            }
            else
            {
                // A new item needs text that is not just whitespace, or an image.
                if (string.IsNullOrWhiteSpace(p.Text) && img == null) return "送るものがありません";
                item = _memo.Import(p.Text, p.Url, null, true);
                if (item == null) return "ネタを作れませんでした";
                if (img != null)
                {
                    string fn = _memo.Images.AddBytes(img, p.ImageType);
                    if (fn != null) { item.Images.Add(fn); _memo.Save(); }
                }
            }

            // 受け取りのふるまいに合わせて見せる。裏で受けるときは、ネタ帳を開いていれば
            // その場で見せ、開いていなければ次に開くときに一覧を描き直す。
            var act = _memoPanel != null ? _memoPanel.OnReceive : MemoPanel.ReceiveAction.RaiseAndShow;
            if (act != MemoPanel.ReceiveAction.Background)
            {
                // Selecting the memo node raises AfterSelect, which shows the memo panel before
                // ShowFromExternal is called.
                foreach (TreeNode n in _tree.Nodes)
                    if (IsMemoNode(n)) { _tree.SelectedNode = n; break; }
                if (_memoPanel != null) _memoPanel.ShowFromExternal(item);
                if (act == MemoPanel.ReceiveAction.RaiseAndShow) ForceToFront();
            }
            else
            {
                if (_memoPanel != null)
                {
                    if (IsMemoNode(_tree.SelectedNode)) _memoPanel.ShowFromExternal(item);
                    else _memoPanel.MarkListStale(); // 一覧の方で、次に開くときに描き直す
                }
            }
            return null;
        }

        // ── 最前面に持ってくる ──────────────────────────────
        // 最小化されていれば元に戻し、いったん最前面にしてから前へ出す。
        private void ForceToFront()
        {
            // Switching TopMost on and back off lifts the window above others without leaving it
            // always on top. Exceptions are swallowed; otherwise they would travel back through
            // Invoke and be reported as a failed receive.
            try
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                bool wasTopMost = TopMost;
                TopMost = true;
                TopMost = wasTopMost;
                Activate();
                BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the dialog is accepted and the entry is added; the memo panel
        /// calls this through RegisterHandler. The item's images are copied into the dictionary
        /// image folder and passed to the dialog, and the copies are deleted again if the dialog is
        /// cancelled.
        /// </summary>
        private bool RegisterMemoToDictionary(MemoItem item)
        {
            if (item == null) return false;
            if (_data.Categories.Count == 0)
            {
                MessageBox.Show("先に分類を1つ作ってください（✏編集 → + 分類追加）。", "辞書に登録",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // ネタ帳から登録するときは、そのネタの画像を辞書の画像フォルダ（dict_images）へ写しておく。
            string note = string.Join("\r\n", new[] { item.Comment, item.Url }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // Images that fail to copy are skipped silently, so the dialog may receive fewer
            // images than the memo item has.
            var copiedImages = new List<string>();
            foreach (var f in item.Images)
            {
                string copied = _dictImages.CopyFrom(_memo.Images, f);
                if (copied != null) copiedImages.Add(copied);
            }

            using (var dlg = new EntryEditDialog("ネタ帳から辞書に登録", "", item.SingleLineText(), note, _data.Categories, _data.Categories[0], _dictImages, copiedImages, false, item.TagText(), AllWordTags()))
            {
                dlg.DuplicateCheck = FindDuplicateLines;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    // 登録しなかったときは、写しておいた画像を消す
                    foreach (var f in copiedImages) _dictImages.Delete(f);
                    return false;
                }
                // If the dialog returns no category, the first one is used; the check above
                // guarantees that at least one exists.
                var target = dlg.SelectedCategory ?? _data.Categories[0];
                var entry = new DictEntry(dlg.EntryLabel, dlg.EntryValue, dlg.EntryNote);
                entry.Images = dlg.EntryImages;
                entry.Tags = dlg.EntryTags;
                target.Entries.Add(entry);
                SaveData();
                // Only the word list is redrawn; the tree is left as it is because the set of
                // categories did not change.
                RefreshWords(true);
                return true;
            }
        }

        /// <summary>
        /// Memo text is added on a new line rather than with a comma, and undo text is saved first.
        /// A buffer of "smile, " plus the text " red hair " gives "smile," then CRLF then "red
        /// hair".
        /// </summary>
        private void AppendMemoToBuffer(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            SaveUndo();
            string buf = _txtBuffer.Text;
            _txtBuffer.Text = string.IsNullOrEmpty(buf) ? text.Trim() : buf.TrimEnd() + "\r\n" + text.Trim();
            _txtBuffer.SelectionStart = _txtBuffer.Text.Length;
        }

        /// <summary>
        /// Rebuilds every node. The selection is restored in this order: the memo node, the cross
        /// node, then the first category with the same name as before, and otherwise the first
        /// category. With no categories and no earlier pseudo node, nothing is selected.
        /// </summary>
        private void RefreshTree()
        {
            // The earlier selection is read before Clear, which empties it. Categories are matched
            // by name, so if two share a name, the first one is chosen.
            string selectedName = (_tree.SelectedNode?.Tag as DictCategory)?.Name;
            bool memoWasSelected = IsMemoNode(_tree.SelectedNode);
            bool crossWasSelected = IsCrossNode(_tree.SelectedNode);
            _tree.Nodes.Clear();

            // 最上段に「ネタ帳」と「横断ビュー」を置く。分類とは別物（辞書ファイルに入らない）。
            var memoNode = new TreeNode("📋 ネタ帳") { Tag = MEMO_NODE_TAG, ForeColor = Color.FromArgb(40, 90, 170) };
            _tree.Nodes.Add(memoNode);
            var crossNode = new TreeNode("🔖 横断ビュー") { Tag = CROSS_NODE_TAG, ForeColor = Color.FromArgb(150, 90, 20) };
            _tree.Nodes.Add(crossNode);

            foreach (var cat in _data.Categories)
            {
                var node = new TreeNode(cat.Name) { Tag = cat };
                _tree.Nodes.Add(node);
            }

            // Setting SelectedNode raises AfterSelect, so OnTreeSelect redraws the right side as
            // part of this rebuild.
            if (memoWasSelected) _tree.SelectedNode = memoNode;
            else if (crossWasSelected) _tree.SelectedNode = crossNode;
            else if (selectedName != null)
                foreach (TreeNode n in _tree.Nodes)
                    if ((n.Tag as DictCategory)?.Name == selectedName) { _tree.SelectedNode = n; break; }

            if (_tree.SelectedNode == null && _tree.Nodes.Count > 0)
                foreach (TreeNode n in _tree.Nodes)
                    if (n.Tag is DictCategory) { _tree.SelectedNode = n; break; }
        }

        /// <summary>
        /// Redraws the selected category, or hands over to RefreshCrossWords in the cross view.
        /// Without forceRefresh it does nothing when the category, edit mode and thumbnail mode
        /// have not changed since the last draw. Old controls are disposed, images first, and new
        /// rows are built with layout suspended and added with one AddRange.
        /// </summary>
        private void RefreshWords(bool forceRefresh = false)
        {
            if (_crossMode) { RefreshCrossWords(); return; }
            var cat = _tree.SelectedNode?.Tag as DictCategory;
            // The memo node, or an empty selection, clears the panel here without the image
            // disposal below.
            if (cat == null) { _wordPanel.Controls.Clear(); _lastRenderedCat = null; return; }
            if (!forceRefresh && cat == _lastRenderedCat && _editMode == _lastRenderedEdit && _thumbMode == _lastRenderedThumb)
                return;
            _lastRenderedCat = cat;
            _lastRenderedEdit = _editMode;
            _lastRenderedThumb = _thumbMode;

            // 単語が多いと一語ずつ並べるたびに描き直しが走るので、
            // レイアウトを止めてからまとめて並べる。
            _wordPanel.SuspendLayout();
            _wordScroll.SuspendLayout();
            // The controls are copied out first, because clearing the collection would lose the
            // references needed for disposal.
            var old = new Control[_wordPanel.Controls.Count];
            _wordPanel.Controls.CopyTo(old, 0);
            _wordPanel.Controls.Clear();
            foreach (var oc in old) { DisposeImagesIn(oc); oc.Dispose(); }

            // Edit mode adds a full-width add button first, then rows of ten panels that can be
            // dragged, each with a label that opens the editor and a delete button.
            if (_editMode)
            {
                // 単語追加ボタンを先頭行の左に
                var addRow = MakeRow();
                var btnAddWord = new Button
                {
                    Text = "+ 単語追加",
                    Size = new Size(150, 30),
                    Margin = new Padding(2),
                    Font = new Font("Meiryo UI", 8.5f),
                    BackColor = Color.FromArgb(200, 230, 200),
                };
                btnAddWord.Click += (s, e) => AddEntry(cat);
                addRow.Controls.Add(btnAddWord);
                _wordPanel.Controls.Add(addRow);

                int col = 0;
                FlowLayoutPanel row = null;
                var rows = new List<FlowLayoutPanel>();
                for (int i = 0; i < cat.Entries.Count; i++)
                {
                    var entry = cat.Entries[i];
                    // A new row starts on the first entry and after every tenth entry.
                    if (col == 0 || col >= WORDS_PER_ROW)
                    {
                        row = MakeRow();
                        row.SuspendLayout();
                        rows.Add(row);
                        col = 0;
                    }
                    var pnl = new Panel
                    {
                        Size = new Size(202, 34),
                        Margin = new Padding(2),
                        BorderStyle = BorderStyle.FixedSingle,
                        AllowDrop = true,
                        Cursor = Cursors.SizeAll,
                        Tag = entry,
                    };
                    // Pressing the panel itself starts a drag at once; the label starts a drag
                    // only when the mouse moves with the button held.
                    pnl.MouseDown += (s, e) =>
                    {
                        if (e.Button == MouseButtons.Left)
                        {
                            _dragEntry = entry;
                            _dragEntryCat = cat;
                            (s as Panel).DoDragDrop(entry, DragDropEffects.Move);
                        }
                    };
                    pnl.DragEnter += (s, e) =>
                    {
                        if (e.Data.GetDataPresent(typeof(DictEntry)))
                        {
                            e.Effect = DragDropEffects.Move;
                            (s as Panel).BackColor = Color.FromArgb(200, 220, 255);
                        }
                    };
                    pnl.DragLeave += (s, e) => { (s as Panel).BackColor = SystemColors.Control; };
                    pnl.DragDrop += (s, e) =>
                    {
                        (s as Panel).BackColor = SystemColors.Control;
                        // An entry that is not found in this category gives -1 for fromIdx and
                        // nothing moves. Moving down lands after the target: in [A,B,C,D],
                        // dropping B on D gives [A,C,D,B].
                        if (_dragEntry == null || _dragEntry == entry) return;
                        int fromIdx = cat.Entries.IndexOf(_dragEntry);
                        int toIdx = cat.Entries.IndexOf(entry);
                        if (fromIdx < 0 || toIdx < 0) return;
                        cat.Entries.RemoveAt(fromIdx);
                        cat.Entries.Insert(toIdx, _dragEntry);
                        _dragEntry = null;
                        SaveData();
                        RefreshWords(true);
                    };

                    var lbl = new Label
                    {
                        Text = entry.Label,
                        Location = new Point(4, 3),
                        Size = new Size(166, 26),
                        Font = new Font("Meiryo UI", 8.5f),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Cursor = Cursors.SizeAll,
                    };
                    // A plain click without movement opens the editor for this entry in its
                    // category.
                    lbl.Click += (s, e) => EditEntry(cat, entry);
                    lbl.MouseMove += (s, e) =>
                    {
                        if (e.Button == MouseButtons.Left)
                        {
                            _dragEntry = entry;
                            _dragEntryCat = cat;
                            pnl.DoDragDrop(entry, DragDropEffects.Move);
                        }
                    };
                    pnl.Controls.Add(lbl);

                    var btnDel = new Button
                    {
                        Text = "×",
                        Location = new Point(172, 5),
                        Size = new Size(24, 24),
                        Font = new Font("Meiryo UI", 8f),
                        FlatStyle = FlatStyle.Flat,
                        ForeColor = Color.Red,
                    };
                    btnDel.FlatAppearance.BorderSize = 0;
                    // Deleting removes the entry at once, without asking, then saves and redraws.
                    btnDel.Click += (s, e) => { cat.Entries.Remove(entry); SaveData(); RefreshWords(true); };
                    pnl.Controls.Add(btnDel);

                    row.Controls.Add(pnl);
                    col++;
                }
                // Rows are built with layout suspended and resumed without a layout pass; the
                // single ResumeLayout(true) on the word panel at the end lays everything out.
                foreach (var r in rows) r.ResumeLayout(false);
                _wordPanel.Controls.AddRange(rows.ToArray());
            }
            else
            {
                // The tiles per row fill the viewport width. A 600-pixel client area with
                // 116-pixel tiles gives (600 - 10) / (116 + 4) = 4 tiles, and at least 1 always
                // fits.
                if (_thumbMode)
                {
                    // 見本画像のタイルを、一覧の幅に入るだけ一行に並べる
                    int perRow = Math.Max(1, (_wordScroll.ClientSize.Width - 10) / (_wordTileSize + 4));
                    var rows = new List<FlowLayoutPanel>();
                    FlowLayoutPanel row = null;
                    int col = 0;
                    foreach (var entry in cat.Entries)
                    {
                        if (col == 0 || col >= perRow) { row = MakeRow(); row.SuspendLayout(); rows.Add(row); col = 0; }
                        row.Controls.Add(MakeWordTile(entry, cat));
                        col++;
                    }
                    foreach (var r in rows) r.ResumeLayout(false);
                    _wordPanel.Controls.AddRange(rows.ToArray());
                }
                else
                {
                    // 単語ボタンを並べる
                    var rows = new List<FlowLayoutPanel>();
                    FlowLayoutPanel row = null;
                    int col = 0;
                    foreach (var entry in cat.Entries)
                    {
                        if (col == 0 || col >= WORDS_PER_ROW) { row = MakeRow(); row.SuspendLayout(); rows.Add(row); col = 0; }
                        // Words with images get amber colours and a tooltip line with the image
                        // count, so they stand out from plain blue words.
                        bool hasImages = entry.Images != null && entry.Images.Count > 0;
                        var btn = new Button
                        {
                            Text = entry.Label,
                            Size = new Size(170, 30),
                            Margin = new Padding(2),
                            Font = new Font("Meiryo UI", 8.5f),
                            BackColor = hasImages ? Color.FromArgb(255, 242, 205) : Color.FromArgb(230, 240, 255),
                            FlatStyle = FlatStyle.Flat,
                        };
                        btn.FlatAppearance.BorderColor = hasImages ? Color.FromArgb(220, 185, 110) : Color.FromArgb(160, 180, 220);
                        string tip = string.IsNullOrEmpty(entry.Note) ? entry.Value : entry.Value + "\n" + entry.Note;
                        if (hasImages) tip += "\n（右クリックで見本画像 " + entry.Images.Count + " 枚）";
                        _sharedToolTip.SetToolTip(btn, tip);
                        // A left click appends the prompt and focuses the buffer, while a right
                        // button release opens the read-only view.
                        btn.Click += (s, e) =>
                        {
                            AppendToBuffer(entry.Value);
                            _txtBuffer.Focus();
                        };
                        btn.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) ShowEntryView(cat, entry); };
                        row.Controls.Add(btn);
                        col++;
                    }
                    foreach (var r in rows) r.ResumeLayout(false);
                    _wordPanel.Controls.AddRange(rows.ToArray());
                }
            }

            _wordPanel.ResumeLayout(true);
            _wordScroll.ResumeLayout(true);
            // The width is set again after layout because showing or hiding the scroll bar changes
            // the client width.
            _wordPanel.Width = _wordScroll.ClientSize.Width;
        }

        // ── 横断ビューの一覧 ──────────────────────────────────
        private bool HasCrossFilter()
        {
            // True when any filter is active: the image check, a tag other than index 0, or
            // non-blank filter text. Text that has been typed but not yet confirmed with Enter
            // counts too.
            return (_cwHasImg != null && _cwHasImg.Checked)
                || (_cwTag != null && _cwTag.SelectedIndex > 0)
                || (_cwFilter != null && !string.IsNullOrWhiteSpace(_cwFilter.Text));
        }

        // 置いてある一覧をすべて畳む。見本画像は、放してから畳む。
        private void ClearWordPanel()
        {
            // Same disposal as in RefreshWords: images are released first, then each old control.
            var old = new Control[_wordPanel.Controls.Count];
            _wordPanel.Controls.CopyTo(old, 0);
            _wordPanel.Controls.Clear();
            foreach (var oc in old) { DisposeImagesIn(oc); oc.Dispose(); }
        }

        /// <summary>
        /// Draws the cross view. With no filter and no explicit request, only the prompt and the
        /// total are shown. Otherwise each matching word becomes a button or a tile; in edit mode a
        /// click opens the editor with the word's own category. The count label reads "表示 12 語 ／ 全
        /// 340 語" when filtered, or just the total.
        /// </summary>
        private void RefreshCrossWords()
        {
            int total = _data.Categories.Sum(c => c.Entries.Count);

            // 絞り込みなしで全件を出すと、見本画像を読み込むあいだ画面が固まって見えるので、先に確かめる。
            if (!HasCrossFilter() && !_crossShowAll)
            {
                // The count label shows the total even while the list holds only the prompt.
                ShowCrossPrompt(total);
                if (_cwCount != null) _cwCount.Text = "全 " + total + " 語";
                return;
            }

            var items = CrossItems();
            // 件数が多いときは、並べ終わるまで待つことを先に知らせる。
            bool heavy = items.Count > 300;
            // Above 300 matches, a placeholder label is painted at once with Refresh, because the
            // rebuild that follows keeps the UI thread busy.
            if (heavy)
            {
                ClearWordPanel();
                _wordPanel.Controls.Add(new Label
                {
                    Text = items.Count + " 語を表示しています…",
                    AutoSize = true, Margin = new Padding(12, 12, 0, 0),
                    Font = new Font("Meiryo UI", 10f), ForeColor = Color.DimGray,
                });
                _wordPanel.Refresh();
                _wordScroll.Refresh();
            }

            // The previous cursor is restored in finally, so an exception during the build does
            // not leave the wait cursor showing.
            var prevCursor = Cursor;
            if (heavy) Cursor = Cursors.WaitCursor;
            try
            {
                _wordPanel.SuspendLayout();
                _wordScroll.SuspendLayout();
                ClearWordPanel();
                // Tiles per row follow the viewport width, as in RefreshWords, while buttons use
                // the fixed ten.
                int perRow = _thumbMode
                    ? Math.Max(1, (_wordScroll.ClientSize.Width - 10) / (_wordTileSize + 4))
                    : WORDS_PER_ROW;
                var rows = new List<FlowLayoutPanel>();
                FlowLayoutPanel row = null;
                int col = 0;
                foreach (var kv in items)
                {
                    var own = kv.Key;
                    var entry = kv.Value;
                    if (col == 0 || col >= perRow)
                    {
                        row = MakeRow();
                        row.SuspendLayout();
                        rows.Add(row);
                        col = 0;
                    }
                    // Tiles get the owning category, so a tile clicked in edit mode opens the
                    // right editor.
                    if (_thumbMode)
                    {
                        row.Controls.Add(MakeWordTile(entry, own));
                        col++;
                        continue;
                    }
                    bool hasImages = entry.Images != null && entry.Images.Count > 0;
                    var btn = new Button
                    {
                        Text = entry.Label,
                        Size = new Size(170, 30),
                        Margin = new Padding(2),
                        Font = new Font("Meiryo UI", 8.5f),
                        BackColor = _editMode ? Color.FromArgb(220, 240, 220)
                            : hasImages ? Color.FromArgb(255, 242, 205) : Color.FromArgb(230, 240, 255),
                        FlatStyle = FlatStyle.Flat,
                    };
                    btn.FlatAppearance.BorderColor = hasImages ? Color.FromArgb(220, 185, 110) : Color.FromArgb(160, 180, 220);
                    // The tooltip starts with the owning category name in brackets, because words
                    // from every category are mixed in this view.
                    string tip = "［" + own.Name + "］\n" + entry.Value;
                    if (!string.IsNullOrEmpty(entry.Note)) tip += "\n" + entry.Note;
                    if (entry.Tags != null && entry.Tags.Count > 0) tip += "\nタグ: " + entry.TagText();
                    if (_editMode) tip = "クリックで編集\n" + tip;
                    _sharedToolTip.SetToolTip(btn, tip);
                    // The click handler checks _editMode when clicked, not when the button is
                    // built; ToggleEditMode redraws in either case.
                    btn.Click += (s, e) =>
                    {
                        if (_editMode) { EditEntry(own, entry); return; }
                        AppendToBuffer(entry.Value);
                        _txtBuffer.Focus();
                    };
                    btn.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) ShowEntryView(own, entry); };
                    row.Controls.Add(btn);
                    col++;
                }
                foreach (var r in rows) r.ResumeLayout(false);
                _wordPanel.Controls.AddRange(rows.ToArray());

                _wordPanel.ResumeLayout(true);
                _wordScroll.ResumeLayout(true);
                _wordPanel.Width = _wordScroll.ClientSize.Width;
            }
            finally
            {
                Cursor = prevCursor;
            }
            // When the filter still matches every word, only the total is shown.
            if (_cwCount != null)
                _cwCount.Text = (items.Count != total ? "表示 " + items.Count + " 語 ／ " : "") + "全 " + total + " 語";
        }

        // 絞り込みを勧め、それでも全件を出すためのボタンを置く。
        private void ShowCrossPrompt(int total)
        {
            // Replaces the list with a short message and a button. The button sets _crossShowAll
            // and redraws; that choice lasts until a tag, image or reset change clears it.
            _wordPanel.SuspendLayout();
            ClearWordPanel();
            _wordPanel.Controls.Add(new Label
            {
                Text = "上のタグか検索で、探したい単語を絞り込んでください。",
                AutoSize = true, Margin = new Padding(14, 16, 0, 4),
                Font = new Font("Meiryo UI", 10f),
            });
            _wordPanel.Controls.Add(new Label
            {
                Text = "全 " + total + " 語をいちどに並べると、表示に数秒かかります。",
                AutoSize = true, Margin = new Padding(14, 0, 0, 10),
                Font = new Font("Meiryo UI", 9f), ForeColor = Color.DimGray,
            });
            var btn = new Button
            {
                Text = "それでも全 " + total + " 語を表示する",
                Size = new Size(230, 30), Margin = new Padding(14, 0, 0, 0),
                Font = new Font("Meiryo UI", 9f), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(235, 235, 235),
            };
            btn.FlatAppearance.BorderSize = 1;
            btn.Click += (s, e) => { _crossShowAll = true; RefreshWords(true); };
            _wordPanel.Controls.Add(btn);
            _wordPanel.ResumeLayout(true);
        }

        // ── サムネイル（見本画像つきの単語）────────────────────
        // 一覧を捨てるとき、PictureBox に出していた画像を外してから破棄する。
        private static void DisposeImagesIn(Control c)
        {
            // Walks the whole control tree, because tiles sit inside row panels: row, tile panel,
            // and then the PictureBox and labels inside it.
            if (c is PictureBox pb && pb.Image != null)
            {
                var im = pb.Image;
                pb.Image = null; // 先に外してから破棄する
                im.Dispose();
            }
            foreach (Control cc in c.Controls) DisposeImagesIn(cc);
        }

        /// <summary>
        /// Builds one square tile at the current tile size: an image or a large name fills it, with
        /// a caption at the bottom. The size sets the caption: 84 gives 18 px at 7.5 pt, 116 gives
        /// 24 px at 8 pt, 160 gives 28 px at 8 pt, and 220 gives 34 px at 9 pt. The panel's
        /// one-pixel padding over its coloured background shows as a border.
        /// </summary>
        private Panel MakeWordTile(DictEntry entry, DictCategory ownCat = null)
        {
            int sz = _wordTileSize;
            bool hasImages = entry.Images != null && entry.Images.Count > 0;
            int capH = sz <= 90 ? 18 : sz <= 130 ? 24 : sz <= 180 ? 28 : 34;
            float capPt = sz <= 90 ? 7.5f : (sz <= 180 ? 8f : 9f);
            var panel = new Panel
            {
                Size = new Size(sz, sz),
                Margin = new Padding(2),
                Padding = new Padding(1),
                BackColor = hasImages ? Color.FromArgb(220, 185, 110) : Color.FromArgb(160, 180, 220),
                Cursor = Cursors.Hand,
            };
            var lbl = new Label
            {
                Dock = DockStyle.Bottom,
                Height = capH,
                Text = entry.Label,
                Font = new Font("Meiryo UI", capPt),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = hasImages ? Color.FromArgb(255, 242, 205) : Color.FromArgb(230, 240, 255),
                Cursor = Cursors.Hand,
            };
            Control pic = null;
            if (hasImages)
            {
                // 見本画像は複数持てるので、先頭から順に読めた最初の1枚だけをタイルに出す。
                Image img = null;
                foreach (var fn in entry.Images)
                {
                    // The thumbnails are tried in order and the first one that loads is used, so a
                    // missing first file does not blank the tile.
                    img = _dictThumbs.Get(fn);
                    if (img != null) break;
                }
                if (img != null)
                {
                    pic = new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = img,
                        BackColor = Color.White,
                        Cursor = Cursors.Hand,
                    };
                }
            }
            // With no loadable image, the name fills the tile one point larger and the caption is
            // hidden so the name does not appear twice. Amber colours remain when images are
            // listed but none can be read.
            if (pic == null)
            {
                pic = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = entry.Label, // 画像が無いときは表示名を大きく出す
                    Font = new Font("Meiryo UI", capPt + 1f),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = hasImages ? Color.FromArgb(255, 242, 205) : Color.FromArgb(230, 240, 255),
                    Cursor = Cursors.Hand,
                };
                lbl.Visible = false;
            }
            // Docking starts at the back of the z-order, so lbl, added last, takes its bottom
            // strip first and pic fills the rest.
            panel.Controls.Add(pic);
            panel.Controls.Add(lbl);
            string tip = string.IsNullOrEmpty(entry.Note) ? entry.Value : entry.Value + "\n" + entry.Note;
            // Each child control shows its own tooltip, so the tip is set on all three.
            _sharedToolTip.SetToolTip(panel, tip);
            _sharedToolTip.SetToolTip(pic, tip);
            _sharedToolTip.SetToolTip(lbl, tip);
            // MouseUp is used rather than Click so the right button can open the view. The same
            // handler is attached to the panel, the image and the caption.
            MouseEventHandler click = (s, e) =>
            {
                // 編集モード中は左クリックで編集窓を開く。
                if (e.Button == MouseButtons.Left)
                {
                    // Without an owning category, a left click appends the prompt even in edit
                    // mode.
                    if (_editMode && ownCat != null) { EditEntry(ownCat, entry); return; }
                    AppendToBuffer(entry.Value);
                    _txtBuffer.Focus();
                }
                else if (e.Button == MouseButtons.Right) ShowEntryView(ownCat, entry);
            };
            panel.MouseUp += click;
            pic.MouseUp += click;
            lbl.MouseUp += click;
            return panel;
        }

        private FlowLayoutPanel MakeRow()
        {
            // Rows size to their content and never wrap; callers decide where to break a new row.
            return new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 2),
                Padding = new Padding(0),
                BackColor = Color.Transparent,
            };
        }

        // ══════════════════════════════════════════════════════
        // 編集モード
        // ══════════════════════════════════════════════════════
        private void ToggleEditMode()
        {
            // Flips edit mode, shows or removes the category bar, and forces a redraw. In the
            // cross view, this changes button clicks from appending to editing.
            _editMode = !_editMode;
            _btnEditMode.Text = _editMode ? "✔ 完了" : "✏ 編集";
            _btnEditMode.BackColor = _editMode ? Color.FromArgb(200, 230, 200) : SystemColors.Control;

            if (_editMode)
                ShowCategoryEditBar();
            else
                HideCategoryEditBar();

            RefreshWords(true);
        }

        private void ShowCategoryEditBar()
        {
            // Does nothing if the bar already exists. Buttons tagged "needcat" are the ones
            // UpdateCatEditBarEnabled turns off while a pseudo node is selected.
            if (_catEditBar != null) return;
            _catEditBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                BackColor = Color.FromArgb(240, 240, 200),
            };

            var btnAdd = new Button
            {
                Text = "+ 分類追加",
                Location = new Point(4, 5),
                Size = new Size(90, 26),
                Font = new Font("Meiryo UI", 8.5f),
            };
            btnAdd.Click += (s, e) => AddCategory();
            _catEditBar.Controls.Add(btnAdd);

            var btnRename = new Button
            {
                Text = "✏ 名称変更",
                Location = new Point(100, 5),
                Size = new Size(90, 26),
                Font = new Font("Meiryo UI", 8.5f),
                Tag = "needcat",
            };
            btnRename.Click += (s, e) => RenameCategory();
            _catEditBar.Controls.Add(btnRename);

            var btnDel = new Button
            {
                Text = "× 分類削除",
                Location = new Point(196, 5),
                Size = new Size(90, 26),
                Font = new Font("Meiryo UI", 8.5f),
                ForeColor = Color.Red,
                Tag = "needcat",
            };
            btnDel.Click += (s, e) => DeleteCategory();
            _catEditBar.Controls.Add(btnDel);

            // The bar docks to the bottom of the form itself, outside both splitters, and is
            // disposed when edit mode ends.
            Controls.Add(_catEditBar);
            _catEditBar.BringToFront();
            UpdateCatEditBarEnabled();
        }

        private void UpdateCatEditBarEnabled()
        {
            if (_catEditBar == null) return;
            // Only a real category enables rename and delete; the memo and cross nodes, or no
            // selection, disable them.
            bool hasCat = _tree.SelectedNode != null && _tree.SelectedNode.Tag is DictCategory;
            foreach (Control c in _catEditBar.Controls)
                if (c.Tag as string == "needcat") c.Enabled = hasCat;
        }

        private void HideCategoryEditBar()
        {
            if (_catEditBar == null) return;
            Controls.Remove(_catEditBar);
            _catEditBar.Dispose();
            _catEditBar = null;
        }

        private void AddCategory()
        {
            // Duplicate names are accepted. After the rebuild, the first category with that name
            // is selected, which for a duplicate is the older one.
            string name = InputDialog("分類追加", "分類名:", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            _data.Categories.Add(new DictCategory(name.Trim()));
            SaveData();
            RefreshTree();
            foreach (TreeNode n in _tree.Nodes)
                if ((n.Tag as DictCategory)?.Name == name.Trim()) { _tree.SelectedNode = n; break; }
        }

        private void RenameCategory()
        {
            var cat = _tree.SelectedNode?.Tag as DictCategory;
            if (cat == null) return;
            string name = InputDialog("名称変更", "新しい分類名:", cat.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            // RefreshTree finds the node again because it reads the name from the renamed object.
            cat.Name = name.Trim();
            SaveData();
            RefreshTree();
        }

        private void DeleteCategory()
        {
            var cat = _tree.SelectedNode?.Tag as DictCategory;
            if (cat == null) return;
            if (MessageBox.Show($"分類「{cat.Name}」を削除しますか？", "確認",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The category's entries go with it. After the rebuild, the selection falls back to
            // another category with the same name, or else to the first category.
            _data.Categories.Remove(cat);
            SaveData();
            RefreshTree();
        }

        private void AddEntryFromToolbar()
        {
            var cat = _tree.SelectedNode?.Tag as DictCategory;
            // When a pseudo node is selected, or nothing is, new words go to the first category.
            if (cat == null && _data.Categories.Count > 0) cat = _data.Categories[0];
            if (cat == null)
            {
                MessageBox.Show("先に分類を1つ作ってください（✏編集 → + 分類追加）。", "単語追加",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            AddEntry(cat);
        }

        // 入力欄の文を、カンマと改行で区切った単語に分ける
        private static IEnumerable<string> SplitPromptWords(string value)
        {
            // Splits on commas, CR and LF, trims each piece and drops empty ones. "smile, blush"
            // CRLF CRLF " eyes" gives smile, blush and eyes.
            return (value ?? "").Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim()).Where(w => w.Length > 0);
        }

        // 入力欄の文に出る単語のうち、すでに辞書にあるものを見つける（登録ごとに1件に絞る）
        private List<string> FindDuplicateLines(string value)
        {
            // Each word is searched with FindHits as a substring, so a short word can match many
            // entries. The HashSet keeps one line per entry across all the words, so "smile,
            // smile" reports a matching entry once.
            var hitEntries = new HashSet<DictEntry>();
            var lines = new List<string>();
            foreach (var w in SplitPromptWords(value))
            {
                foreach (var h in FindHits(w))
                {
                    if (!hitEntries.Add(h.Entry)) continue; // 同じ登録は1回だけ
                    lines.Add(h.ToString());
                }
            }
            return lines;
        }

        private void AddEntry(DictCategory cat)
        {
            // Reopens the add dialog while it returns Retry, saving each new entry at once and
            // starting the next round in the category chosen last. OK saves and stops; any other
            // result stops without adding. The list is redrawn once at the end, and only if
            // something was added.
            if (cat == null || _data.Categories.Count == 0) return;
            var currentCat = cat;
            bool anyAdded = false;
            while (true)
            {
                using (var dlg = new EntryEditDialog("単語追加", "", "", "", _data.Categories, currentCat, _dictImages, null, true, null, AllWordTags()))
                {
                    dlg.DuplicateCheck = FindDuplicateLines;
                    dlg.FocusPrompt = true;
                    var result = dlg.ShowDialog(this);
                    if (result == DialogResult.OK || result == DialogResult.Retry)
                    {
                        var target = dlg.SelectedCategory ?? currentCat;
                        var entry = new DictEntry(dlg.EntryLabel, dlg.EntryValue, dlg.EntryNote);
                        entry.Images = dlg.EntryImages;
                        entry.Tags = dlg.EntryTags;
                        target.Entries.Add(entry);
                        currentCat = target; // 再表示時もこのカテゴリを初期表示にする
                        anyAdded = true;
                        SaveData();
                        // Retry falls through to the next loop pass; the using block disposes this
                        // dialog first.
                        if (result == DialogResult.OK) break;
                        // Retry（続けて追加）: 保存済み。ダイアログを再表示
                    }
                    else break;
                }
            }
            // An entry added to a category other than the one on screen changes nothing visible,
            // since the redraw uses the current tree selection.
            if (anyAdded) RefreshWords(true);
        }

        // 閲覧専用ダイアログ
        private void ShowEntryView(DictCategory cat, DictEntry entry)
        {
            // The last argument opens the dialog read-only, and its result is ignored.
            using (var dlg = new EntryEditDialog("単語の内容", entry.Label, entry.Value, entry.Note, _data.Categories, cat, _dictImages, entry.Images, false, entry.TagText(), AllWordTags(), true))
                dlg.ShowDialog(this);
        }

        private void EditEntry(DictCategory cat, DictEntry entry)
        {
            // The dialog's values are written back into the existing entry object. Choosing
            // another category moves the entry to the end of that category's list.
            using (var dlg = new EntryEditDialog("単語編集", entry.Label, entry.Value, entry.Note, _data.Categories, cat, _dictImages, entry.Images, false, entry.TagText(), AllWordTags()))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    entry.Label = dlg.EntryLabel;
                    entry.Value = dlg.EntryValue;
                    entry.Note = dlg.EntryNote;
                    entry.Images = dlg.EntryImages;
                    entry.Tags = dlg.EntryTags;
                    // A null category from the dialog keeps the entry where it is.
                    if (dlg.SelectedCategory != null && dlg.SelectedCategory != cat)
                    {
                        cat.Entries.Remove(entry);
                        dlg.SelectedCategory.Entries.Add(entry);
                    }
                    SaveData();
                    RefreshTree();
                    RefreshWords(true);
                }
            }
        }

        // ── 入力ダイアログ ────────────────────────────────
        private string InputDialog(string title, string prompt, string defaultValue)
        {
            // Returns the trimmed text on OK, and null on cancel or close. Enter and Escape map to
            // the two buttons through AcceptButton and CancelButton.
            using (var dlg = new Form())
            {
                dlg.Text = title; dlg.Size = new Size(360, 140);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.TopMost = true;

                dlg.Controls.Add(new Label { Text = prompt, Location = new Point(10, 12), AutoSize = true, Font = new Font("Meiryo UI", 9f) });
                var txt = new TextBox { Text = defaultValue, Location = new Point(10, 34), Size = new Size(320, 23), Font = new Font("Meiryo UI", 9f) };
                dlg.Controls.Add(txt);

                var btn = new Button { Text = "OK", Location = new Point(164, 66), Size = new Size(80, 28), DialogResult = DialogResult.OK };
                var btn2 = new Button { Text = "キャンセル", Location = new Point(252, 66), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
                dlg.Controls.Add(btn); dlg.Controls.Add(btn2);
                dlg.AcceptButton = btn; dlg.CancelButton = btn2;

                return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
            }
        }

        // ── ウィンドウ位置保存 ───
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// These are Win32 constants: the nearest monitor for a point that lies off every screen,
        /// and the effective-DPI type for GetDpiForMonitor.
        /// </summary>
        private const int MDT_EFFECTIVE_DPI = 0;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(Point pt, uint dwFlags);
        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// Returns the effective DPI of the monitor nearest to pt. A non-zero result from
        /// GetDpiForMonitor, or an exception from the P/Invoke when shcore.dll or its export is
        /// missing, gives 96.
        /// </summary>
        private static int GetDpiForPoint(Point pt)
        {
            try
            {
                IntPtr hMon = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
                if (GetDpiForMonitor(hMon, MDT_EFFECTIVE_DPI, out uint dx, out _) == 0)
                    return (int)dx;
            }
            catch { }
            return 96;
        }

        /// <summary>
        /// Reads the horizontal DPI from a Graphics object for this form, with 96 if that fails.
        /// </summary>
        private int GetCurrentDpi()
        {
            try
            {
                using (var g = CreateGraphics())
                    return (int)g.DpiX;
            }
            catch { return 96; }
        }
        /// <summary>
        /// When maximized, RestoreBounds is stored so that the next normal size is the one from
        /// before maximizing. The memo settings take defaults if the panel does not exist yet, and
        /// write errors are ignored.
        /// </summary>
        private void SaveWindowPos()
        {
            if (!_ready) return; // 復元で動いている最中に、途中の位置を書かない
            try
            {
                bool maximized = WindowState == FormWindowState.Maximized;
                // Location and Size are the outer window bounds in pixels at the DPI recorded
                // alongside them.
                var r = maximized ? RestoreBounds : new Rectangle(Location, Size);
                var pos = new WindowPos
                {
                    X = r.X,
                    Y = r.Y,
                    W = r.Width,
                    H = r.Height,
                    Dpi = GetCurrentDpi(),
                    Maximized = maximized,
                    BufH = _bufH,
                    TreeW = _treeW,
                    MemoSplit = _memoPanel != null ? _memoPanel.SplitPos : 0,
                    TileSize = _memoPanel != null ? _memoPanel.TileSize : 116,
                    RaiseOnReceive = _memoPanel == null || _memoPanel.OnReceive == MemoPanel.ReceiveAction.RaiseAndShow,
                    ReceiveMode = _memoPanel != null ? (int)_memoPanel.OnReceive : (int)MemoPanel.ReceiveAction.RaiseAndShow,
                    AutoLaunch = _memoPanel != null && _memoPanel.AutoLaunch,
                    ThumbMode = _thumbMode,
                    ThumbSize = _wordTileSize,
                    BufFont = _bufFontSize,
                    SortMode = _memoPanel?.SortMode ?? 0,
                };
                File.WriteAllText(DICT_POS_PATH, JsonConvert.SerializeObject(pos), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Without a saved position, the window opens 100 pixels in from the top-left of the
        /// primary screen's working area.
        /// </summary>
        public void ShowStandalone()
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            var p = new Point(wa.Left + 100, wa.Top + 100);
            ShowWithRestore(p);
        }

        // 前回保存した場所・大きさで出す。
        // 保存時のDPIと今の画面のDPIに合わせて大きさを直し、画面の内側へ戻す。
        private void ShowWithRestore(Point defaultLocation)
        {
            // Reads the settings file afresh rather than using _savedPos. A saved width or height
            // of 100 pixels or less is ignored, and the default location is used with the current
            // size.
            bool restored = false;
            bool wasMaximized = false;
            Point loc = defaultLocation;
            Size restoredSize = Size.Empty;

            try
            {
                if (File.Exists(DICT_POS_PATH))
                {
                    var pos = JsonConvert.DeserializeObject<WindowPos>(File.ReadAllText(DICT_POS_PATH, Encoding.UTF8));
                    if (pos != null && pos.W > 100 && pos.H > 100)
                    {
                        int savedDpi = pos.Dpi > 0 ? pos.Dpi : 96;
                        // The size is scaled by the ratio of the target monitor's DPI to the saved
                        // DPI. Saved at 96 and shown at 144, the factor is 1.5, so 720 × 580
                        // becomes 1080 × 870.
                        float dpiScale = (float)GetDpiForPoint(new Point(pos.X, pos.Y)) / savedDpi;
                        int w = (int)(pos.W * dpiScale);
                        int h = (int)(pos.H * dpiScale);

                        int restX = pos.X, restY = pos.Y;
                        Rectangle wa = Screen.FromPoint(new Point(restX, restY)).WorkingArea;
                        // The position is pulled back inside the working area of the screen
                        // containing the saved point. On a 1920-wide area, x = 1500 with w = 720
                        // becomes 1200.
                        restX = Math.Max(wa.Left, Math.Min(restX, wa.Right - w));
                        restY = Math.Max(wa.Top, Math.Min(restY, wa.Bottom - h));

                        loc = new Point(restX, restY);
                        restoredSize = new Size(w, h);
                        restored = true;
                        wasMaximized = pos.Maximized;
                    }
                }
            }
            catch { }
            _restoredLocation = loc;
            _restoredSize = restored ? restoredSize : Size.Empty;
            // WndProc and the Shown callback keep reapplying the restored bounds for the next
            // three seconds.
            _suppressUntil = Environment.TickCount + 3000;

            Location = loc;
            if (restored) Size = restoredSize;
            EventHandler shownHandler = null;
            // Runs once and unsubscribes itself. It reapplies the bounds after the first show, and
            // again in a posted callback while still inside the three seconds. _ready is set only
            // at the end, so SaveWindowPos stays silent throughout.
            shownHandler = (ss, ee) =>
            {
                Shown -= shownHandler;
                if (restored)
                {
                    Location = _restoredLocation;
                    Size = _restoredSize;
                    // A maximized restore sets _ready at once; WndProc also stops reapplying,
                    // because the window state is no longer Normal.
                    if (wasMaximized) { WindowState = FormWindowState.Maximized; _ready = true; return; }
                    BeginInvoke(new Action(() =>
                    {
                        if (Environment.TickCount < _suppressUntil)
                        {
                            Location = _restoredLocation;
                            Size = _restoredSize;
                        }
                        _ready = true;
                    }));
                }
                else _ready = true;
            };
            Shown += shownHandler;
            Show();
        }

        /// <summary>
        /// For three seconds after a restore, in normal state only, each DPI-change or
        /// position-changed message is processed normally first. The restored size and location are
        /// then put back if they differ. Outside that period, or when maximized, messages pass
        /// through untouched.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (_restoredSize != Size.Empty && Environment.TickCount < _suppressUntil && WindowState == FormWindowState.Normal
                && (m.Msg == WM_DPICHANGED || m.Msg == WM_WINDOWPOSCHANGED))
            {
                base.WndProc(ref m);
                // Both properties are reassigned only when something differs, since each
                // assignment raises another position-changed message.
                if (Size != _restoredSize || Location != _restoredLocation)
                {
                    Location = _restoredLocation;
                    Size = _restoredSize;
                }
                return;
            }
            base.WndProc(ref m);
        }
    }
}

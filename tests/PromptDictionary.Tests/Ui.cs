/*
 * Test helpers that open the real PromptDictForm and drive it without a user. Open first deletes
 * memo.json, the memo_images folder and, unless told otherwise, dict_window.json from the
 * program's base folder, then points the form at a dictionary in a fresh temporary folder. Because
 * these files live in one shared folder and the form's state is global, tests in the assembly are
 * run one at a time. Tests advance the UI by pumping messages, reach private fields and methods
 * through reflection, and answer modal dialogs from a timer queued beforehand with When or Answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PromptDictionary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PromptDictionary.Tests
{
    /// <summary>テストから本物の PromptDictForm を開いて操作するための手伝い。</summary>
    internal static class Ui
    {
        /// <summary>
        /// The form's memo and window files are resolved against this folder, which is why Open
        /// deletes them here.
        /// </summary>
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        // テストのスレッドは画面を回し続けるので、非同期の続き（送信の接続など）が待たされないようにする
        static Ui() { ThreadPool.SetMinThreads(8, 8); }

        /// <summary>データを消してから、Program と同じように窓を開く。辞書は一時フォルダ。</summary>
        public static PromptDictForm Open(string dictJson = null, bool keepSettings = false)
        {
            // The null entry is skipped, so dict_window.json survives only when keepSettings is
            // set.
            foreach (var f in new[] { "memo.json", keepSettings ? null : "dict_window.json" })
                if (f != null) File.Delete(Path.Combine(BaseDir, f));
            if (Directory.Exists(Path.Combine(BaseDir, "memo_images")))
                Directory.Delete(Path.Combine(BaseDir, "memo_images"), true);
            string dir = Path.Combine(Path.GetTempPath(), "pdtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "dictionary.json");
            // With no JSON given, no file is written and the form starts on a dictionary path that
            // does not exist yet.
            if (dictJson != null) File.WriteAllText(path, dictJson);
            var form = new PromptDictForm(path);
            form.ShowStandalone();
            Pump(300);
            return form;
        }

        /// <summary>バッファを空にして閉じる（受信口も放す）。</summary>
        public static void Close(PromptDictForm form)
        {
            if (form.IsDisposed) return;
            Field<TextBox>(form, "_txtBuffer").Clear();
            form.Close();
            Pump(100);
        }

        /// <summary>分類2つ・5語の辞書（タグ・メモつき）</summary>
        public const string TwoCategories = @"{""Categories"":[
            {""Name"":""表情"",""Entries"":[{""Label"":""笑顔"",""Value"":""smile"",""Tags"":[""顔""]},{""Label"":""照れ"",""Value"":""blush""}]},
            {""Name"":""髪"",""Entries"":[{""Label"":""赤髪"",""Value"":""red hair"",""Tags"":[""色"",""顔""]},
                {""Label"":""青髪"",""Value"":""blue hair"",""Note"":""空色"",""Tags"":[""色""],""Images"":[""none.png""]},{""Label"":""長髪"",""Value"":""long hair""}]}],
            ""CommaMode"":""after""}";

        /// <summary>ツリーでその名前の項目を選ぶ</summary>
        public static TreeNode Select(PromptDictForm form, string text)
        {
            var tree = Field<TreeView>(form, "_tree");
            // Only top-level nodes are searched. If no node has that text, First throws.
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => n.Text == text);
            Pump();
            return tree.SelectedNode;
        }

        /// <summary>単語一覧に出ているボタン・パネルの文字</summary>
        public static string[] Words(PromptDictForm form) =>
            All(Field<FlowLayoutPanel>(form, "_wordPanel")).Where(c => c is Button || c is Label)
                .Select(c => c.Text).ToArray();

        /// <summary>
        /// Reads the file on disk at the form's current dictionary path, so it shows what was
        /// saved, not what is in memory.
        /// </summary>
        public static DictionaryData Saved(PromptDictForm form) =>
            Newtonsoft.Json.JsonConvert.DeserializeObject<DictionaryData>(File.ReadAllText(Field<string>(form, "_dictPath")));

        /// <summary>
        /// DoEvents runs at least once even when ms is zero, with a 5 ms sleep between passes.
        /// </summary>
        public static void Pump(int ms = 50)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.Now < end);
        }

        /// <summary>条件が満ちるまで待つ（受信スレッドなど）。</summary>
        public static void WaitFor(Func<bool> cond, int ms = 5000)
        {
            // On timeout it returns quietly, so the caller must assert the condition itself
            // afterwards.
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond() && DateTime.Now < end) Pump(20);
        }

        public static T Field<T>(object o, string name)
        {
            // Walks up the base types because a private field declared on a base class is not
            // returned by GetField on the derived type.
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        public static object Call(object o, string name, params object[] args)
        {
            // Picks the first method with a matching name and parameter count. Argument types are
            // not checked, and only the runtime type's own non-public methods are seen.
            var m = o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(o, args);
        }

        /// <summary>
        /// Depth-first: each control is yielded before its children.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var cc in All(c)) yield return cc;
            }
        }

        /// <summary>
        /// Throws if no control of that type has exactly that text.
        /// </summary>
        public static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().First(c => c.Text == text);

        public static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();

        /// <summary>コントロールのイベントを起こす（OnClick・OnMouseUp・OnDragDrop など）。</summary>
        public static void Raise(Control c, string onEvent, EventArgs e) =>
            typeof(Control).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(c, new object[] { e });

        /// <summary>キーを押したことにする（KeyDown を起こす）。</summary>
        public static void Key(Control c, Keys keys) => Raise(c, "OnKeyDown", new KeyEventArgs(keys));

        /// <summary>Escape など、ダイアログのキー処理を通す。</summary>
        public static void DialogKey(Form f, Keys keys) =>
            typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { keys });

        /// <summary>
        /// Unlike Field, this looks only at the runtime type, not its base types.
        /// </summary>
        public static void SetField(object o, string name, object value) =>
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        /// <summary>
        /// 次に開く窓（ダイアログ・メッセージボックス）に、タイマーから答える。
        /// match に合う窓が見えたら一度だけ act を呼ぶ。
        /// </summary>
        public static void When(Func<Form, bool> match, Action<Form> act)
        {
            // A Windows Forms timer ticks on the UI thread, so it fires only while a message loop
            // runs, such as a modal ShowDialog or Pump.
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                // Takes the last matching visible form, which is the most recently opened one.
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && match(x));
                if (f == null) return;
                // Stopped before act runs, so a dialog opened or closed by act cannot trigger it a
                // second time.
                t.Stop(); t.Dispose();
                act(f);
            };
            t.Start();
        }

        /// <summary>
        /// Matches by title prefix.
        /// </summary>
        public static void When(string title, Action<Form> act) => When(f => f.Text.StartsWith(title), act);

        /// <summary>次のメッセージボックスに、その結果で答えて閉じる。seen には本文を入れる。</summary>
        public static void Answer(string title, DialogResult r, List<string> seen = null) =>
            When(f => f.GetType().Name == "MessageBoxForm" && f.Text.StartsWith(title), f =>
            {
                // Mono のメッセージボックスは本文をコントロールに持たず、フィールドに持つ
                var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // If that field is absent, the texts of all the dialog's controls are joined with
                // newlines instead.
                seen?.Add(text != null ? (string)text.GetValue(f) : string.Join("\n", All(f).Select(c => c.Text)));
                // Setting DialogResult on a modal form closes it and returns this result to the
                // code that showed it.
                f.DialogResult = r;
            });
    }
}

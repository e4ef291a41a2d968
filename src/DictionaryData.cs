/*
 * Models a dictionary as named categories, each holding entries with a label, a value, a note,
 * image file names and tags. Tags are edited and shown as one comma-separated line. Keyword search
 * on an entry is a case-insensitive substring match over its text fields and its tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PromptDictionary
{
    public class DictEntry
    {
        public List<string> Images { get; set; } = new List<string>();
        public string Label { get; set; }
        public string Value { get; set; }
        public string Note  { get; set; }
        public List<string> Tags { get; set; } = new List<string>();

        // Tags はカンマ区切りの1行として編集/表示する
        public string TagText() =>
            (Tags == null || Tags.Count == 0) ? "" : string.Join(", ", Tags);
        public void SetTagText(string s)
        {
            // Splits on both the ASCII comma and the ideographic comma '、', then trims and drops
            // blanks. Duplicates are removed case-insensitively and the first spelling is kept, so
            // "Cat, cat、 dog ,," becomes ["Cat", "dog"]. A null input gives an empty list.
            Tags = (s ?? "").Split(new[] { ',', '、' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        public bool HasTag(string tag) =>
            Tags != null && !string.IsNullOrEmpty(tag) &&
            Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

        /// <summary>キーワード(部分一致)検索。キーワード空なら常に一致。</summary>
        public bool Matches(string keyword)
        {
            // A blank keyword matches every entry, so an empty search box shows everything.
            // Otherwise the trimmed keyword is searched case-insensitively in Label, Value, Note
            // and each tag.
            if (string.IsNullOrWhiteSpace(keyword)) return true;
            var k = keyword.Trim();
            Func<string, bool> has = s => !string.IsNullOrEmpty(s) && s.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0;
            return has(Label) || has(Value) || has(Note)
                || (Tags != null && Tags.Any(t => has(t)));
        }

        public DictEntry() { }
        public DictEntry(string label, string value, string note = null)
        {
            Label = label; Value = value; Note = note;
        }

        /// <summary>
        /// Produces the label, two spaces and the value in brackets, e.g. "Cat  [cat]".
        /// </summary>
        public override string ToString() => Label + "  [" + Value + "]";
    }

    public class DictCategory
    {
        public string Name { get; set; }
        public List<DictEntry> Entries { get; set; } = new List<DictEntry>();

        public DictCategory() { }
        public DictCategory(string name) { Name = name; }
        public override string ToString() => Name;
    }

    public class DictionaryData
    {
        public List<DictCategory> Categories { get; set; } = new List<DictCategory>();
        public string CommaMode { get; set; } = "after";
    }
}

// Stand-in for Xamarin.Forms.StyleSheets: CSS style sheets (parsing, selectors, applying declarations to elements).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace Xamarin.Forms.StyleSheets
{
    public sealed class StyleSheet
    {
        internal readonly List<Rule> Rules = new List<Rule>();

        static StyleSheet()
        {
            Internals.StyleSheetHook.Apply = ApplySheets;
        }

        StyleSheet() { }

        /// <summary>
        /// Xamarin.Forms also builds sheets with FromReader and FromResource; this stub can only
        /// build them from a string.
        /// </summary>
        public static StyleSheet FromString(string stylesheet)
        {
            if (stylesheet == null) throw new ArgumentNullException(nameof(stylesheet));
            var sheet = new StyleSheet();
            sheet.Parse(stylesheet);
            return sheet;
        }

        // ---------------------------------------------------------------- parsing

        void Parse(string css)
        {
            css = StripComments(css);
            int i = 0;
            while (i < css.Length)
            {
                int open = css.IndexOf('{', i);
                if (open < 0) break;
                var prelude = css.Substring(i, open - i).Trim();
                int close = MatchingBrace(css, open);
                var body = css.Substring(open + 1, Math.Max(0, close - open - 1));
                i = close + 1;
                if (prelude.StartsWith("@")) continue;
                var decls = ParseDeclarations(body);
                if (decls.Count == 0) continue;
                foreach (var sel in prelude.Split(','))
                {
                    var selector = Selector.Parse(sel.Trim());
                    if (selector != null) Rules.Add(new Rule { Selector = selector, Declarations = decls });
                }
            }
        }

        static string StripComments(string css)
        {
            var sb = new StringBuilder(css.Length);
            for (int i = 0; i < css.Length; i++)
            {
                if (css[i] == '/' && i + 1 < css.Length && css[i + 1] == '*')
                {
                    int end = css.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0) break;
                    i = end + 1;
                    sb.Append(' ');
                    continue;
                }
                sb.Append(css[i]);
            }
            return sb.ToString();
        }

        static int MatchingBrace(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}' && --depth == 0) return i;
            }
            return s.Length;
        }

        static List<KeyValuePair<string, string>> ParseDeclarations(string body)
        {
            var list = new List<KeyValuePair<string, string>>();
            var parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < body.Length; i++)
            {
                var c = body[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') quote = c;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ';' && depth == 0) { parts.Add(body.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(body.Substring(start));
            foreach (var p in parts)
            {
                int colon = p.IndexOf(':');
                if (colon <= 0) continue;
                var name = p.Substring(0, colon).Trim().ToLowerInvariant();
                var value = p.Substring(colon + 1).Trim();
                if (value.EndsWith("!important")) value = value.Substring(0, value.Length - 10).Trim();
                if (name.Length > 0 && value.Length > 0) list.Add(new KeyValuePair<string, string>(name, value));
            }
            return list;
        }

        // ---------------------------------------------------------------- applying

        // Called by the Core stand-in for each element whose styles are refreshed, with the sheets in its scope.
        static void ApplySheets(VisualElement element, IReadOnlyList<StyleSheet> sheets)
        {
            var matches = new List<Rule>();
            foreach (var sheet in sheets)
                foreach (var r in sheet.Rules)
                    if (r.Selector.Matches(element)) matches.Add(r);
            if (matches.Count == 0) return;
            var values = new Dictionary<BindableProperty, object>();
            foreach (var r in matches.Select((r, i) => new { r, i }).OrderBy(x => x.r.Selector.Specificity).ThenBy(x => x.i).Select(x => x.r))
                foreach (var d in r.Declarations)
                    CssProperties.Resolve(element, d.Key, d.Value, values);
            var mine = applied.GetOrCreateValue(element);
            foreach (var kv in values)
            {
                if (element.IsSet(kv.Key) && !mine.Contains(kv.Key)) continue;
                try
                {
                    element.SetValue(kv.Key, kv.Value);
                    mine.Add(kv.Key);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is InvalidCastException)
                {
                    System.Diagnostics.Debug.WriteLine($"CSS: {kv.Key.PropertyName} on {element.GetType().Name}: {ex.Message}");
                }
            }
        }

        // Properties that a style sheet set on an element (values set otherwise are not overridden).
        static readonly ConditionalWeakTable<BindableObject, HashSet<BindableProperty>> applied = new ConditionalWeakTable<BindableObject, HashSet<BindableProperty>>();

        internal sealed class Rule
        {
            public Selector Selector;
            public List<KeyValuePair<string, string>> Declarations;
        }
    }
}

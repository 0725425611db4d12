// Stand-in for Xamarin.Forms.StyleSheets: CSS selectors (type, ^base, .class, #id, *, descendant, child and sibling combinators).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms.StyleSheets
{
    internal sealed class Selector
    {
        sealed class Compound
        {
            public string Type;
            public bool Derived;
            public string Id;
            public readonly List<string> Classes = new List<string>();
            public bool Never;
        }

        readonly List<Compound> compounds = new List<Compound>();
        readonly List<char> combinators = new List<char>();   // combinators[i] links compounds[i - 1] and compounds[i]
        public int Specificity { get; private set; }

        public static Selector Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var sel = new Selector();
            char pending = '\0';
            int i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c)) { if (pending == '\0') pending = ' '; i++; continue; }
                if (c == '>' || c == '+' || c == '~') { pending = c; i++; continue; }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '>' && text[i] != '+' && text[i] != '~') i++;
                var comp = ParseCompound(text.Substring(start, i - start));
                if (sel.compounds.Count > 0) sel.combinators.Add(pending == '\0' ? ' ' : pending);
                else sel.combinators.Add('\0');
                sel.compounds.Add(comp);
                pending = '\0';
                sel.Specificity += (comp.Id != null ? 10000 : 0) + comp.Classes.Count * 100 + (comp.Type != null ? 1 : 0);
            }
            return sel.compounds.Count == 0 ? null : sel;
        }

        static Compound ParseCompound(string s)
        {
            var comp = new Compound();
            int i = 0;
            string Read()
            {
                int st = i;
                while (i < s.Length && s[i] != '.' && s[i] != '#' && s[i] != ':' && s[i] != '[') i++;
                return s.Substring(st, i - st);
            }
            if (i < s.Length && s[i] == '^') { comp.Derived = true; i++; }
            if (i < s.Length && s[i] == '*') i++;
            else if (i < s.Length && s[i] != '.' && s[i] != '#') comp.Type = Read();
            while (i < s.Length)
            {
                var c = s[i++];
                if (c == '.') comp.Classes.Add(Read());
                else if (c == '#') comp.Id = Read();
                else { comp.Never = true; break; }   // pseudo classes and attribute selectors are not supported
            }
            return comp;
        }

        public bool Matches(Element element) => Match(element, compounds.Count - 1);

        bool Match(Element e, int idx)
        {
            if (!MatchCompound(compounds[idx], e)) return false;
            if (idx == 0) return true;
            switch (combinators[idx])
            {
                case '>':
                    return e.Parent != null && Match(e.Parent, idx - 1);
                case '+':
                    {
                        var sibs = e.Parent?.LogicalChildren;
                        int pos = sibs == null ? -1 : IndexOf(sibs, e);
                        return pos > 0 && Match(sibs[pos - 1], idx - 1);
                    }
                case '~':
                    {
                        var sibs = e.Parent?.LogicalChildren;
                        int pos = sibs == null ? -1 : IndexOf(sibs, e);
                        for (int k = pos - 1; k >= 0; k--) if (Match(sibs[k], idx - 1)) return true;
                        return false;
                    }
                default:
                    for (var p = e.Parent; p != null; p = p.Parent)
                        if (Match(p, idx - 1)) return true;
                    return false;
            }
        }

        static int IndexOf(IReadOnlyList<Element> list, Element e)
        {
            for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], e)) return i;
            return -1;
        }

        static bool MatchCompound(Compound c, Element e)
        {
            if (c.Never) return false;
            if (c.Type != null)
            {
                bool ok = false;
                for (var t = e.GetType(); t != null && !ok; t = c.Derived ? t.BaseType : null)
                    ok = string.Equals(t.Name, c.Type, StringComparison.OrdinalIgnoreCase);
                if (!ok) return false;
            }
            if (c.Id != null && e.StyleId != c.Id) return false;
            if (c.Classes.Count > 0)
            {
                var classes = (e as IStyleSelectable)?.Classes;
                if (classes == null || c.Classes.Any(k => !classes.Contains(k))) return false;
            }
            return true;
        }
    }
}

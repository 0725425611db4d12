// Stand-in for Xamarin.Forms.Xaml: markup extensions ({Binding}, {StaticResource}, {x:Reference}, custom ones) for the XAML loader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    internal sealed partial class XamlLoader
    {
        /// <summary>
        /// Turns an attribute value that opens with a brace, other than the {} escape, into an
        /// object. EvalMarkup reads the extension name up to the first space or comma. It splits
        /// the rest only at commas and equals signs outside braces and quotes, unquotes or
        /// unescapes each value, and evaluates nested markup first; a Deferred nested value defers
        /// the whole build until it resolves. BuildMarkup maps the prefix to a namespace and
        /// handles the x: and Xamarin.Forms built-ins directly. Otherwise it creates the extension
        /// type, sets its arguments by ApplyArgs and calls ProvideValue with a ServiceProvider that
        /// serves every interface it implements.
        /// </summary>
        static bool IsMarkup(string s)
        {
            s = s?.TrimStart();
            return s != null && s.StartsWith("{") && !s.StartsWith("{}");
        }

        object EvalMarkup(string s, Ctx ctx, XElement e, object target, Member m)
        {
            s = s.Trim();
            if (!s.EndsWith("}")) throw new XamlParseException($"Markup extension not closed: {s}", e);
            var inner = s.Substring(1, s.Length - 2).Trim();
            int i = 0;
            while (i < inner.Length && !char.IsWhiteSpace(inner[i]) && inner[i] != ',') i++;
            var name = inner.Substring(0, i);
            var args = new List<KeyValuePair<string, object>>();
            foreach (var piece in SplitTop(inner.Substring(i), ','))
            {
                var p = piece.Trim();
                if (p.Length == 0) continue;
                int eq = IndexTop(p, '=');
                string key = null, val = p;
                if (eq > 0) { key = p.Substring(0, eq).Trim(); val = p.Substring(eq + 1).Trim(); }
                object v;
                if (val.Length > 1 && (val[0] == '\'' || val[0] == '"') && val[val.Length - 1] == val[0]) v = Unescape(val.Substring(1, val.Length - 2));
                else if (val.StartsWith("{}")) v = val.Substring(2);
                else if (val.StartsWith("{")) v = EvalMarkup(val, ctx, e, null, null);
                else v = Unescape(val);
                args.Add(new KeyValuePair<string, object>(key, v));
            }
            if (args.Any(a => a.Value is Deferred))
                return new Deferred
                {
                    Resolve = () => BuildMarkup(name, args.Select(a => new KeyValuePair<string, object>(a.Key, a.Value is Deferred d ? d.Resolve() : a.Value)).ToList(), ctx, e, target, m)
                };
            return BuildMarkup(name, args, ctx, e, target, m);
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) i++;
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static IEnumerable<string> SplitTop(string s, char sep)
        {
            int depth = 0, start = 0, valueStart = 0;
            char quote = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (quote != '\0') { if (c == '\\') i++; else if (c == quote) quote = '\0'; continue; }
                if (c == '\\') { i++; continue; }
                if ((c == '\'' || c == '"') && depth == 0 && s.Substring(valueStart, i - valueStart).Trim().Length == 0) { quote = c; continue; }
                if (c == '{') depth++;
                else if (c == '}') depth--;
                else if (c == '=' && depth == 0) valueStart = i + 1;
                else if (c == sep && depth == 0) { yield return s.Substring(start, i - start); start = valueStart = i + 1; }
            }
            yield return s.Substring(start);
        }

        static int IndexTop(string s, char c)
        {
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}') depth--;
                else if (s[i] == '\'' || s[i] == '"') return -1;
                else if (s[i] == c && depth == 0) return i;
            }
            return -1;
        }

        static object Positional(List<KeyValuePair<string, object>> args, params string[] names)
        {
            foreach (var a in args)
                if (a.Key == null || names.Contains(a.Key)) return a.Value;
            return null;
        }

        object BuildMarkup(string name, List<KeyValuePair<string, object>> args, Ctx ctx, XElement e, object target, Member m)
        {
            int colon = name.IndexOf(':');
            var ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(name.Substring(0, colon))
                     ?? throw new XamlParseException($"Undeclared xmlns prefix in {name}", e);
            var local = colon < 0 ? name : name.Substring(colon + 1);
            if (local.EndsWith("Extension") && (IsX(ns) || ns.NamespaceName == XfNs)) local = local.Substring(0, local.Length - "Extension".Length);
            if (IsX(ns))
            {
                switch (local)
                {
                    case "Null": return null;
                    case "Reference": return Reference(Positional(args, "Name") as string, ctx, e);
                    case "Static": return StaticMember(Positional(args, "Member") as string, e);
                    case "Type": return ResolveTypeName(Positional(args, "TypeName") as string, e);
                }
                throw new XamlParseException($"Unknown markup extension x:{local}", e);
            }
            if (ns.NamespaceName == XfNs)
                switch (local)
                {
                    case "Binding":
                        {
                            var b = new Binding();
                            ApplyArgs(b, args, "Path", ctx, e);
                            if (string.IsNullOrEmpty(b.Path)) b.Path = ".";
                            return b;
                        }
                    case "TemplateBinding":
                        {
                            var tbType = FindType(XfNs, "TemplateBinding", null);
                            if (tbType != null && tbType.GetConstructor(Type.EmptyTypes) != null)
                            {
                                var tb = Activator.CreateInstance(tbType);
                                ApplyArgs(tb, args, "Path", ctx, e);
                                return tb;
                            }
                            var b = new Binding();
                            ApplyArgs(b, args, "Path", ctx, e);
                            b.Source = RelativeSourceStatic("TemplatedParent", e);
                            return b;
                        }
                    case "StaticResource":
                        {
                            var key = Positional(args, "Key") as string;
                            if (TryFindResource(key, ctx, out var value)) return value;
                            throw new XamlParseException($"StaticResource not found for key {key}", e);
                        }
                    case "DynamicResource":
                        return new DynamicResourceRef { Key = Positional(args, "Key") as string };
                    case "OnPlatform":
                    case "OnIdiom":
                        {
                            var want = local == "OnPlatform" ? Device.RuntimePlatform : Device.Idiom.ToString();
                            foreach (var a in args) if (string.Equals(a.Key, want, StringComparison.OrdinalIgnoreCase)) return a.Value;
                            foreach (var a in args) if (a.Key == "Default" || a.Key == null) return a.Value;
                            return m != null && m.Type.IsValueType ? Activator.CreateInstance(m.Type) : null;
                        }
                    case "RelativeSource":
                        return MakeRelativeSource(args, e);
                }
            var type = FindType(ns.NamespaceName, local + "Extension", null) ?? FindType(ns.NamespaceName, local, null)
                       ?? throw new XamlParseException($"Markup extension {name} not found", e);
            var ext = Activator.CreateInstance(type);
            ApplyArgs(ext, args, ContentPropertyName(type), ctx, e);
            var sp = new ServiceProvider(this, ctx, e, target, (object)m?.Bp ?? m?.Prop);
            if (ext is IMarkupExtension me) return me.ProvideValue(sp);
            var pv = type.GetMethod("ProvideValue", new[] { typeof(IServiceProvider) });
            return pv != null ? pv.Invoke(ext, new object[] { sp }) : ext;
        }

        void ApplyArgs(object o, List<KeyValuePair<string, object>> args, string positional, Ctx ctx, XElement e)
        {
            foreach (var a in args)
            {
                var key = a.Key ?? positional ?? throw new XamlParseException($"{o.GetType().Name} takes no positional argument", e);
                var m = Member.Find(o.GetType(), key) ?? throw new XamlParseException($"No property {key} on {o.GetType().Name}", e);
                var v = a.Value is string s ? ConvertFor(o, m, s, e, ctx) : a.Value;
                SetMember(o, m, v, e, ctx);
            }
        }

        object RelativeSourceStatic(string name, XElement e)
        {
            var t = FindType(XfNs, "RelativeBindingSource", null) ?? throw new XamlParseException("RelativeBindingSource not available", e);
            return t.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                   ?? throw new XamlParseException($"RelativeSource {name} not available", e);
        }

        object MakeRelativeSource(List<KeyValuePair<string, object>> args, XElement e)
        {
            var mode = Positional(args, "Mode") as string;
            var ancestor = args.FirstOrDefault(a => a.Key == "AncestorType").Value as Type;
            var levelArg = args.FirstOrDefault(a => a.Key == "AncestorLevel").Value;
            int level = levelArg == null ? 1 : Convert.ToInt32(levelArg, System.Globalization.CultureInfo.InvariantCulture);
            if (mode == "Self" || mode == "TemplatedParent") return RelativeSourceStatic(mode, e);
            var t = FindType(XfNs, "RelativeBindingSource", null) ?? throw new XamlParseException("RelativeBindingSource not available", e);
            var modeType = FindType(XfNs, "RelativeBindingSourceMode", null);
            if (mode == null) mode = ancestor != null && typeof(Element).IsAssignableFrom(ancestor) ? "FindAncestor" : "FindAncestorBindingContext";
            var modeValue = Enum.Parse(modeType, mode, true);
            return Activator.CreateInstance(t, modeValue, ancestor, level);
        }

        sealed class ServiceProvider : IServiceProvider, IProvideValueTarget, IRootObjectProvider, IXamlTypeResolver, IReferenceProvider, IXmlLineInfoProvider
        {
            readonly XamlLoader loader; readonly Ctx ctx; readonly XElement element;
            public ServiceProvider(XamlLoader loader, Ctx ctx, XElement element, object target, object property)
            {
                this.loader = loader; this.ctx = ctx; this.element = element; TargetObject = target; TargetProperty = property;
            }
            public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
            public object TargetObject { get; }
            public object TargetProperty { get; }
            public object RootObject => loader.root;
            public Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null) => loader.ResolveTypeName(qualifiedTypeName, element);
            public bool TryResolve(string qualifiedTypeName, out Type type) => (type = loader.TryResolveTypeName(qualifiedTypeName, element)) != null;
            public object FindByName(string name) => ctx?.Scope.Find(name);
            public IXmlLineInfo XmlLineInfo => element;
        }
    }

    // Name scopes of the loaded tree (Xamarin.Forms.Internals.NameScope of the Core stand-in).
    internal static class NameScopes
    {
        public static object Create() => new Internals.NameScope();
        public static object For(BindableObject bindable) => Internals.NameScope.GetNameScope(bindable);
        public static void Set(BindableObject bindable, object scope) => Internals.NameScope.SetNameScope(bindable, (Internals.INameScope)scope);
        public static object Find(object scope, string name) => ((Internals.INameScope)scope).FindByName(name);
        public static void Register(object scope, string name, object o, bool replace)
        {
            var ns = (Internals.INameScope)scope;
            // A name already in the scope is kept silently unless replace is set, whereas
            // Xamarin.Forms' NameScope.RegisterName throws on a duplicate name.
            if (ns.FindByName(name) != null) { if (!replace) return; ns.UnregisterName(name); }
            ns.RegisterName(name, o);
        }
    }
}

// Stand-in for Xamarin.Forms.Xaml: the run-time XAML loader behind LoadFromXaml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    internal sealed partial class XamlLoader
    {
        internal const string XfNs = "http://xamarin.com/schemas/2014/forms";
        const string X2009 = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string X2006 = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string DesignNs = "http://xamarin.com/schemas/2014/forms/design";
        const string McNs = "http://schemas.openxmlformats.org/markup-compatibility/2006";
        static readonly string[] XfClrNamespaces = { "Xamarin.Forms", "Xamarin.Forms.Shapes", "Xamarin.Forms.Xaml", "Xamarin.Forms.StyleSheets", "Xamarin.Forms.Internals" };
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        readonly object root;

        XamlLoader(object root) { this.root = root; }

        // One building session: the root load, or one instantiation of a template.
        sealed class Ctx
        {
            public Scope Scope;
            public List<object> Parents;
            public List<Action> Deferred = new List<Action>();
            public HashSet<object> Pending = new HashSet<object>();   // objects with deferred member values
            public void Flush() { for (int i = 0; i < Deferred.Count; i++) Deferred[i](); Deferred.Clear(); }
        }

        sealed class Scope
        {
            public readonly object NameScope; public readonly Scope Outer;
            public Scope(object nameScope, Scope outer) { NameScope = nameScope; Outer = outer; }
            public object Find(string name)
            {
                for (var s = this; s != null; s = s.Outer)
                {
                    var o = NameScopes.Find(s.NameScope, name);
                    if (o != null) return o;
                }
                return null;
            }
        }

        // A value known only when the whole tree is built (a reference to an element named later).
        sealed class Deferred { public Func<object> Resolve; }
        sealed class DynamicResourceRef { public string Key; }

        public static void Load(object view, string xaml)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            XDocument doc;
            try { doc = XDocument.Parse(xaml, LoadOptions.SetLineInfo); }
            catch (XmlException ex) { throw new XamlParseException(ex.Message, null, ex); }
            var loader = new XamlLoader(view);
            var scope = view is BindableObject bo ? NameScopes.For(bo) : null;
            if (scope == null)
            {
                scope = NameScopes.Create();
                if (view is BindableObject b) NameScopes.Set(b, scope);
            }
            var ctx = new Ctx { Scope = new Scope(scope, null), Parents = new List<object>() };
            loader.ApplyElement(view, doc.Root, ctx, null);
            ctx.Flush();
        }

        // ---------------------------------------------------------------- elements

        static bool IsX(XNamespace ns) => ns.NamespaceName == X2009 || ns.NamespaceName == X2006;
        static bool IsXf(XElement e) => e.Name.NamespaceName == XfNs;

        static bool Ignored(XNamespace ns, XElement e)
        {
            var n = ns.NamespaceName;
            if (n == DesignNs || n == McNs) return true;
            for (var p = e; p != null; p = p.Parent)
            {
                var ign = (string)p.Attribute(XName.Get("Ignorable", McNs));
                if (ign == null) continue;
                foreach (var prefix in ign.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (p.GetNamespaceOfPrefix(prefix)?.NamespaceName == n) return true;
            }
            return false;
        }

        static string XAttr(XElement e, string name) => (string)e.Attribute(XName.Get(name, X2009)) ?? (string)e.Attribute(XName.Get(name, X2006));

        static bool IsPropertyElement(XElement e) => e.Name.LocalName.Contains(".");

        object CreateObject(XElement e, Ctx ctx)
        {
            var local = e.Name.LocalName;
            if (IsX(e.Name.Namespace)) return CreateXObject(e, ctx);
            if (IsXf(e))
            {
                if (local == "DataTemplate" || local == "ControlTemplate") return CreateTemplate(e, ctx, local == "ControlTemplate");
                if (local == "OnPlatform" || local == "OnIdiom") return SelectOn(e, ctx);
            }
            var type = ResolveType(e.Name.Namespace, local, e, TypeArguments(e));
            var skip = new HashSet<string>();
            object o;
            var args = e.Elements(XName.Get("Arguments", X2009)).FirstOrDefault() ?? e.Elements(XName.Get("Arguments", X2006)).FirstOrDefault();
            var factory = XAttr(e, "FactoryMethod");
            if (args != null || factory != null)
            {
                var values = args == null ? new object[0] : args.Elements().Select(a => CreateValue(a, ctx, null)).ToArray();
                o = Construct(type, factory, values, e, ctx);
            }
            else if (!HasAttributes(e) && !e.Elements().Any() && !string.IsNullOrWhiteSpace(e.Value) && (type.IsValueType || type == typeof(string) || ContentPropertyName(type) == null))
                return ConvertString(e.Value.Trim(), type, null, e, ctx);
            else if (type.GetConstructor(Type.EmptyTypes) != null || type.IsValueType)
                o = Activator.CreateInstance(type);
            else if (type.GetConstructor(new[] { typeof(Type) }) is ConstructorInfo tctor && e.Attribute("TargetType") != null)
            {
                o = tctor.Invoke(new object[] { ResolveTypeName((string)e.Attribute("TargetType"), e) });
                skip.Add("TargetType");
            }
            else
                throw new XamlParseException($"Cannot create {type.FullName}: no default constructor", e);
            ApplyElement(o, e, ctx, skip);
            return o;
        }

        static bool HasAttributes(XElement e) => e.Attributes().Any(a => !a.IsNamespaceDeclaration && !IsX(a.Name.Namespace));

        object Construct(Type type, string factory, object[] values, XElement e, Ctx ctx)
        {
            IEnumerable<MethodBase> candidates = factory != null
                ? type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == factory)
                : (IEnumerable<MethodBase>)type.GetConstructors();
            foreach (var m in candidates)
            {
                var ps = m.GetParameters();
                if (ps.Length != values.Length) continue;
                var conv = new object[values.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    try { conv[i] = Coerce(values[i], ps[i].ParameterType, null, e, ctx); }
                    catch { ok = false; }
                    if (ok && conv[i] != null && !ps[i].ParameterType.IsInstanceOfType(conv[i])) ok = false;
                }
                if (!ok) continue;
                return m is ConstructorInfo c ? c.Invoke(conv) : m.Invoke(null, conv);
            }
            throw new XamlParseException($"No matching {(factory ?? "constructor")} for {type.FullName}", e);
        }

        object CreateXObject(XElement e, Ctx ctx)
        {
            var local = e.Name.LocalName;
            switch (local)
            {
                case "Null": case "NullExtension": return null;
                case "Type": case "TypeExtension": return ResolveTypeName((string)e.Attribute("TypeName") ?? e.Value.Trim(), e);
                case "Static": case "StaticExtension": return StaticMember((string)e.Attribute("Member"), e);
                case "Reference": case "ReferenceExtension": return Reference((string)e.Attribute("Name") ?? e.Value.Trim(), ctx, e);
                case "Array": case "ArrayExtension":
                    {
                        var ta = (string)e.Attribute("Type");
                        var itemType = IsMarkup(ta) ? EvalMarkup(ta, ctx, e, null, null) as Type : ResolveTypeName(ta, e);
                        var items = e.Elements().Select(c => CreateValue(c, ctx, itemType)).ToList();
                        var arr = Array.CreateInstance(itemType, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        return arr;
                    }
            }
            var type = XPrimitive(local) ?? throw new XamlParseException($"Unknown x:{local}", e);
            return ConvertString(e.Value.Trim(), type, null, e, ctx);
        }

        static Type XPrimitive(string local)
        {
            switch (local)
            {
                case "String": return typeof(string);
                case "Object": return typeof(object);
                case "Boolean": return typeof(bool);
                case "Char": return typeof(char);
                case "Byte": return typeof(byte);
                case "Int16": return typeof(short);
                case "Int32": return typeof(int);
                case "Int64": return typeof(long);
                case "Single": return typeof(float);
                case "Double": return typeof(double);
                case "Decimal": return typeof(decimal);
                case "TimeSpan": return typeof(TimeSpan);
                case "DateTime": return typeof(DateTime);
                case "Uri": return typeof(Uri);
            }
            return null;
        }

        // A child element as a value: the created object, or the value provided by a markup extension element.
        object CreateValue(XElement e, Ctx ctx, Type target)
        {
            var v = CreateObject(e, ctx);
            if (v is IMarkupExtension me && (target == null || !target.IsInstanceOfType(v)))
                v = me.ProvideValue(new ServiceProvider(this, ctx, e, null, null));
            return v;
        }

        void ApplyElement(object o, XElement e, Ctx ctx, HashSet<string> skip)
        {
            var name = XAttr(e, "Name");
            if (!string.IsNullOrEmpty(name)) RegisterName(o, name, ctx, e);
            ctx.Parents.Add(o);
            try
            {
                var children = e.Elements().Where(c => !IsX(c.Name.Namespace) && !Ignored(c.Name.Namespace, c)).ToList();
                foreach (var c in children.Where(c => IsPropertyElement(c) && c.Name.LocalName.EndsWith(".Resources")))
                    SetPropertyElement(o, c, ctx);
                var attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration && !IsX(a.Name.Namespace) && !Ignored(a.Name.Namespace, e)
                                                      && (skip == null || !skip.Contains(a.Name.LocalName)))
                                          .OrderBy(a => a.Name.LocalName == "TargetType" || a.Name.LocalName == "Property" ? 0 : 1).ToList();
                foreach (var a in attrs) SetAttribute(o, a, e, ctx);
                var content = new List<XElement>();
                foreach (var c in children)
                {
                    if (IsPropertyElement(c)) { if (!c.Name.LocalName.EndsWith(".Resources")) SetPropertyElement(o, c, ctx); }
                    else content.Add(c);
                }
                var text = string.Concat(e.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
                if (content.Count > 0 || text.Length > 0) AddContent(o, content, text, e, ctx);
            }
            finally { ctx.Parents.RemoveAt(ctx.Parents.Count - 1); }
        }

        void RegisterName(object o, string name, Ctx ctx, XElement e)
        {
            NameScopes.Register(ctx.Scope.NameScope, name, o, true);
            if (o is Element el && string.IsNullOrEmpty(el.StyleId)) el.StyleId = name;
            else if (!(o is Element))
            {
                var p = o.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(o) == null) p.SetValue(o, name);
            }
        }

        void SetPropertyElement(object o, XElement c, Ctx ctx)
        {
            var local = c.Name.LocalName;
            int dot = local.LastIndexOf('.');
            string owner = local.Substring(0, dot), prop = local.Substring(dot + 1);
            var m = Member.Find(o.GetType(), prop);
            if (m == null)
            {
                var ownerType = ResolveType(c.Name.Namespace, owner, c, null);
                m = Member.Attached(ownerType, prop) ?? (ownerType.IsInstanceOfType(o) ? Member.Find(ownerType, prop) : null);
            }
            if (m == null) throw new XamlParseException($"No property {prop} on {o.GetType().Name}", c);
            var kids = c.Elements().Where(k => !Ignored(k.Name.Namespace, k)).ToList();
            AssignValues(o, m, kids, c.Value.Trim(), c, ctx);
        }

        void AddContent(object o, List<XElement> kids, string text, XElement e, Ctx ctx)
        {
            if (o is ResourceDictionary rd)
            {
                foreach (var k in kids) AddTo(rd, CreateValue(k, ctx, null), XAttr(k, "Key"), k, ctx);
                return;
            }
            var cp = ContentPropertyName(o.GetType());
            if (cp != null)
            {
                var m = Member.Find(o.GetType(), cp) ?? throw new XamlParseException($"No content property {cp} on {o.GetType().Name}", e);
                AssignValues(o, m, kids, text, e, ctx);
            }
            else if (IsCollection(o))
                foreach (var k in kids) AddTo(o, CreateValue(k, ctx, null), XAttr(k, "Key"), k, ctx);
            else if (kids.Count > 0)
                throw new XamlParseException($"{o.GetType().Name} has no content property", e);
        }

        void AssignValues(object o, Member m, List<XElement> kids, string text, XElement e, Ctx ctx)
        {
            if (kids.Count == 0)
            {
                if (text.Length > 0) SetMember(o, m, ConvertFor(o, m, text, e, ctx), e, ctx);
                return;
            }
            var existing = m.CanRead ? m.Get(o) : null;
            if (kids.Count == 1)
            {
                var v = CreateValue(kids[0], ctx, m.Type);
                if (existing != null && IsCollection(existing) && !(v != null && m.Type.IsInstanceOfType(v) && (IsCollection(v) || !IsCollectionOf(existing, v))))
                    AddTo(existing, v, XAttr(kids[0], "Key"), kids[0], ctx);
                else
                    SetMember(o, m, v, e, ctx);
                return;
            }
            if (existing == null)
            {
                if (m.Type.IsArray || m.Type.IsInterface) existing = new List<object>();
                else existing = Activator.CreateInstance(m.Type);
                var items = existing;
                foreach (var k in kids) AddTo(items, CreateValue(k, ctx, null), XAttr(k, "Key"), k, ctx);
                SetMember(o, m, items, e, ctx);
                return;
            }
            foreach (var k in kids) AddTo(existing, CreateValue(k, ctx, null), XAttr(k, "Key"), k, ctx);
        }

        static bool IsCollection(object o) => o is ResourceDictionary || (!(o is string) && (o is IList || ItemType(o.GetType()) != null));

        static bool IsCollectionOf(object coll, object item)
        {
            if (coll is ResourceDictionary) return true;
            var t = ItemType(coll.GetType());
            return t == null ? coll is IList : t.IsInstanceOfType(item);
        }

        static Type ItemType(Type t)
        {
            foreach (var i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)) return i.GetGenericArguments()[0];
            return null;
        }

        void AddTo(object coll, object value, string key, XElement e, Ctx ctx)
        {
            // A trigger or behavior whose binding waits for a later x:Reference is added after it is complete.
            if (value != null && !(value is Element) && ctx != null && ctx.Pending.Contains(value))
            {
                ctx.Pending.Remove(value);
                ctx.Deferred.Add(() => AddTo(coll, value, key, e, ctx));
                return;
            }
            if (coll is ResourceDictionary rd)
            {
                // A key that is already in the dictionary is overwritten here. In Xamarin.Forms,
                // ResourceDictionary.Add throws on a duplicate key.
                if (key != null) { if (rd.ContainsKey(key)) rd[key] = value; else rd.Add(key, value); }
                else if (value is Style s) rd.Add(s);
                else if (value is ResourceDictionary merged) rd.MergedDictionaries.Add(merged);
                else if (value is StyleSheets.StyleSheet sheet) rd.Add(sheet);
                else throw new XamlParseException("Resources need an x:Key", e);
                return;
            }
            if (value == null) return;
            var itemType = ItemType(coll.GetType());
            if (itemType != null)
            {
                var add = typeof(ICollection<>).MakeGenericType(itemType).GetMethod("Add");
                add.Invoke(coll, new[] { Coerce(value, itemType, null, e, null) });
            }
            else if (coll is IList l) l.Add(value);
            else throw new XamlParseException($"Cannot add to {coll.GetType().Name}", e);
        }

        static readonly Dictionary<string, string> KnownContent = new Dictionary<string, string>
        {
            ["Setter"] = "Value", ["Style"] = "Setters", ["DataTrigger"] = "Setters",
            ["VisualState"] = "Setters", ["VisualStateGroup"] = "States", ["ContentPage"] = "Content",
            ["ContentView"] = "Content", ["ScrollView"] = "Content", ["Frame"] = "Content", ["Layout`1"] = "Children", ["Label"] = "Text",
            ["Span"] = "Text", ["FormattedString"] = "Spans", ["ViewCell"] = "View", ["TableView"] = "Root", ["On"] = "Value",
            ["RefreshView"] = "Content", ["SwipeView"] = "Content", ["TemplatedView"] = "Content", ["FlyoutPage"] = "Detail",
            ["MultiPage`1"] = "Children", ["NavigationPage"] = "Pages", ["Shell"] = "Items", ["Editor"] = "Text", ["Entry"] = "Text"
        };

        static string ContentPropertyName(Type t)
        {
            foreach (var a in t.GetCustomAttributes(true))
                if (a.GetType().Name == "ContentPropertyAttribute")
                    return a.GetType().GetProperty("Name")?.GetValue(a) as string;
            for (var b = t; b != null; b = b.BaseType)
                if (KnownContent.TryGetValue(b.Name, out var n) && (b.Namespace ?? "").StartsWith("Xamarin.Forms")) return n;
            return null;
        }

        // ---------------------------------------------------------------- members

        sealed class Member
        {
            public BindableProperty Bp;
            public PropertyInfo Prop;
            public EventInfo Event;
            public MethodInfo AttachedGetter;
            public Type Type;
            public string Name;
            public bool CanRead => Prop?.CanRead == true || Bp != null;
            public MemberInfo ConverterSource => (MemberInfo)Prop ?? AttachedGetter;

            public object Get(object o)
            {
                if (Prop != null && Prop.CanRead && Prop.GetIndexParameters().Length == 0) return Prop.GetValue(o);
                return Bp != null && o is BindableObject b ? b.GetValue(Bp) : null;
            }

            static readonly Dictionary<(Type, string), Member> cache = new Dictionary<(Type, string), Member>();

            public static Member Find(Type t, string name)
            {
                lock (cache)
                {
                    if (!cache.TryGetValue((t, name), out var m)) cache[(t, name)] = m = Lookup(t, name);
                    return m;
                }
            }

            static Member Lookup(Type t, string name)
            {
                var m = new Member { Name = name };
                for (var b = t; b != null && (m.Bp == null || m.Prop == null || m.Event == null); b = b.BaseType)
                {
                    if (m.Bp == null && b.GetField(name + "Property", AnyStatic) is FieldInfo f && typeof(BindableProperty).IsAssignableFrom(f.FieldType))
                        m.Bp = f.GetValue(null) as BindableProperty;
                    if (m.Prop == null) m.Prop = b.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
                    if (m.Event == null) m.Event = b.GetEvent(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                }
                if (m.Bp == null && m.Prop == null && m.Event == null) return null;
                m.Type = m.Prop?.PropertyType ?? m.Bp?.ReturnType ?? m.Event?.EventHandlerType;
                return m;
            }

            public static Member Attached(Type owner, string name)
            {
                for (var b = owner; b != null; b = b.BaseType)
                    if (b.GetField(name + "Property", AnyStatic) is FieldInfo f && typeof(BindableProperty).IsAssignableFrom(f.FieldType))
                    {
                        var bp = (BindableProperty)f.GetValue(null);
                        var getters = owner.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                            .Where(mi => mi.Name == "Get" + name && mi.GetParameters().Length == 1).ToList();
                        var getter = getters.FirstOrDefault(mi => mi.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(BindableObject))) ?? getters.FirstOrDefault();
                        return new Member { Name = name, Bp = bp, AttachedGetter = getter, Type = bp.ReturnType };
                    }
                return null;
            }
        }

        void SetAttribute(object o, XAttribute a, XElement e, Ctx ctx)
        {
            var name = a.Name.LocalName;
            Member m;
            bool platformSpecific = false;
            if (!name.Contains("."))
                m = a.Name.Namespace == XNamespace.None ? Member.Find(o.GetType(), name) : null;
            else
            {
                int dot = name.LastIndexOf('.');
                var ns = a.Name.Namespace == XNamespace.None ? e.GetDefaultNamespace() : a.Name.Namespace;
                platformSpecific = ns.NamespaceName.Contains("PlatformConfiguration");
                Type owner = null;
                try { owner = ResolveType(ns, name.Substring(0, dot), e, null); }
                catch (XamlParseException) { if (!platformSpecific) throw; }
                var prop = name.Substring(dot + 1);
                m = owner == null ? null : Member.Attached(owner, prop) ?? (owner.IsInstanceOfType(o) ? Member.Find(owner, prop) : null);
            }
            if (m == null)
            {
                if (platformSpecific) return;
                throw new XamlParseException($"No property, bindable property, or event found for '{name}' on {o.GetType().Name}", e);
            }
            var s = a.Value;
            if (m.Event != null && m.Bp == null && m.Prop == null && !IsMarkup(s))
            {
                WireEvent(o, m.Event, s.Trim(), e);
                return;
            }
            object v = IsMarkup(s) ? EvalMarkup(s, ctx, e, o, m) : ConvertFor(o, m, s.StartsWith("{}") ? s.Substring(2) : s, e, ctx);
            SetMember(o, m, v, e, ctx);
        }

        // The string converted for a member; Setter.Value follows the type of its Property.
        object ConvertFor(object o, Member m, string s, XElement e, Ctx ctx)
        {
            if (m.Name == "Value" && m.Type == typeof(object) && o.GetType().GetProperty("Property")?.GetValue(o) is BindableProperty bp)
            {
                var clr = bp.DeclaringType?.GetProperty(bp.PropertyName, BindingFlags.Public | BindingFlags.Instance)
                          ?? (MemberInfo)bp.DeclaringType?.GetMethod("Get" + bp.PropertyName, BindingFlags.Public | BindingFlags.Static);
                return ConvertString(s, bp.ReturnType, clr, e, ctx);
            }
            return ConvertString(s, m.Type, m.ConverterSource, e, ctx);
        }

        void WireEvent(object o, EventInfo ev, string handler, XElement e)
        {
            var invoke = ev.EventHandlerType.GetMethod("Invoke");
            int n = invoke.GetParameters().Length;
            for (var t = root.GetType(); t != null; t = t.BaseType)
                foreach (var mi in t.GetMethods(AnyInstance).Where(x => x.Name == handler && x.GetParameters().Length == n))
                {
                    var d = Delegate.CreateDelegate(ev.EventHandlerType, root, mi, false);
                    if (d != null) { ev.AddEventHandler(o, d); return; }
                }
            throw new XamlParseException($"No method {handler} with a matching signature on {root.GetType().Name} for event {ev.Name}", e);
        }

        void SetMember(object o, Member m, object v, XElement e, Ctx ctx)
        {
            if (v is Deferred d) { ctx.Pending.Add(o); ctx.Deferred.Add(() => SetMember(o, m, d.Resolve(), e, ctx)); return; }
            try
            {
                if (v is DynamicResourceRef dr)
                {
                    var sdr = m.Bp == null ? null : o.GetType().GetMethod("SetDynamicResource", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(BindableProperty), typeof(string) }, null);
                    if (sdr != null) { sdr.Invoke(o, new object[] { m.Bp, dr.Key }); return; }
                    if (!TryFindResource(dr.Key, ctx, out v)) return;
                }
                if (v is BindingBase binding && m.Bp != null && o is BindableObject bo && !m.Type.IsAssignableFrom(typeof(BindingBase)))
                {
                    bo.SetBinding(m.Bp, binding);
                    return;
                }
                if (m.Bp != null && o is BindableObject b && !m.Bp.IsReadOnly)
                {
                    b.SetValue(m.Bp, Coerce(v, m.Bp.ReturnType, m.ConverterSource, e, ctx));
                    return;
                }
                if (m.Prop != null && m.Prop.CanWrite && (m.Prop.SetMethod.IsPublic || m.Prop.SetMethod.DeclaringType == root.GetType()))   // as XF: a private setter of the root's own class
                {
                    m.Prop.SetValue(o, Coerce(v, m.Prop.PropertyType, m.Prop, e, ctx));
                    return;
                }
                var existing = m.CanRead ? m.Get(o) : null;
                if (existing != null && IsCollection(existing) && v is IEnumerable items && !(v is string))
                {
                    foreach (var i in items) AddTo(existing, i, null, e, ctx);
                    return;
                }
                throw new XamlParseException($"Property {m.Name} of {o.GetType().Name} cannot be set", e);
            }
            catch (XamlParseException) { throw; }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
                throw new XamlParseException($"Cannot set {m.Name} on {o.GetType().Name}: {ex.Message}", e, ex);
            }
        }

        // ---------------------------------------------------------------- conversion

        object Coerce(object v, Type t, MemberInfo member, XElement e, Ctx ctx)
        {
            if (v == null || t == null || t.IsInstanceOfType(v)) return v;
            if (v is string s) return ConvertString(s, t, member, e, ctx);
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsInstanceOfType(v)) return v;
            if (v is IMarkupExtension me) return Coerce(me.ProvideValue(new ServiceProvider(this, ctx, e, null, null)), t, member, e, ctx);
            var op = FindImplicit(u, v.GetType());
            if (op != null) return op.Invoke(null, new[] { v });
            if (u.IsEnum && v is IConvertible) return Enum.ToObject(u, v);
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(u))
                try { return System.Convert.ChangeType(v, u, CultureInfo.InvariantCulture); } catch { }
            if (u.IsArray && v is IEnumerable en)
            {
                var list = en.Cast<object>().ToList();
                var arr = Array.CreateInstance(u.GetElementType(), list.Count);
                for (int i = 0; i < list.Count; i++) arr.SetValue(Coerce(list[i], u.GetElementType(), null, e, ctx), i);
                return arr;
            }
            return v;
        }

        static MethodInfo FindImplicit(Type target, Type source)
        {
            foreach (var t in new[] { target, source })
                foreach (var mi in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if ((mi.Name == "op_Implicit" || mi.Name == "op_Explicit") && target.IsAssignableFrom(mi.ReturnType))
                    {
                        var ps = mi.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(source)) return mi;
                    }
            return null;
        }

        object ConvertString(string s, Type t, MemberInfo member, XElement e, Ctx ctx)
        {
            if (t == null || t == typeof(object) || t == typeof(string)) return s;
            var u = Nullable.GetUnderlyingType(t);
            if (u != null) { if (string.IsNullOrWhiteSpace(s) || s.Trim() == "null") return null; t = u; }
            if (t == typeof(BindableProperty)) return ResolveBindableProperty(s.Trim(), e, ctx);
            if (t == typeof(Type)) return ResolveTypeName(s.Trim(), e);
            var attr = (member?.GetCustomAttributes(typeof(TypeConverterAttribute), true).FirstOrDefault()
                        ?? t.GetCustomAttributes(typeof(TypeConverterAttribute), true).FirstOrDefault()) as TypeConverterAttribute;
            if (attr != null)
            {
                var ct = attr.ConverterType ?? Type.GetType(attr.ConverterTypeName);
                if (ct == typeof(ReferenceTypeConverter)) return Reference(s.Trim(), ctx, e);
                if (ct != null && ct != typeof(TypeTypeConverter))
                {
                    var conv = Activator.CreateInstance(ct);
                    try
                    {
                        if (conv is TypeConverter xc) return xc.ConvertFromInvariantString(s);
                        if (conv is System.ComponentModel.TypeConverter sc) return sc.ConvertFromInvariantString(s);
                    }
                    catch (Exception ex) { throw new XamlParseException($"Cannot convert \"{s}\" into {t.Name}: {ex.Message}", e, ex); }
                }
            }
            try
            {
                if (t.IsEnum) return ParseEnum(s, t);
                if (t == typeof(bool)) return bool.Parse(s.Trim());
                if (t == typeof(TimeSpan)) return TimeSpan.Parse(s.Trim(), CultureInfo.InvariantCulture);
                if (t == typeof(Uri)) return new Uri(s.Trim(), UriKind.RelativeOrAbsolute);
                if (t == typeof(char)) return s[0];
                // Here any double member accepts a NamedSize name such as Large, converted through
                // FontSizeConverter. In Xamarin.Forms only members that carry the
                // FontSizeConverter type converter, such as FontSize, accept one; on other double
                // members the name fails to convert.
                if (t == typeof(double) && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && Enum.TryParse(s.Trim(), true, out NamedSize _))
                    return new FontSizeConverter().ConvertFromInvariantString(s.Trim());
                if (t.IsPrimitive || t == typeof(decimal) || t == typeof(DateTime))
                    return System.Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (!(ex is XamlParseException))
            {
                throw new XamlParseException($"Cannot convert \"{s}\" into {t.Name}", e, ex);
            }
            if (t == typeof(IList<string>) || t == typeof(IEnumerable<string>) || t == typeof(List<string>) || t == typeof(ICollection<string>) || t == typeof(IReadOnlyList<string>))
                return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
            if (t == typeof(string[])) return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            if (typeof(Element).IsAssignableFrom(t)) return Reference(s.Trim(), ctx, e);
            var op = FindImplicit(t, typeof(string));
            if (op != null) return op.Invoke(null, new object[] { s });
            var st = t.GetField(s.Trim(), BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                     ?? t.GetProperty(s.Trim(), BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (st != null && t.IsInstanceOfType(st)) return st;
            var sctor = t.GetConstructor(new[] { typeof(string) });
            if (sctor != null) return sctor.Invoke(new object[] { s });
            throw new XamlParseException($"Cannot convert \"{s}\" into {t.FullName}", e);
        }

        static object ParseEnum(string s, Type t)
        {
            var parts = s.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
            if (parts.Length == 1) return Enum.Parse(t, parts[0].StartsWith(t.Name + ".") ? parts[0].Substring(t.Name.Length + 1) : parts[0], true);
            long acc = 0;
            foreach (var p in parts) acc |= System.Convert.ToInt64(Enum.Parse(t, p, true), CultureInfo.InvariantCulture);
            return Enum.ToObject(t, acc);
        }

        BindableProperty ResolveBindableProperty(string s, XElement e, Ctx ctx)
        {
            int dot = s.LastIndexOf('.');
            Type owner;
            string prop = s;
            if (dot > 0)
            {
                owner = ResolveTypeName(s.Substring(0, dot), e);
                prop = s.Substring(dot + 1);
            }
            else owner = SetterTargetType(ctx) ?? throw new XamlParseException($"No target type to resolve property {s}", e);
            for (var b = owner; b != null; b = b.BaseType)
                if (b.GetField(prop + "Property", AnyStatic)?.GetValue(null) is BindableProperty bp) return bp;
            throw new XamlParseException($"No bindable property {prop} on {owner.Name}", e);
        }

        static Type SetterTargetType(Ctx ctx)
        {
            for (int i = ctx.Parents.Count - 1; i >= 0; i--)
            {
                var p = ctx.Parents[i];
                if (p is VisualElement) return p.GetType();
                if (p.GetType().GetProperty("TargetType", BindingFlags.Public | BindingFlags.Instance)?.GetValue(p) is Type tt) return tt;
            }
            return null;
        }

        // ---------------------------------------------------------------- types

        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        Type[] TypeArguments(XElement e)
        {
            var ta = XAttr(e, "TypeArguments");
            return ta == null ? null : ta.Split(',').Select(s => ResolveTypeName(s.Trim(), e)).ToArray();
        }

        Type ResolveTypeName(string qualified, XElement e)
        {
            if (string.IsNullOrEmpty(qualified)) throw new XamlParseException("Empty type name", e);
            var t = TryResolveTypeName(qualified, e);
            return t ?? throw new XamlParseException($"Type {qualified} not found", e);
        }

        Type TryResolveTypeName(string qualified, XElement e)
        {
            int colon = qualified.IndexOf(':');
            var ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(qualified.Substring(0, colon));
            if (ns == null) return null;
            var local = colon < 0 ? qualified : qualified.Substring(colon + 1);
            if (IsX(ns)) return XPrimitive(local);
            return FindType(ns.NamespaceName, local, null);
        }

        Type ResolveType(XNamespace ns, string local, XElement e, Type[] typeArgs)
        {
            if (IsX(ns))
            {
                var p = XPrimitive(local);
                if (p != null) return p;
            }
            return FindType(ns.NamespaceName, local, typeArgs) ?? throw new XamlParseException($"Type {local} not found in xmlns {ns.NamespaceName}", e);
        }

        Type FindType(string xmlns, string local, Type[] typeArgs)
        {
            var clrName = typeArgs == null ? local : local + "`" + typeArgs.Length;
            var key = xmlns + "|" + clrName + "|" + root.GetType().Assembly.FullName;
            Type t;
            lock (typeCache)
                if (!typeCache.TryGetValue(key, out t) && (t = LookUp(xmlns, clrName)) != null)
                    typeCache[key] = t;
            if (t != null && typeArgs != null) t = t.MakeGenericType(typeArgs);
            return t;
        }

        Type LookUp(string xmlns, string clrName)
        {
            if (xmlns == XfNs || xmlns == "")
            {
                var asm = typeof(BindableObject).Assembly;
                foreach (var n in XfClrNamespaces)
                    if (asm.GetType(n + "." + clrName) is Type t && t.IsPublic) return t;
                return null;
            }
            string clrNs = null, asmName = null;
            if (xmlns.StartsWith("using:")) clrNs = xmlns.Substring(6).Trim();
            else if (xmlns.StartsWith("clr-namespace:"))
                foreach (var part in xmlns.Split(';'))
                {
                    var kv = part.Split(new[] { ':', '=' }, 2);
                    if (kv.Length != 2) continue;
                    if (kv[0].Trim() == "clr-namespace") clrNs = kv[1].Trim();
                    else if (kv[0].Trim() == "assembly") asmName = kv[1].Trim();
                }
            if (clrNs == null) return null;
            var full = clrNs + "." + clrName;
            var assemblies = new List<Assembly>();
            if (asmName != null)
            {
                assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == asmName));
                if (assemblies.Count == 0) try { assemblies.Add(Assembly.Load(new AssemblyName(asmName))); } catch { }
            }
            assemblies.Add(root.GetType().Assembly);
            assemblies.Add(typeof(BindableObject).Assembly);
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            foreach (var a in assemblies)
                if (a.GetType(full) is Type t) return t;
            return null;
        }

        object StaticMember(string member, XElement e)
        {
            int dot = member?.LastIndexOf('.') ?? -1;
            if (dot < 0) throw new XamlParseException($"x:Static needs Type.Member, got {member}", e);
            var t = ResolveTypeName(member.Substring(0, dot), e);
            var name = member.Substring(dot + 1);
            for (var b = t; b != null; b = b.BaseType)
            {
                var f = b.GetField(name, AnyStatic);
                if (f != null) return f.GetValue(null);
                var p = b.GetProperty(name, AnyStatic);
                if (p != null) return p.GetValue(null);
            }
            throw new XamlParseException($"No static member {member}", e);
        }

        object Reference(string name, Ctx ctx, XElement e)
        {
            var found = ctx.Scope.Find(name);
            if (found != null) return found;
            return new Deferred { Resolve = () => ctx.Scope.Find(name) ?? throw new XamlParseException($"Can not find the object referenced by `{name}`", e) };
        }

        // ---------------------------------------------------------------- resources

        bool TryFindResource(string key, Ctx ctx, out object value)
        {
            for (int i = ctx.Parents.Count - 1; i >= 0; i--)
                if (ResourcesOf(ctx.Parents[i]) is ResourceDictionary rd && rd.TryGetValue(key, out value)) return true;
            for (var p = (root as Element)?.Parent; p != null; p = p.Parent)
                if (ResourcesOf(p) is ResourceDictionary rd && rd.TryGetValue(key, out value)) return true;
            if (Application.Current is IResourcesProvider app && app.IsResourcesCreated && app.Resources.TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        static ResourceDictionary ResourcesOf(object o)
        {
            if (o is ResourceDictionary rd) return rd;
            return o is IResourcesProvider rp && rp.IsResourcesCreated ? rp.Resources : null;
        }

        // ---------------------------------------------------------------- templates and On*

        object CreateTemplate(XElement e, Ctx ctx, bool control)
        {
            var content = e.Elements().FirstOrDefault(c => !IsPropertyElement(c) && !IsX(c.Name.Namespace) && !Ignored(c.Name.Namespace, c));
            var parents = ctx.Parents.ToArray();
            var outer = ctx.Scope;
            Func<object> make = () =>
            {
                if (content == null) return null;
                var ns = NameScopes.Create();
                var c2 = new Ctx { Scope = new Scope(ns, outer), Parents = new List<object>(parents) };
                var o = CreateObject(content, c2);
                if (o is BindableObject bo) NameScopes.Set(bo, ns);
                c2.Flush();
                return o;
            };
            return control ? (object)new ControlTemplate(make) : new DataTemplate(make);
        }

        object SelectOn(XElement e, Ctx ctx)
        {
            bool platform = e.Name.LocalName == "OnPlatform";
            var want = platform ? Device.RuntimePlatform : Device.Idiom.ToString();
            var typeArgs = TypeArguments(e);
            var t = typeArgs?.FirstOrDefault() ?? typeof(object);
            XElement chosen = null, dflt = null;
            string chosenText = (string)e.Attribute(want), dfltText = (string)e.Attribute("Default");
            foreach (var c in e.Elements())
            {
                var local = c.Name.LocalName;
                if (local == "On")
                {
                    var names = ((string)c.Attribute("Platform") ?? "").Split(',').Select(x => x.Trim());
                    if (chosen == null && chosenText == null && names.Contains(want, StringComparer.OrdinalIgnoreCase))
                    {
                        chosenText = (string)c.Attribute("Value");
                        if (chosenText == null) chosen = c;
                    }
                }
                else if (local.EndsWith("." + want)) chosen = c;
                else if (local.EndsWith(".Default")) dflt = c;
            }
            if (chosen == null && chosenText == null) { chosen = dflt; chosenText = dfltText; }
            if (chosenText != null) return IsMarkup(chosenText) ? EvalMarkup(chosenText, ctx, e, null, null) : ConvertString(chosenText, t, null, e, ctx);
            if (chosen == null) return null;
            var el = chosen.Elements().FirstOrDefault();
            if (el != null) return CreateValue(el, ctx, t);
            var text = chosen.Value.Trim();
            return text.Length == 0 ? null : ConvertString(text, t, null, e, ctx);
        }
    }
}

// Stand-in for Xamarin.Forms: BindingBase, Binding, TemplateBinding, RelativeBindingSource, IValueConverter and the binding engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public static readonly object DoNothing = new object();
        BindingMode mode = BindingMode.Default;
        /// <summary>
        /// The Mode setter, like the other BindingBase setters here, takes any value at any time.
        /// In Xamarin.Forms, changing a property of a binding that is already applied throws an
        /// InvalidOperationException.
        /// </summary>
        public BindingMode Mode { get => mode; set => mode = value; }
        public string StringFormat { get; set; }
        public object TargetNullValue { get; set; }
        public object FallbackValue { get; set; }

        internal abstract string PathText { get; }
        internal virtual object SourceObject => null;
        internal virtual IValueConverter ConverterObject => null;
        internal virtual object ConverterParameterObject => null;
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";
        public Binding() { }
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
        {
            // The path is stored as given. A null, empty or whitespace path is later read the same
            // as the self path ".". Xamarin.Forms' constructor instead throws
            // ArgumentNullException for a null path and ArgumentException for an empty or
            // whitespace one.
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source;
        }
        public string Path { get; set; } = SelfPath;
        public object Source { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }

        internal override string PathText => Path;
        internal override object SourceObject => Source;
        internal override IValueConverter ConverterObject => Converter;
        internal override object ConverterParameterObject => ConverterParameter;
    }

    public sealed class TemplateBinding : BindingBase
    {
        public TemplateBinding() { }
        public TemplateBinding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat;
        }
        public string Path { get; set; } = Binding.SelfPath;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }

        internal override string PathText => Path;
        internal override object SourceObject => RelativeBindingSource.TemplatedParent;
        internal override IValueConverter ConverterObject => Converter;
        internal override object ConverterParameterObject => ConverterParameter;
    }

    public enum RelativeBindingSourceMode { TemplatedParent = 1, Self = 2, FindAncestor = 3, FindAncestorBindingContext = 4 }

    public sealed class RelativeBindingSource
    {
        public RelativeBindingSource(RelativeBindingSourceMode mode, Type ancestorType = null, int ancestorLevel = 1)
        {
            // A FindAncestor or FindAncestorBindingContext source with no ancestorType is accepted
            // here, and the search then matches the nearest ancestors of any type. Xamarin.Forms
            // throws an InvalidOperationException for that combination.
            Mode = mode; AncestorType = ancestorType; AncestorLevel = ancestorLevel < 1 ? 1 : ancestorLevel;
        }
        public RelativeBindingSourceMode Mode { get; }
        public Type AncestorType { get; }
        public int AncestorLevel { get; }
        public static RelativeBindingSource Self { get; } = new RelativeBindingSource(RelativeBindingSourceMode.Self);
        public static RelativeBindingSource TemplatedParent { get; } = new RelativeBindingSource(RelativeBindingSourceMode.TemplatedParent);
    }

    // One applied binding: a target property on one object following a path from a source.
    internal sealed class BindingExpression
    {
        sealed class Part
        {
            public string Name;        // property name, or null for an indexer
            public string Index;       // indexer argument
            public bool IsSelf;
            public string ChangeName => Name ?? "Item";
        }

        readonly BindableObject target;
        readonly BindableProperty property;
        public readonly BindingBase Binding;
        readonly Part[] parts;
        readonly List<Action> unsubscribe = new List<Action>();
        object source;
        bool applying;

        public BindingExpression(BindableObject target, BindableProperty property, BindingBase binding)
        {
            this.target = target; this.property = property; Binding = binding;
            parts = Parse(binding.PathText);
        }

        public BindingMode Mode => Binding.Mode == BindingMode.Default ? property.DefaultBindingMode : Binding.Mode;
        public bool UsesContext => Binding.SourceObject == null;
        public bool IsRelative => Binding.SourceObject is RelativeBindingSource;

        static Part[] Parse(string path)
        {
            var list = new List<Part>();
            path = path?.Trim() ?? "";
            if (path == "" || path == ".") return new[] { new Part { IsSelf = true } };
            foreach (var raw in path.Split('.'))
            {
                var seg = raw.Trim();
                if (seg == "") continue;
                while (seg.Length > 0)
                {
                    var b = seg.IndexOf('[');
                    if (b < 0) { list.Add(new Part { Name = seg }); break; }
                    if (b > 0) list.Add(new Part { Name = seg.Substring(0, b).Trim() });
                    var e = seg.IndexOf(']', b);
                    if (e < 0) throw new ArgumentException("Binding path: missing ']' in " + path);
                    list.Add(new Part { Index = seg.Substring(b + 1, e - b - 1).Trim() });
                    seg = seg.Substring(e + 1).Trim();
                }
            }
            return list.Count == 0 ? new[] { new Part { IsSelf = true } } : list.ToArray();
        }

        object ResolveSource(out bool ok)
        {
            ok = true;
            var s = Binding.SourceObject;
            if (s == null)
                return property == BindableObject.BindingContextProperty ? target.InheritedBindingContext : target.BindingContext;
            if (s is RelativeBindingSource rel)
            {
                var el = target as Element;
                switch (rel.Mode)
                {
                    case RelativeBindingSourceMode.Self: return target;
                    case RelativeBindingSourceMode.TemplatedParent:
                        var tp = el?.FindTemplatedParent();
                        ok = tp != null; return tp;
                    default:
                        int level = rel.AncestorLevel;
                        bool byContext = rel.Mode == RelativeBindingSourceMode.FindAncestorBindingContext
                            || (rel.AncestorType != null && !typeof(Element).IsAssignableFrom(rel.AncestorType));
                        for (var p = el?.Parent; p != null; p = p.Parent)
                        {
                            object candidate = byContext ? p.BindingContext : p;
                            if (candidate != null && (rel.AncestorType == null || rel.AncestorType.IsInstanceOfType(candidate)) && --level == 0)
                                return byContext ? new ContextOf(p) : (object)p;
                        }
                        ok = false; return null;
                }
            }
            return s;
        }

        sealed class ContextOf { public readonly Element Element; public ContextOf(Element e) { Element = e; } }

        public void Apply()
        {
            Unsubscribe();
            source = ResolveSource(out bool ok);
            if (!ok || (source == null && UsesContext)) return;
            if (source is ContextOf co)
            {
                // follow the ancestor's BindingContext
                Subscribe(co.Element, "BindingContext");
                source = co.Element.BindingContext;
            }
            if (Mode == BindingMode.OneWayToSource) { TargetChanged(); return; }
            ApplyToTarget();
        }

        public void Unapply()
        {
            Unsubscribe();
            source = null;
        }

        void Unsubscribe()
        {
            foreach (var u in unsubscribe) u();
            unsubscribe.Clear();
        }

        void Subscribe(object obj, string name)
        {
            if (Mode == BindingMode.OneTime) return;
            if (obj is INotifyPropertyChanged npc)
            {
                PropertyChangedEventHandler h = (s, e) =>
                {
                    var n = e.PropertyName;
                    if (string.IsNullOrEmpty(n) || n == name || (name == "Item" && (n == "Item[]" || n.StartsWith("Item[")))) SourceChanged();
                };
                npc.PropertyChanged += h;
                unsubscribe.Add(() => npc.PropertyChanged -= h);
            }
            if (name == "Item" && obj is INotifyCollectionChanged ncc)
            {
                NotifyCollectionChangedEventHandler h = (s, e) => SourceChanged();
                ncc.CollectionChanged += h;
                unsubscribe.Add(() => ncc.CollectionChanged -= h);
            }
        }

        void SourceChanged()
        {
            // as in Xamarin.Forms, a change made on another thread reaches the view on the UI thread
            if (!Device.IsOnMainThread) { Device.BeginInvokeOnMainThread(SourceChanged); return; }
            if (applying) return;
            Apply();
        }

        // Walks the path; subscribes along the way. Returns false when the path can't be followed.
        bool Walk(out object owner, out object value, bool subscribe)
        {
            owner = null; value = source;
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                if (p.IsSelf) continue;
                owner = value;
                if (owner == null) return false;
                if (subscribe) Subscribe(owner, p.ChangeName);
                if (!TryGet(owner, p, out value)) return false;
            }
            return true;
        }

        void ApplyToTarget()
        {
            object value;
            bool ok = Walk(out _, out value, true);
            if (Mode == BindingMode.OneWayToSource) return;
            var culture = CultureInfo.CurrentUICulture;
            if (ok)
            {
                var conv = Binding.ConverterObject;
                if (conv != null) value = conv.Convert(value, property.ReturnType, Binding.ConverterParameterObject, culture);
                if (value == BindingBase.DoNothing) return;
                if (value == BindableProperty.UnsetValue) { ok = false; }
                else
                {
                    if (Binding.StringFormat != null && value != null && (property.ReturnType == typeof(string) || property.ReturnType == typeof(object)))
                        value = string.Format(culture, Binding.StringFormat, value);
                    if (value == null && Binding.TargetNullValue != null) value = Binding.TargetNullValue;
                    if (!property.TryConvert(ref value)) return;   // as XF: a value it can't convert leaves the target as it is
                }
            }
            if (!ok)
            {
                value = Binding.FallbackValue ?? property.GetDefaultValue(target);
                property.TryConvert(ref value);
            }
            applying = true;
            try { target.SetValueCore(property, value, BindableObject.SetFlags.FromBinding); }
            finally { applying = false; }
        }

        // Target value changed outside the binding: write back for TwoWay / OneWayToSource.
        public void TargetChanged()
        {
            var mode = Mode;
            if (applying || (mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource)) return;
            if (source == null) return;
            var last = parts[parts.Length - 1];
            if (last.IsSelf) return;
            object owner = source;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i].IsSelf) continue;
                if (owner == null || !TryGet(owner, parts[i], out owner)) return;
            }
            if (owner == null) return;
            var value = target.GetValue(property);
            var targetType = GetMemberType(owner, last) ?? typeof(object);
            var conv = Binding.ConverterObject;
            if (conv != null) value = conv.ConvertBack(value, targetType, Binding.ConverterParameterObject, CultureInfo.CurrentUICulture);
            if (value == BindingBase.DoNothing || value == BindableProperty.UnsetValue) return;
            if (!BindableProperty.TryConvertTo(targetType, ref value)) return;
            applying = true;
            try { TrySet(owner, last, value); }
            finally { applying = false; }
        }

        static PropertyInfo FindProperty(Type t, string name)
        {
            for (var tt = t; tt != null; tt = tt.BaseType)
            {
                var p = tt.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
            }
            foreach (var i in t.GetInterfaces())
            {
                var p = i.GetProperty(name);
                if (p != null) return p;
            }
            return null;
        }

        static PropertyInfo FindIndexer(Type t, string arg, out object key)
        {
            key = arg;
            PropertyInfo best = null;
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var ps = p.GetIndexParameters();
                if (ps.Length != 1) continue;
                var pt = ps[0].ParameterType;
                if (pt == typeof(int) && int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) { key = i; return p; }
                if (pt == typeof(string) || pt == typeof(object)) { best = p; key = arg; }
                else if (best == null)
                {
                    object k = arg;
                    if (BindableProperty.TryConvertTo(pt, ref k)) { best = p; key = k; }
                }
            }
            return best;
        }

        static Type GetMemberType(object owner, Part p)
        {
            if (p.Name != null) return FindProperty(owner.GetType(), p.Name)?.PropertyType;
            return FindIndexer(owner.GetType(), p.Index, out _)?.PropertyType;
        }

        static bool TryGet(object owner, Part p, out object value)
        {
            value = null;
            try
            {
                if (p.Name != null)
                {
                    var pi = FindProperty(owner.GetType(), p.Name);
                    if (pi != null && pi.CanRead) { value = pi.GetValue(owner); return true; }
                    if (owner is BindableObject bo)
                    {
                        var f = owner.GetType().GetField(p.Name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                        if (f?.GetValue(null) is BindableProperty bp) { value = bo.GetValue(bp); return true; }
                    }
                    return false;
                }
                if (owner is Array arr && int.TryParse(p.Index, out var ai)) { if (ai < 0 || ai >= arr.Length) return false; value = arr.GetValue(ai); return true; }
                if (owner is IList list && int.TryParse(p.Index, out var li) && !(owner is IDictionary)) { if (li < 0 || li >= list.Count) return false; value = list[li]; return true; }
                var ip = FindIndexer(owner.GetType(), p.Index, out var key);
                if (ip != null)
                {
                    var dictType = owner.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
                    if (dictType != null)
                    {
                        var containsKey = dictType.GetMethod("ContainsKey");
                        if (!(bool)containsKey.Invoke(owner, new[] { key })) return false;
                    }
                    value = ip.GetValue(owner, new[] { key }); return true;
                }
                if (owner is IDictionary d) { if (!d.Contains(p.Index)) return false; value = d[p.Index]; return true; }
            }
            catch (TargetInvocationException) { }
            catch (ArgumentException) { }
            catch (KeyNotFoundException) { }
            catch (IndexOutOfRangeException) { }
            return false;
        }

        static void TrySet(object owner, Part p, object value)
        {
            if (p.Name != null)
            {
                var pi = FindProperty(owner.GetType(), p.Name);
                if (pi != null && pi.CanWrite && pi.SetMethod.IsPublic) { pi.SetValue(owner, value); return; }
                if (owner is BindableObject bo)
                {
                    var f = owner.GetType().GetField(p.Name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                    if (f?.GetValue(null) is BindableProperty bp && !bp.IsReadOnly) bo.SetValue(bp, value);
                }
                return;
            }
            if (owner is IList list && !(owner is IDictionary) && int.TryParse(p.Index, out var li)) { if (li >= 0 && li < list.Count) list[li] = value; return; }
            var ip = FindIndexer(owner.GetType(), p.Index, out var key);
            if (ip != null && ip.CanWrite) { ip.SetValue(owner, value, new[] { key }); return; }
            if (owner is IDictionary d) d[p.Index] = value;
        }
    }
}

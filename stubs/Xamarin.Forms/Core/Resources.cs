// Stand-in for Xamarin.Forms: ResourceDictionary, Style, Setter, triggers, conditions, behaviors and effects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> inner = new Dictionary<string, object>();
        readonly ObservableCollection<ResourceDictionary> merged = new ObservableCollection<ResourceDictionary>();

        public ResourceDictionary()
        {
            merged.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null) foreach (ResourceDictionary d in e.NewItems) d.ValuesChanged += OnMergedChanged;
                if (e.OldItems != null) foreach (ResourceDictionary d in e.OldItems) d.ValuesChanged -= OnMergedChanged;
                Changed();
            };
        }

        void OnMergedChanged(object sender, EventArgs e) => Changed();

        // Raised when a value, merged dictionary or style sheet is added or removed (owners refresh styles and dynamic resources).
        public event EventHandler ValuesChanged;
        void Changed() => ValuesChanged?.Invoke(this, EventArgs.Empty);

        public ICollection<ResourceDictionary> MergedDictionaries => merged;
        /// <summary>
        /// In this stub, Source is a plain stored Uri that loads nothing into the dictionary. In
        /// Xamarin.Forms, setting Source from code throws, and XAML uses it to fill the dictionary.
        /// </summary>
        public Uri Source { get; set; }

        public IList<StyleSheets.StyleSheet> StyleSheets { get; } = new List<StyleSheets.StyleSheet>();

        internal IEnumerable<StyleSheets.StyleSheet> StyleSheetsInScope()
            => merged.SelectMany(m => m.StyleSheetsInScope()).Concat(StyleSheets);

        public void Add(StyleSheets.StyleSheet styleSheet)
        {
            StyleSheets.Add(styleSheet);
            Changed();
        }

        public void Add(string key, object value)
        {
            if (inner.ContainsKey(key)) throw new ArgumentException($"A resource with the key '{key}' is already present in the ResourceDictionary.");
            inner.Add(key, value);
            Changed();
        }

        public void Add(Style style)
        {
            if (string.IsNullOrEmpty(style.Class))
            {
                // A second implicit style for the same target type silently replaces the first
                // here. In Xamarin.Forms, implicit styles go through the keyed Add, which throws
                // ArgumentException for a duplicate key.
                inner[style.TargetType.FullName] = style;
            }
            else
            {
                var key = Style.StyleClassPrefix + style.Class;
                if (!(inner.TryGetValue(key, out var v) && v is List<Style> list)) inner[key] = list = new List<Style>();
                list.Add(style);
            }
            Changed();
        }

        public void Add(ResourceDictionary mergedResourceDictionary) => MergedDictionaries.Add(mergedResourceDictionary);

        public object this[string index]
        {
            get
            {
                if (TryGetValue(index, out var v)) return v;
                throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            }
            set { inner[index] = value; Changed(); }
        }

        public bool TryGetValue(string key, out object value)
        {
            if (key != null && inner.TryGetValue(key, out value)) return true;
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i].TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        public bool ContainsKey(string key) => inner.ContainsKey(key);
        public bool Remove(string key) { var r = inner.Remove(key); if (r) Changed(); return r; }
        public void Clear() { inner.Clear(); Changed(); }
        public int Count => inner.Count;
        public ICollection<string> Keys => inner.Keys;
        public ICollection<object> Values => inner.Values;
        bool ICollection<KeyValuePair<string, object>>.IsReadOnly => false;
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)inner).Contains(item);
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)inner).CopyTo(array, arrayIndex);
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => Remove(item.Key);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        public const string StyleClassPrefix = "Xamarin.Forms.StyleClass.";

        public Style(Type targetType)
        {
            TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType));
        }

        public Type TargetType { get; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();
        public IList<Behavior> Behaviors { get; } = new List<Behavior>();
        public Style BasedOn { get; set; }
        public string BaseResourceKey { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public bool CanCascade { get; set; }
        public string Class { get; set; }

        internal void Collect(BindableObject target, Dictionary<BindableProperty, Setter> setters, List<TriggerBase> triggers, List<Behavior> behaviors, List<ResourceDictionary> chain)
        {
            var basedOn = BasedOn;
            if (basedOn == null && BaseResourceKey != null)
                foreach (var rd in chain)
                    if (rd.TryGetValue(BaseResourceKey, out var v) && v is Style s) { basedOn = s; break; }
            if (basedOn != null && basedOn != this) basedOn.Collect(target, setters, triggers, behaviors, chain);
            foreach (var s in Setters)
                if (s.Property != null) setters[s.Property] = s;
            triggers.AddRange(Triggers);
            behaviors.AddRange(Behaviors);
        }
    }

    [ContentProperty("Value")]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        public string TargetName { get; set; }

        BindableObject Target(BindableObject element)
        {
            if (TargetName == null) return element;
            return (element as Element)?.FindByName(TargetName) as BindableObject;
        }

        internal void ApplyFromStyle(BindableObject element)
        {
            var target = Target(element);
            if (target == null || Property == null) return;
            var slot = target.GetSlot(Property, true);
            if (slot.IsSet && !slot.FromStyle) return;
            if (Value is BindingBase b)
            {
                if (slot.Binding?.Binding != b) target.SetBinding(Property, b);
                slot.FromStyle = true;
                return;
            }
            if (Value is DynamicResource dr && target is Element el)
            {
                if (slot.DynamicResourceKey != dr.Key) el.SetDynamicResource(Property, dr.Key);
                slot.FromStyle = true;
                return;
            }
            target.SetValueCore(Property, Value, BindableObject.SetFlags.FromStyle);
        }

        // Applies as a trigger/visual state would: remembers the previous value so Unapply can restore it.
        internal Action Apply(BindableObject element)
        {
            var target = Target(element);
            if (target == null || Property == null) return () => { };
            bool wasSet = target.IsSet(Property);
            var old = target.GetValue(Property);
            if (Value is BindingBase b)
            {
                var oldBinding = target.GetBinding(Property);
                target.SetBinding(Property, b);
                return () => { if (oldBinding != null) target.SetBinding(Property, oldBinding); else { target.RemoveBinding(Property); Restore(target, old, wasSet); } };
            }
            var v = Value;
            if (v is DynamicResource dr) ResourcesExtensions.TryFindResource(target as Element, dr.Key, out v);
            target.SetValueCore(Property, v, BindableObject.SetFlags.None);
            return () => Restore(target, old, wasSet);
        }

        void Restore(BindableObject target, object old, bool wasSet)
        {
            if (wasSet) target.SetValueCore(Property, old, BindableObject.SetFlags.None);
            else target.ClearValueCore(Property);
        }
    }

    public interface IAttachedObject
    {
        void AttachTo(BindableObject bindable);
        void DetachFrom(BindableObject bindable);
    }

    public class AttachedCollection<T> : ObservableCollection<T> where T : BindableObject, IAttachedObject
    {
        readonly List<BindableObject> associated = new List<BindableObject>();
        public AttachedCollection() { }
        public AttachedCollection(IEnumerable<T> collection) : base(collection) { }

        public void AttachTo(BindableObject bindable)
        {
            associated.Add(bindable);
            foreach (var item in this) item.AttachTo(bindable);
        }

        public void DetachFrom(BindableObject bindable)
        {
            foreach (var item in this) item.DetachFrom(bindable);
            associated.Remove(bindable);
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            foreach (var b in associated) item.AttachTo(b);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            foreach (var b in associated) item.DetachFrom(b);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this) foreach (var b in associated) item.DetachFrom(b);
            base.ClearItems();
        }
    }

    // ---- behaviors ----
    public abstract class Behavior : BindableObject, IAttachedObject
    {
        protected Behavior() : this(typeof(BindableObject)) { }
        internal Behavior(Type associatedType) { AssociatedType = associatedType; }
        protected Type AssociatedType { get; }

        void IAttachedObject.AttachTo(BindableObject bindable)
        {
            if (bindable == null) throw new ArgumentNullException(nameof(bindable));
            if (!AssociatedType.IsInstanceOfType(bindable)) throw new InvalidOperationException("bindable not an instance of AssociatedType");
            OnAttachedTo(bindable);
        }

        void IAttachedObject.DetachFrom(BindableObject bindable) => OnDetachingFrom(bindable);

        protected virtual void OnAttachedTo(BindableObject bindable) { }
        protected virtual void OnDetachingFrom(BindableObject bindable) { }
    }

    public abstract class Behavior<T> : Behavior where T : BindableObject
    {
        protected Behavior() : base(typeof(T)) { }
        protected override void OnAttachedTo(BindableObject bindable) { base.OnAttachedTo(bindable); OnAttachedTo((T)bindable); }
        protected virtual void OnAttachedTo(T bindable) { }
        protected override void OnDetachingFrom(BindableObject bindable) { OnDetachingFrom((T)bindable); base.OnDetachingFrom(bindable); }
        protected virtual void OnDetachingFrom(T bindable) { }
    }

    // ---- conditions ----
    public abstract class Condition
    {
        internal Action<BindableObject> Changed;
        internal abstract void Attach(BindableObject target);
        internal abstract void Detach(BindableObject target);
        internal abstract bool IsMet(BindableObject target);

        internal static bool ValueEquals(object actual, object expected)
        {
            if (Equals(actual, expected)) return true;
            if (actual == null || expected == null) return false;
            var e = expected;
            if (BindableProperty.TryConvertTo(actual.GetType(), ref e) && Equals(actual, e)) return true;
            return string.Equals(actual.ToString(), expected.ToString(), StringComparison.Ordinal);
        }
    }

    public sealed class BindingCondition : Condition
    {
        readonly BindableProperty boundProperty;
        public BindingCondition()
        {
            boundProperty = BindableProperty.CreateAttached("Bound", typeof(object), typeof(BindingCondition), null,
                propertyChanged: (b, o, n) => Changed?.Invoke(b));
        }
        public BindingBase Binding { get; set; }
        public object Value { get; set; }
        internal override void Attach(BindableObject target) { if (Binding != null) target.SetBinding(boundProperty, Binding); }
        internal override void Detach(BindableObject target) { target.RemoveBinding(boundProperty); target.ClearValueCore(boundProperty); }
        internal override bool IsMet(BindableObject target) => ValueEquals(target.GetValue(boundProperty), Value);
    }

    // ---- triggers ----
    public abstract class TriggerBase : BindableObject, IAttachedObject
    {
        readonly Dictionary<BindableObject, (bool active, List<Action> undo)> states = new Dictionary<BindableObject, (bool, List<Action>)>();

        internal TriggerBase(Type targetType) { TargetType = targetType; }
        internal TriggerBase(Condition condition, Type targetType) : this(targetType) { Conditions.Add(condition); }

        public bool IsSealed { get; private set; }
        public Type TargetType { get; }
        internal IList<Setter> SettersInternal { get; } = new List<Setter>();
        internal IList<Condition> Conditions { get; } = new List<Condition>();

        void IAttachedObject.AttachTo(BindableObject bindable)
        {
            IsSealed = true;
            if (states.ContainsKey(bindable)) return;
            states[bindable] = (false, new List<Action>());
            foreach (var c in Conditions) { c.Changed = Evaluate; c.Attach(bindable); }
            Evaluate(bindable);
        }

        void IAttachedObject.DetachFrom(BindableObject bindable)
        {
            if (!states.TryGetValue(bindable, out var st)) return;
            foreach (var c in Conditions) c.Detach(bindable);
            for (int i = st.undo.Count - 1; i >= 0; i--) st.undo[i]();
            states.Remove(bindable);
        }

        internal void Evaluate(BindableObject bindable)
        {
            if (!states.TryGetValue(bindable, out var st) || Conditions.Count == 0) return;
            bool met = Conditions.All(c => c.IsMet(bindable));
            if (met == st.active) return;
            if (met)
            {
                var undo = new List<Action>();
                foreach (var s in SettersInternal) undo.Add(s.Apply(bindable));
                states[bindable] = (true, undo);
            }
            else
            {
                for (int i = st.undo.Count - 1; i >= 0; i--) st.undo[i]();
                states[bindable] = (false, new List<Action>());
            }
        }
    }

    [ContentProperty("Setters")]
    public sealed class DataTrigger : TriggerBase
    {
        readonly BindingCondition condition;
        public DataTrigger(Type targetType) : base(new BindingCondition(), targetType) { condition = (BindingCondition)Conditions[0]; }
        public BindingBase Binding { get => condition.Binding; set => condition.Binding = value; }
        public object Value { get => condition.Value; set => condition.Value = value; }
        public IList<Setter> Setters => SettersInternal;
    }

    // ---- effects ----
    public abstract class Effect
    {
        internal Effect() { }
        public Element Element { get; internal set; }
        public bool IsAttached { get; private set; }
        public string ResolveId { get; internal set; }

        public static Effect Resolve(string name)
        {
            if (name != null && Registrar.Effects.TryGetValue(name, out var t)) { var e = (Effect)Activator.CreateInstance(t); e.ResolveId = name; return e; }
            return new NullEffect { ResolveId = name };
        }

        protected abstract void OnAttached();
        protected abstract void OnDetached();

        internal virtual void Attach(Element element) { Element = element; IsAttached = true; OnAttached(); }
        internal virtual void Detach() { if (!IsAttached) return; OnDetached(); IsAttached = false; Element = null; }
        internal virtual void SendOnElementPropertyChanged(PropertyChangedEventArgs args) { }
    }

    internal sealed class NullEffect : Effect
    {
        protected override void OnAttached() { }
        protected override void OnDetached() { }
    }

    public class RoutingEffect : Effect
    {
        internal readonly Effect Inner;
        protected RoutingEffect(string effectId) { ResolveId = effectId; Inner = Resolve(effectId); }
        protected override void OnAttached() { }
        protected override void OnDetached() { }
        internal override void Attach(Element element) { base.Attach(element); Inner.Attach(element); }
        internal override void Detach() { Inner.Detach(); base.Detach(); }
        internal override void SendOnElementPropertyChanged(PropertyChangedEventArgs args) => Inner.SendOnElementPropertyChanged(args);
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportEffectAttribute : Attribute
    {
        public ExportEffectAttribute(Type effectType, string uniqueName) { Type = effectType; Id = uniqueName; }
        internal Type Type { get; }
        internal string Id { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResolutionGroupNameAttribute : Attribute
    {
        public ResolutionGroupNameAttribute(string name) { ShortName = name; }
        internal string ShortName { get; }
    }
}

namespace Xamarin.Forms.Internals
{
    // Marker for a setter/property value that follows a resource key ({DynamicResource key}).
    public class DynamicResource
    {
        public DynamicResource(string key) { Key = key; }
        public string Key { get; }
    }
}

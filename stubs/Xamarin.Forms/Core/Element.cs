// Stand-in for Xamarin.Forms: Element, NavigableElement, NameScope, ElementEventArgs and the resource lookup.
//
// Helper members added beyond the real Xamarin.Forms API (for the other parts of this stand-in and the host):
//   Element.LogicalChildren            public virtual IReadOnlyList<Element>; by default the list kept by the helpers below.
//                                      Override it (e.g. Layout: return Children) or use the helpers, either works.
//   Element.AddLogicalChild(child)     public: appends, sets child.Parent = this (BindingContext inherited), raises ChildAdded.
//   Element.InsertLogicalChild(i, c)   public: same, at an index.
//   Element.RemoveLogicalChild(child)  public: removes, sets child.Parent = null, raises ChildRemoved.
//   Element.ClearLogicalChildren()     public: removes all.
//   Element.OtherChildren              internal virtual IEnumerable<Element>: children that are not logical (toolbar items,
//                                      gesture recognizers...) but inherit the BindingContext and styles.
//   Element.Descendants()              public: all logical descendants, depth first.
//   Element.FindTemplatedParent()      public: the page/view whose ControlTemplate created this element (null if none).
//   Element.TemplateOwner              public: set on the root of an instantiated ControlTemplate to its owner.
//   Element.RefreshResources()         public: re-applies implicit/class styles, dynamic resources, relative bindings
//                                      and style sheets on this subtree (called on Parent change and resource changes).
//   BindableObject.GetBinding(p)       public: the binding set on a property.
//   Element.SetDynamicResource(p, key) public here (internal in XF): the value follows the key through the resource chain.
//   ResourcesExtensions.TryFindResource(element, key, out value): element chain then Application.Current.Resources.
//   Xamarin.Forms.Internals.StyleSheetHook.Apply: settable Action<VisualElement, IReadOnlyList<StyleSheet>> called by
//                                      RefreshResources with the sheets in scope (Application's first, then outer to inner).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Imitates the Xamarin.Forms element tree. Each Element keeps its logical children, and adding
    /// or removing one sets the child's Parent and raises ChildAdded or ChildRemoved on this
    /// element. It then raises DescendantAdded or DescendantRemoved on this element and every
    /// ancestor, once for the child and once for each of the child's descendants. Setting Parent
    /// copies the parent's BindingContext and runs RefreshResources over the subtree, which
    /// reapplies dynamic resources, relative bindings and, for NavigableElement, implicit, class
    /// and explicit styles. Those styles are looked up through ResourceChain: the element's own
    /// dictionaries outward, then the Application's. Names resolve through the nearest NameScope
    /// attached to the element or an ancestor.
    /// </summary>
    public class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element) { Element = element ?? throw new ArgumentNullException(nameof(element)); }
        public Element Element { get; }
    }

    public interface IResourcesProvider
    {
        bool IsResourcesCreated { get; }
        ResourceDictionary Resources { get; set; }
    }

    public interface IElementController { }

    public abstract partial class Element : BindableObject, INameScope, IElementController
    {
        public static readonly BindableProperty AutomationIdProperty = BindableProperty.Create(nameof(AutomationId), typeof(string), typeof(Element), null);
        public static readonly BindableProperty ClassIdProperty = BindableProperty.Create(nameof(ClassId), typeof(string), typeof(Element), null);

        readonly List<Element> logicalChildren = new List<Element>();
        Element parent;
        string styleId;
        IList<Effect> effects;

        public string AutomationId { get => (string)GetValue(AutomationIdProperty); set => SetValue(AutomationIdProperty, value); }
        public string ClassId { get => (string)GetValue(ClassIdProperty); set => SetValue(ClassIdProperty, value); }
        public string StyleId
        {
            get => styleId;
            set { if (styleId == value) return; OnPropertyChanging(); styleId = value; OnPropertyChanged(); }
        }
        public Guid Id { get; } = Guid.NewGuid();

        public IList<Effect> Effects
        {
            get
            {
                if (effects == null)
                {
                    var oc = new ObservableCollection<Effect>();
                    oc.CollectionChanged += (s, e) =>
                    {
                        if (e.OldItems != null) foreach (Effect ef in e.OldItems) ef.Detach();
                        if (e.NewItems != null) foreach (Effect ef in e.NewItems) ef.Attach(this);
                    };
                    effects = oc;
                }
                return effects;
            }
        }

        public Element Parent
        {
            get => parent;
            set
            {
                if (parent == value) return;
                OnPropertyChanging();
                parent = value;
                if (parent != null) SetInheritedBindingContext(this, parent.BindingContext);
                OnParentSet();
                OnPropertyChanged();
                RefreshResources();
            }
        }

        public Element RealParent => parent;

        public Element TemplateOwner { get; set; }

        public virtual IReadOnlyList<Element> LogicalChildren => logicalChildren;

        internal virtual IEnumerable<Element> OtherChildren => Enumerable.Empty<Element>();

        public event EventHandler<ElementEventArgs> ChildAdded;
        public event EventHandler<ElementEventArgs> ChildRemoved;
        public event EventHandler<ElementEventArgs> DescendantAdded;
        public event EventHandler<ElementEventArgs> DescendantRemoved;

        public void AddLogicalChild(Element child) => InsertLogicalChild(logicalChildren.Count, child);

        public void InsertLogicalChild(int index, Element child)
        {
            if (child == null || logicalChildren.Contains(child)) return;
            if (index < 0 || index > logicalChildren.Count) index = logicalChildren.Count;
            logicalChildren.Insert(index, child);
            OnChildAdded(child);
        }

        public void RemoveLogicalChild(Element child)
        {
            var index = logicalChildren.IndexOf(child);
            if (index < 0) return;
            logicalChildren.RemoveAt(index);
            OnChildRemoved(child, index);
        }

        public void ClearLogicalChildren()
        {
            for (int i = logicalChildren.Count - 1; i >= 0; i--) RemoveLogicalChild(logicalChildren[i]);
        }

        protected virtual void OnChildAdded(Element child)
        {
            child.Parent = this;
            ChildAdded?.Invoke(this, new ElementEventArgs(child));
            OnDescendantAdded(child);
            foreach (var d in child.Descendants()) OnDescendantAdded(d);
        }

        protected virtual void OnChildRemoved(Element child, int oldLogicalIndex)
        {
#pragma warning disable CS0618
            OnChildRemoved(child);
#pragma warning restore CS0618
        }

        [Obsolete("OnChildRemoved(Element) is obsolete as of version 4.8.0. Please use OnChildRemoved(Element, int) instead.")]
        protected virtual void OnChildRemoved(Element child)
        {
            if (child.Parent == this) child.Parent = null;
            ChildRemoved?.Invoke(this, new ElementEventArgs(child));
            OnDescendantRemoved(child);
            foreach (var d in child.Descendants()) OnDescendantRemoved(d);
        }

        void OnDescendantAdded(Element child)
        {
            DescendantAdded?.Invoke(this, new ElementEventArgs(child));
            parent?.OnDescendantAdded(child);
        }

        void OnDescendantRemoved(Element child)
        {
            DescendantRemoved?.Invoke(this, new ElementEventArgs(child));
            parent?.OnDescendantRemoved(child);
        }

        protected virtual void OnParentSet() { }

        public IEnumerable<Element> Descendants()
        {
            var stack = new Stack<Element>(LogicalChildren.Reverse());
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                yield return e;
                foreach (var c in e.LogicalChildren.Reverse()) stack.Push(c);
            }
        }

        protected override void OnBindingContextChanged()
        {
            var ctx = BindingContext;
            foreach (var child in LogicalChildren.ToList()) SetInheritedBindingContext(child, ctx);
            foreach (var child in OtherChildren.ToList()) SetInheritedBindingContext(child, ctx);
            base.OnBindingContextChanged();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (effects != null)
                foreach (var ef in effects.OfType<RoutingEffect>()) ef.SendOnElementPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public Element FindTemplatedParent()
        {
            for (var e = this; e != null; e = e.parent)
                if (e.TemplateOwner != null && e.TemplateOwner != this) return e.TemplateOwner;
            return null;
        }

        // ---- name scopes ----
        INameScope NearestNameScope()
        {
            for (var e = this; e != null; e = e.parent)
            {
                var ns = NameScope.GetNameScope(e);
                if (ns != null) return ns;
            }
            return null;
        }

        /// <summary>
        /// With no name scope on this element or any ancestor, this stub returns null.
        /// Xamarin.Forms throws InvalidOperationException in that case.
        /// </summary>
        public object FindByName(string name) => NearestNameScope()?.FindByName(name);

        void INameScope.RegisterName(string name, object scopedElement)
        {
            var ns = NearestNameScope();
            if (ns == null) NameScope.SetNameScope(this, ns = new NameScope());
            ns.RegisterName(name, scopedElement);
        }

        void INameScope.UnregisterName(string name) => NearestNameScope()?.UnregisterName(name);

        // ---- resources, styles ----
        public void SetDynamicResource(BindableProperty property, string key) => SetDynamicResourceCore(property, key);

        public void RefreshResources()
        {
            OnResourcesChanged();
            foreach (var c in LogicalChildren.ToList()) c.RefreshResources();
            foreach (var c in OtherChildren.ToList()) c.RefreshResources();
        }

        internal virtual void OnResourcesChanged()
        {
            RefreshDynamicResources();
            ReapplyRelativeBindings();
        }

        internal IEnumerable<ResourceDictionary> ResourceChain()
        {
            for (var e = this; e != null; e = e.parent)
                if (e is IResourcesProvider rp && rp.IsResourcesCreated) yield return rp.Resources;
            var app = Application.Current;
            if (app != null && !IsInside(app) && ((IResourcesProvider)app).IsResourcesCreated) yield return app.Resources;
        }

        bool IsInside(Element e)
        {
            for (var x = this; x != null; x = x.parent) if (x == e) return true;
            return false;
        }
    }

    public abstract class NavigableElement : Element, IStyleSelectable
    {
        public static readonly BindableProperty NavigationProperty = BindableProperty.CreateReadOnly(nameof(Navigation), typeof(INavigation), typeof(NavigableElement), null,
            defaultValueCreator: b => new NavigationProxy((Element)b)).BindableProperty;

        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(NavigableElement), null,
            propertyChanged: (b, o, n) => ((NavigableElement)b).ApplyStyles());

        public INavigation Navigation => (INavigation)GetValue(NavigationProperty);

        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        IList<string> styleClass;
        [TypeConverter(typeof(ListStringTypeConverter))]
        public IList<string> StyleClass
        {
            get => styleClass ?? (styleClass = new List<string>());
            set
            {
                if (value == styleClass) return;
                OnPropertyChanging();
                styleClass = value;
                OnPropertyChanged();
                ApplyStyles();
            }
        }

        [TypeConverter(typeof(ListStringTypeConverter))]
        public IList<string> @class { get => StyleClass; set => StyleClass = value; }

        IList<string> IStyleSelectable.Classes => styleClass;

        internal override void OnResourcesChanged()
        {
            base.OnResourcesChanged();
            ApplyStyles();
        }

        readonly List<Style> appliedStyles = new List<Style>();
        readonly HashSet<BindableProperty> styledProperties = new HashSet<BindableProperty>();

        // Applies implicit style (unless an explicit one is set), class styles and the explicit style, in that order.
        internal void ApplyStyles()
        {
            var styles = new List<Style>();
            var chain = ResourceChain().ToList();
            if (Style == null || Style.CanCascade)
            {
                var implicitStyle = FindImplicitStyle(chain);
                if (implicitStyle != null) styles.Add(implicitStyle);
            }
            if (styleClass != null)
                foreach (var cls in styleClass)
                    foreach (var rd in chain)
                        if (rd.TryGetValue(Style.StyleClassPrefix + cls, out var v))
                        {
                            if (v is IList<Style> list) styles.AddRange(list.Where(s => s.TargetType.IsInstanceOfType(this)));
                            else if (v is Style st && st.TargetType.IsInstanceOfType(this)) styles.Add(st);
                            break;
                        }
            if (Style != null) styles.Add(Style);

            var setters = new Dictionary<BindableProperty, Setter>();
            var triggers = new List<TriggerBase>();
            var behaviors = new List<Behavior>();
            foreach (var s in styles) s.Collect(this, setters, triggers, behaviors, chain);

            foreach (var p in styledProperties.ToList())
                if (!setters.ContainsKey(p))
                {
                    var slot = GetSlot(p, false);
                    if (slot != null && slot.FromStyle) { if (slot.Binding != null) RemoveBinding(p); ClearValueCore(p); }
                    styledProperties.Remove(p);
                }
            foreach (var kv in setters)
            {
                styledProperties.Add(kv.Key);
                kv.Value.ApplyFromStyle(this);
            }
            if (this is VisualElement ve) ve.SetStyleTriggersAndBehaviors(triggers, behaviors);
            StyleSheetHook.ApplyTo(this);
        }

        Style FindImplicitStyle(List<ResourceDictionary> chain)
        {
            var type = GetType();
            foreach (var rd in chain)
                if (rd.TryGetValue(type.FullName, out var v) && v is Style s) return s;
            for (var t = type.BaseType; t != null && t != typeof(object); t = t.BaseType)
                foreach (var rd in chain)
                    if (rd.TryGetValue(t.FullName, out var v) && v is Style s && s.ApplyToDerivedTypes) return s;
            return null;
        }
    }

    public interface IStyleSelectable
    {
        IList<string> Classes { get; }
    }

    public static class ResourcesExtensions
    {
        public static bool TryFindResource(Element element, string key, out object value)
        {
            if (element != null)
            {
                foreach (var rd in element.ResourceChain())
                    if (rd.TryGetValue(key, out value)) return true;
            }
            else if (Application.Current != null && ((IResourcesProvider)Application.Current).IsResourcesCreated && Application.Current.Resources.TryGetValue(key, out value))
                return true;
            value = null;
            return false;
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            try { return (T)element.FindByName(name); }
            catch (InvalidCastException) { return default(T); }
        }
    }
}

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
        void UnregisterName(string name);
    }

    public class NameScope : INameScope
    {
        public static readonly BindableProperty NameScopeProperty = BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope), null);
        readonly Dictionary<string, object> names = new Dictionary<string, object>();

        public object FindByName(string name) => name != null && names.TryGetValue(name, out var o) ? o : null;
        public void RegisterName(string name, object scopedElement)
        {
            if (names.ContainsKey(name)) throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope");
            names[name] = scopedElement;
        }
        public void UnregisterName(string name) => names.Remove(name);

        public static INameScope GetNameScope(BindableObject bindable) => (INameScope)bindable.GetValue(NameScopeProperty);
        public static void SetNameScope(BindableObject bindable, INameScope value)
        {
            if (bindable.GetValue(NameScopeProperty) == null) bindable.SetValue(NameScopeProperty, value);
        }
    }

    // Stand-in hook: the style sheet code sets Apply; RefreshResources calls it with the sheets in scope.
    public static class StyleSheetHook
    {
        public static Action<VisualElement, IReadOnlyList<StyleSheets.StyleSheet>> Apply { get; set; }

        internal static void ApplyTo(Element element)
        {
            if (Apply == null || !(element is VisualElement ve)) return;
            var sheets = element.ResourceChain().Reverse().SelectMany(rd => rd.StyleSheetsInScope()).ToList();
            if (sheets.Count > 0) Apply(ve, sheets);
        }
    }
}

// Stand-in for Xamarin.Forms: ElementTemplate, DataTemplate, DataTemplateSelector, ControlTemplate, TemplatedView, ContentView, ContentPresenter.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    public class ElementTemplate
    {
        internal ElementTemplate() { }
        internal ElementTemplate(Type type) : this(() => Activator.CreateInstance(type)) { if (type == null) throw new ArgumentNullException(nameof(type)); }
        internal ElementTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate)); }

        public Func<object> LoadTemplate { get; set; }

        public object CreateContent()
        {
            if (LoadTemplate == null) throw new InvalidOperationException("LoadTemplate should not be null");
            if (this is DataTemplateSelector) throw new InvalidOperationException("Cannot call CreateContent directly on a DataTemplateSelector");
            var o = LoadTemplate();
            OnCreated(o);
            return o;
        }

        internal virtual void OnCreated(object content) { }
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Type type) : base(type) { }
        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate) { }

        public IDictionary<BindableProperty, BindingBase> Bindings { get; } = new Dictionary<BindableProperty, BindingBase>();
        public IDictionary<BindableProperty, object> Values { get; } = new Dictionary<BindableProperty, object>();

        public void SetBinding(BindableProperty property, BindingBase binding)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            Values.Remove(property);
            Bindings[property] = binding;
        }

        public void SetValue(BindableProperty property, object value)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            Bindings.Remove(property);
            Values[property] = value;
        }

        internal override void OnCreated(object content)
        {
            if (!(content is BindableObject bo)) return;
            foreach (var kv in Values) bo.SetValue(kv.Key, kv.Value);
            foreach (var kv in Bindings) bo.SetBinding(kv.Key, kv.Value);
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            // OnSelectTemplate runs on every call here. Xamarin.Forms instead reuses the template
            // chosen for an item's type when the container is a ListView with the
            // RecycleElementAndDataTemplate caching strategy.
            var result = OnSelectTemplate(item, container);
            if (result is DataTemplateSelector) throw new NotSupportedException("DataTemplateSelector.OnSelectTemplate must not return another DataTemplateSelector");
            return result;
        }

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public class ControlTemplate : ElementTemplate
    {
        public ControlTemplate() { }
        public ControlTemplate(Type type) : base(type) { }
        public ControlTemplate(Func<object> createTemplate) : base(createTemplate) { }
    }

    // Shared by TemplatedView and TemplatedPage: instantiate a control template for an owner.
    internal static class TemplateUtilities
    {
        public static Element Instantiate(ControlTemplate template, Element owner)
        {
            if (template == null) return null;
            var root = template.CreateContent() as Element;
            if (root != null) root.TemplateOwner = owner;
            return root;
        }
    }

    public class TemplatedView : Layout
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedView), null,
            propertyChanged: (b, o, n) => ((TemplatedView)b).UpdateChildren());

        public ControlTemplate ControlTemplate { get => (ControlTemplate)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }

        Element templateRoot;

        internal virtual View DirectContent => null;

        internal void UpdateChildren()
        {
            var template = ControlTemplate;
            if (template != null)
            {
                if (templateRoot == null || templateRoot.TemplateOwner != this || lastTemplate != template)
                    templateRoot = TemplateUtilities.Instantiate(template, this);
                lastTemplate = template;
                SetOnly(templateRoot);
                OnApplyTemplate();
            }
            else
            {
                templateRoot = null; lastTemplate = null;
                SetOnly(DirectContent);
            }
        }
        ControlTemplate lastTemplate;

        void SetOnly(Element child)
        {
            if (InternalChildren.Count == 1 && InternalChildren[0] == child) return;
            InternalChildren.Clear();
            if (child != null) InternalChildren.Add(child);
        }

        protected virtual void OnApplyTemplate() { }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var c in InternalChildren.OfType<VisualElement>()) Page.LayoutChild(c, new Rectangle(x, y, width, height));
        }
    }

    [ContentProperty("Content")]
    public class ContentView : TemplatedView
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((ContentView)b).UpdateChildren());

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        internal override View DirectContent => Content;
    }

    public class ContentPresenter : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPresenter), null,
            propertyChanged: (b, o, n) => ((ContentPresenter)b).ContentChanged((View)o, (View)n));

        public ContentPresenter()
        {
            SetBinding(ContentProperty, new TemplateBinding(nameof(ContentView.Content)));
        }

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        void ContentChanged(View oldContent, View newContent)
        {
            if (oldContent != null) InternalChildren.Remove(oldContent);
            if (newContent != null)
            {
                if (newContent.Parent is ContentPresenter other && other != this) other.InternalChildren.Remove(newContent);
                InternalChildren.Add(newContent);
            }
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var c in InternalChildren.OfType<VisualElement>()) Page.LayoutChild(c, new Rectangle(x, y, width, height));
        }
    }
}

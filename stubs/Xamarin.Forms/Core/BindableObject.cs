// Stand-in for Xamarin.Forms: BindableObject, BindableProperty, BindablePropertyKey, BindingMode.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    [TypeConverter(typeof(BindablePropertyConverter))]
    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate object CoerceValueDelegate(BindableObject bindable, object value);
        public delegate object CreateDefaultValueDelegate(BindableObject bindable);
        public delegate bool ValidateValueDelegate(BindableObject bindable, object value);

        public static readonly object UnsetValue = new object();

        BindableProperty(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode,
            ValidateValueDelegate validateValue, BindingPropertyChangedDelegate propertyChanged, BindingPropertyChangingDelegate propertyChanging,
            CoerceValueDelegate coerceValue, CreateDefaultValueDelegate defaultValueCreator, bool isReadOnly, bool isAttached)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
            if (returnType == null) throw new ArgumentNullException(nameof(returnType));
            if (declaringType == null) throw new ArgumentNullException(nameof(declaringType));
            if (defaultBindingMode == BindingMode.Default) defaultBindingMode = BindingMode.OneWay;
            PropertyName = propertyName; ReturnType = returnType; DeclaringType = declaringType;
            DefaultBindingMode = defaultBindingMode; IsReadOnly = isReadOnly; IsAttached = isAttached;
            ValidateValue = validateValue; PropertyChanged = propertyChanged; PropertyChanging = propertyChanging;
            CoerceValue = coerceValue; DefaultValueCreator = defaultValueCreator;
            if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null)
                defaultValue = Activator.CreateInstance(returnType);
            else if (defaultValue != null && !TryConvert(ref defaultValue))
                throw new ArgumentException($"Default value did not match return type. Property: {returnType} {declaringType.Name}.{propertyName} Default value type: {defaultValue.GetType().Name}, ", nameof(defaultValue));
            DefaultValue = defaultValue;
        }

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        public bool IsReadOnly { get; }
        internal bool IsAttached { get; }
        internal BindablePropertyKey Key { get; set; }
        internal ValidateValueDelegate ValidateValue { get; }
        internal BindingPropertyChangedDelegate PropertyChanged { get; }
        internal BindingPropertyChangingDelegate PropertyChanging { get; }
        internal CoerceValueDelegate CoerceValue { get; }
        internal CreateDefaultValueDelegate DefaultValueCreator { get; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, false, false);

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, false, true);

        public static BindablePropertyKey CreateReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindablePropertyKey(new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, true, false));

        internal object GetDefaultValue(BindableObject bindable) => DefaultValueCreator != null ? DefaultValueCreator(bindable) : DefaultValue;

        internal bool TryConvert(ref object value) => TryConvertTo(ReturnType, ref value);

        // Converts value to type the way a property assignment from XAML or a binding would (assignable, implicit operator, IConvertible, enum, type converter, ToString).
        internal static bool TryConvertTo(Type type, ref object value)
        {
            if (value == null) return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            var vt = value.GetType();
            if (target.IsAssignableFrom(vt)) return true;
            try
            {
                var op = FindImplicit(vt, vt, target) ?? FindImplicit(target, vt, target);
                if (op != null) { value = op.Invoke(null, new[] { value }); return true; }
                if (target.IsEnum)
                {
                    if (value is string es) { value = Enum.Parse(target, es.Trim(), true); return true; }
                    if (value is IConvertible) { value = Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture)); return true; }
                }
                if (value is string s)
                {
                    var conv = TypeConverter.For(target);
                    if (conv != null) { value = conv.ConvertFromInvariantString(s); return true; }
                    if (target == typeof(Uri)) { value = new Uri(s, UriKind.RelativeOrAbsolute); return true; }
                    if (target == typeof(TimeSpan)) { value = TimeSpan.Parse(s, CultureInfo.InvariantCulture); return true; }
                    if (target == typeof(Type)) return false;
                }
                if (target == typeof(string)) { value = value.ToString(); return true; }
                if (value is IConvertible && (target.IsPrimitive || target == typeof(decimal) || target == typeof(DateTime)))
                {
                    value = Convert.ChangeType(value, target, CultureInfo.InvariantCulture); return true;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException)) { }
            return false;
        }

        static MethodInfo FindImplicit(Type on, Type from, Type to)
        {
            foreach (var m in on.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name == "op_Implicit" && m.ReturnType == to && m.GetParameters()[0].ParameterType.IsAssignableFrom(from)) return m;
            return null;
        }

        public override string ToString() => PropertyName;
    }

    public sealed class BindablePropertyKey
    {
        internal BindablePropertyKey(BindableProperty property) { BindableProperty = property; property.Key = this; }
        public BindableProperty BindableProperty { get; }
    }

    public class BindablePropertyConverter : TypeConverter
    {
        // Accepts "Type.Property"; plain names are resolved by the XAML loader against the target type.
        public override object ConvertFromInvariantString(string value)
        {
            var dot = value?.LastIndexOf('.') ?? -1;
            if (dot > 0)
            {
                var typeName = value.Substring(0, dot); var prop = value.Substring(dot + 1);
                var t = typeof(BindableObject).Assembly.GetTypes().FirstOrDefault(x => x.Name == typeName && x.Namespace == "Xamarin.Forms");
                var f = t?.GetField(prop + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                if (f != null) return f.GetValue(null);
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(BindableProperty)}");
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null,
            propertyChanged: (b, o, n) => b.BindingContextChangedInternal());

        internal sealed class Slot
        {
            public object Value;
            public bool IsSet;          // set locally, by a binding or by a dynamic resource
            public bool FromStyle;      // current value came from a style setter
            public BindingExpression Binding;
            public string DynamicResourceKey;
        }

        readonly Dictionary<BindableProperty, Slot> slots = new Dictionary<BindableProperty, Slot>();
        object inheritedBindingContext;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => GetValue(BindingContextProperty);
            set => SetValue(BindingContextProperty, value);
        }

        internal Slot GetSlot(BindableProperty p, bool create)
        {
            if (!slots.TryGetValue(p, out var s) && create) slots[p] = s = new Slot { Value = p.GetDefaultValue(this) };
            return s;
        }

        public object GetValue(BindableProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (slots.TryGetValue(property, out var s))
                return property == BindingContextProperty && !s.IsSet ? inheritedBindingContext : s.Value;
            if (property == BindingContextProperty) return inheritedBindingContext;
            if (property.DefaultValueCreator != null) return GetSlot(property, true).Value;
            return property.DefaultValue;
        }

        public bool IsSet(BindableProperty targetProperty) => slots.TryGetValue(targetProperty, out var s) && s.IsSet;

        public void SetValue(BindableProperty property, object value)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (property.IsReadOnly) throw new InvalidOperationException($"The BindableProperty \"{property.PropertyName}\" is readonly.");
            SetValueCore(property, value, SetFlags.ClearOneWayBindings | SetFlags.ClearDynamicResource);
        }

        public void SetValue(BindablePropertyKey propertyKey, object value)
        {
            if (propertyKey == null) throw new ArgumentNullException(nameof(propertyKey));
            SetValueCore(propertyKey.BindableProperty, value, SetFlags.ClearOneWayBindings | SetFlags.ClearDynamicResource);
        }

        [Flags]
        internal enum SetFlags { None = 0, ClearOneWayBindings = 1, ClearDynamicResource = 2, FromBinding = 4, FromStyle = 8, FromDynamicResource = 16 }

        internal void SetValueCore(BindableProperty property, object value, SetFlags flags)
        {
            bool fromBinding = (flags & SetFlags.FromBinding) != 0, fromStyle = (flags & SetFlags.FromStyle) != 0;
            if (!property.TryConvert(ref value))
            {
                if (fromBinding) return;
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            }
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
            {
                if (fromBinding) return;
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            }
            if (property.CoerceValue != null) value = property.CoerceValue(this, value);

            var slot = GetSlot(property, true);
            if (fromStyle && slot.IsSet && !slot.FromStyle) return;   // a local value wins over a style
            if ((flags & SetFlags.ClearOneWayBindings) != 0 && slot.Binding != null && slot.Binding.Mode != BindingMode.TwoWay && slot.Binding.Mode != BindingMode.OneWayToSource)
                RemoveBinding(property);
            if ((flags & SetFlags.ClearDynamicResource) != 0) slot.DynamicResourceKey = null;

            var old = GetValue(property);
            bool wasSet = slot.IsSet;
            if (!fromBinding) slot.FromStyle = fromStyle;
            if (Equals(old, value) && (wasSet || property != BindingContextProperty))
            {
                slot.IsSet = true;
                slot.Value = value;
                return;
            }
            property.PropertyChanging?.Invoke(this, old, value);
            OnPropertyChanging(property.PropertyName);
            slot.Value = value;
            slot.IsSet = true;
            if (!fromBinding) slot.Binding?.TargetChanged();
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, old, value);
        }

        public void ClearValue(BindableProperty property)
        {
            if (property.IsReadOnly) throw new InvalidOperationException($"The BindableProperty \"{property.PropertyName}\" is readonly.");
            ClearValueCore(property);
        }
        /// <summary>
        /// A null key fails here with a NullReferenceException, unlike Xamarin.Forms, which checks
        /// the key and throws ArgumentNullException.
        /// </summary>
        public void ClearValue(BindablePropertyKey propertyKey) => ClearValueCore(propertyKey.BindableProperty);

        internal void ClearValueCore(BindableProperty property)
        {
            if (!slots.TryGetValue(property, out var slot) || !slot.IsSet) return;
            var old = GetValue(property);
            slot.IsSet = false; slot.FromStyle = false; slot.DynamicResourceKey = null;
            slot.Value = property.GetDefaultValue(this);
            var now = GetValue(property);
            if (Equals(old, now)) return;
            property.PropertyChanging?.Invoke(this, old, now);
            OnPropertyChanging(property.PropertyName);
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, old, now);
        }

        public void CoerceValue(BindableProperty property)
        {
            if (property.CoerceValue == null) return;
            var v = GetValue(property);
            var c = property.CoerceValue(this, v);
            if (!Equals(v, c)) SetValueCore(property, c, SetFlags.None);
        }
        public void CoerceValue(BindablePropertyKey propertyKey) => CoerceValue(propertyKey.BindableProperty);

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null) throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            RemoveBinding(targetProperty);
            var slot = GetSlot(targetProperty, true);
            slot.DynamicResourceKey = null;
            slot.Binding = new BindingExpression(this, targetProperty, binding);
            slot.Binding.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            if (slots.TryGetValue(property, out var slot) && slot.Binding != null)
            {
                slot.Binding.Unapply();
                slot.Binding = null;
            }
        }

        // Stand-in helper: the binding set on a property (null when none).
        public BindingBase GetBinding(BindableProperty property) => slots.TryGetValue(property, out var s) ? s.Binding?.Binding : null;

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable == null) return;
            var slot = bindable.GetSlot(BindingContextProperty, false);
            if (slot != null && slot.Binding != null && slot.Binding.UsesContext)
            {
                bindable.inheritedBindingContext = value;
                slot.Binding.Apply();
                return;
            }
            if (slot != null && slot.IsSet) return;
            var old = bindable.inheritedBindingContext;
            if (ReferenceEquals(old, value)) return;
            bindable.OnPropertyChanging(nameof(BindingContext));
            bindable.inheritedBindingContext = value;
            bindable.OnPropertyChanged(nameof(BindingContext));
            bindable.BindingContextChangedInternal();
        }

        internal object InheritedBindingContext => inheritedBindingContext;

        void BindingContextChangedInternal()
        {
            ApplyBindings();
            OnBindingContextChanged();
        }

        protected void ApplyBindings()
        {
            foreach (var kv in slots.ToList())
                if (kv.Key != BindingContextProperty && kv.Value.Binding != null && kv.Value.Binding.UsesContext) kv.Value.Binding.Apply();
        }

        internal void ReapplyRelativeBindings()
        {
            foreach (var s in slots.Values.ToList())
                if (s.Binding != null && s.Binding.IsRelative) s.Binding.Apply();
        }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
            => PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));

        // Dynamic resources: value follows the resource key through the element's resource chain.
        internal void SetDynamicResourceCore(BindableProperty property, string key)
        {
            RemoveBinding(property);
            GetSlot(property, true).DynamicResourceKey = key;
            ApplyDynamicResource(property, key);
        }

        internal void RefreshDynamicResources()
        {
            foreach (var kv in slots.ToList())
                if (kv.Value.DynamicResourceKey != null) ApplyDynamicResource(kv.Key, kv.Value.DynamicResourceKey);
        }

        void ApplyDynamicResource(BindableProperty property, string key)
        {
            if (ResourcesExtensions.TryFindResource(this as Element, key, out var value))
            {
                SetValueCore(property, value, SetFlags.FromDynamicResource);
                GetSlot(property, true).DynamicResourceKey = key;
            }
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));

    }
}

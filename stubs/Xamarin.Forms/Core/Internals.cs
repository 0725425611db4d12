// Stand-in for Xamarin.Forms: attributes (ContentProperty, Preserve, XamlFilePath), Xamarin.Forms.Internals helpers (EnumerableExtensions, Registrar) and StylePropertyAttribute.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
        public PreserveAttribute(bool allMembers, bool conditional) { AllMembers = allMembers; Conditional = conditional; }
        public PreserveAttribute() { }
    }
}

namespace Xamarin.Forms.Xaml
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        /// <summary>
        /// Xamarin.Forms marks this parameter [CallerFilePath], so the compiler fills in the source
        /// path of the file that uses the attribute. The parameter has no such attribute here, so
        /// FilePath keeps its default unless a path is passed explicitly.
        /// </summary>
        public XamlFilePathAttribute(string filePath = "") { FilePath = filePath; }
        public string FilePath { get; }
    }
}

namespace Xamarin.Forms.Internals
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            foreach (T item in enumeration) action(item);
        }

        public static int IndexOf<T>(this IEnumerable<T> enumerable, T item)
        {
            if (enumerable == null) throw new ArgumentNullException(nameof(enumerable));
            int i = 0;
            foreach (T element in enumerable)
            {
                if (Equals(element, item)) return i;
                i++;
            }
            return -1;
        }
    }

    /// <summary>
    /// Holds only the two lookup tables below. The Xamarin.Forms Registrar also registers renderers
    /// and handlers (Registered, RegisterAll), which this stub does not do.
    /// </summary>
    public static class Registrar
    {
        // CSS property name -> the style properties it sets (the style sheet code reads it; apps add to it by reflection).
        internal static Dictionary<string, IList<StyleSheets.StylePropertyAttribute>> StyleProperties { get; } = new Dictionary<string, IList<StyleSheets.StylePropertyAttribute>>();

        // Effect id ("ResolutionGroupName.ExportEffect id") -> effect type; filled by RegisterEffects / the platform init.
        public static Dictionary<string, Type> Effects { get; } = new Dictionary<string, Type>();

    }
}

namespace Xamarin.Forms.StyleSheets
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = true, AllowMultiple = true)]
    internal sealed class StylePropertyAttribute : Attribute
    {
        public StylePropertyAttribute(string cssPropertyName, Type targetType, string bindablePropertyName)
        {
            CssPropertyName = cssPropertyName;
            BindablePropertyName = bindablePropertyName;
            TargetType = targetType;
        }

        public string CssPropertyName { get; }
        public string BindablePropertyName { get; }
        public Type TargetType { get; }
        public Type PropertyOwnerType { get; set; }
        public BindableProperty BindableProperty { get; set; }
        public bool Inherited { get; set; } = false;
    }
}

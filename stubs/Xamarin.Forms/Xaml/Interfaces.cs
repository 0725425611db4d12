// Stand-in for Xamarin.Forms.Xaml: markup extension interfaces, service interfaces, XamlCompilation and XamlParseException.
using System;
using System.Xml;

namespace Xamarin.Forms.Xaml
{
    /// <summary>
    /// Markup and XAML service interfaces, the compilation attribute, a parse exception that
    /// prefixes its message with the XML position when known, and LoadFromXaml, which runs
    /// XamlLoader.Load on the view and returns it.
    /// </summary>
    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IMarkupExtension<out T> : IMarkupExtension
    {
        new T ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IProvideValueTarget
    {
        object TargetObject { get; }
        object TargetProperty { get; }
    }

    public interface IRootObjectProvider
    {
        object RootObject { get; }
    }

    public interface IXamlTypeResolver
    {
        Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null);
        bool TryResolve(string qualifiedTypeName, out Type type);
    }

    public interface IReferenceProvider
    {
        object FindByName(string name);
    }

    public interface IXmlLineInfoProvider
    {
        IXmlLineInfo XmlLineInfo { get; }
    }

    [Flags]
    public enum XamlCompilationOptions { Skip = 1 << 0, Compile = 1 << 1 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, IXmlLineInfo xmlInfo = null, Exception innerException = null)
            : base(xmlInfo != null && xmlInfo.HasLineInfo() ? $"Position {xmlInfo.LineNumber}:{xmlInfo.LinePosition}. {message}" : message, innerException)
        {
            XmlInfo = xmlInfo;
        }
        public IXmlLineInfo XmlInfo { get; }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            XamlLoader.Load(view, xaml);
            return view;
        }
    }
}

// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, FormsAppCompatActivity, ExportRendererAttribute and the renderer registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(WebViewRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(EntryRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Editor), typeof(EditorRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ImageButton), typeof(ImageButtonRenderer))]

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target) { Handler = handler; Target = target; }
        public Type Handler { get; }
        public Type Target { get; }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static Context Context { get; private set; }

        // Registers every [assembly: Dependency(typeof(T))] with DependencyService and every
        // [assembly: ExportRenderer(typeof(E), typeof(R))] in Platform.Renderers, from the loaded assemblies
        // and those the activity's assembly references (this assembly's defaults first, so the app's override them).
        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            var all = new List<Assembly> { typeof(Forms).Assembly };
            void Add(Assembly a) { if (a != null && !a.IsDynamic && !all.Contains(a) && !IsSystem(a.GetName().Name)) all.Add(a); }
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) Add(a);
            foreach (var name in activity?.GetType().Assembly.GetReferencedAssemblies() ?? new AssemblyName[0])
                if (!IsSystem(name.Name)) try { Add(Assembly.Load(name)); } catch (Exception) { }
            Add(activity?.GetType().Assembly);

            foreach (var asm in all)
            {
                IList<CustomAttributeData> attrs;
                try { attrs = asm.GetCustomAttributesData(); } catch (Exception) { continue; }
                foreach (var data in attrs)
                {
                    var attr = data.AttributeType.FullName;
                    if (attr == typeof(DependencyAttribute).FullName && data.ConstructorArguments.Count > 0 && data.ConstructorArguments[0].Value is Type impl)
                        DependencyService.Register(impl);
                    else if (attr == typeof(ExportRendererAttribute).FullName && data.ConstructorArguments.Count == 2
                             && data.ConstructorArguments[0].Value is Type element && data.ConstructorArguments[1].Value is Type renderer)
                        Platform.Android.Platform.Renderers[element] = renderer;
                }
            }
            IsInitialized = true;
        }

        private static bool IsSystem(string name)
            => name == "mscorlib" || name == "netstandard" || name.StartsWith("System") || name.StartsWith("Microsoft");
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        public Xamarin.Forms.Application Application { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        // Shows the app: its MainPage appears (the page that the app's constructor set).
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            // No native view is built here and nothing is set as the activity's content, because
            // this only sends Appearing to the MainPage. Xamarin.Forms' LoadApplication also
            // renders the MainPage into the activity.
            Application = application ?? throw new ArgumentNullException(nameof(application));
            application.MainPage?.SendAppearing();
        }
    }

    public static class Platform
    {
        // Element type -> renderer type, filled by Forms.Init from [assembly: ExportRenderer] (host-facing).
        public static readonly Dictionary<Type, Type> Renderers = new Dictionary<Type, Type>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, IVisualElementRenderer> made
            = new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        // The renderer type registered for the element's type or its nearest base type, or null.
        public static Type GetRendererType(Type elementType)
        {
            for (var t = elementType; t != null; t = t.BaseType)
                if (Renderers.TryGetValue(t, out var r)) return r;
            return null;
        }

        // Creates the element's renderer (ctor(Context)) and gives it the element; null when no renderer is registered.
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var type = GetRendererType(element.GetType());
            if (type == null) return null;
            var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new object[] { context ?? global::Android.App.Application.Context }, null);
            renderer.SetElement(element);
            return renderer;
        }

        public static IVisualElementRenderer GetRenderer(VisualElement element) => made.TryGetValue(element, out var r) ? r : null;

        public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
        {
            made.Remove(element);
            if (renderer != null) made.Add(element, renderer);
        }
    }
}

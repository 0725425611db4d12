// Stand-in for Mono.Android: Java.Lang.Object and Android.Runtime helpers.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }
}

namespace Android.Runtime
{
    // Resource ids are plain constants in the stand-in: there is nothing to update.
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
        public bool Conditional { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

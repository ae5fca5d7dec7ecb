// Stand-in for the Java.* part of the Android platform (Java.Lang, Java.IO, Java.Util,
// Java.Util.Concurrent.Atomic): written here from the app's callers, not the real library.
namespace Java.Lang
{
    /// <summary>Base of the platform objects; a string converts to it (a java.lang.String).</summary>
    public class Object : System.IDisposable
    {
        private readonly string text;

        public Object() { }

        private Object(string text) { this.text = text; }

        public static implicit operator Object(string text) => text == null ? null : new Object(text);

        public override string ToString() => text ?? base.ToString();

        public void Dispose() { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        internal File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }

        public string AbsolutePath { get; }
    }
}

// Only named in using lines by the app; a type is needed for the namespace to exist.
namespace Java.Util { internal static class NamespaceMarker { } }
namespace Java.Util.Concurrent.Atomic { internal static class NamespaceMarker { } }

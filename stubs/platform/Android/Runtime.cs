// Stand-in for the Android.Runtime part of the Android platform (Xamarin.Android binding
// helpers): written here from the app's callers, not the real library.
namespace Android.Runtime
{
    [System.AttributeUsage(System.AttributeTargets.Parameter | System.AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : System.Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>No-op: resource ids here are the constants of the hand-written Resource class.</summary>
        public static void UpdateIdValues() { }
    }
}

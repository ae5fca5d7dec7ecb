// Stand-in for the Android (Manifest.Permission) and Android.Util parts of the Android platform:
// written here from the app's callers, not the real library.
namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

// Only named in a using line by the app; a type is needed for the namespace to exist.
namespace Android.Util { internal static class NamespaceMarker { } }

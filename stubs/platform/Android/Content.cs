// Stand-in for the Android.Content, Android.Content.PM and Android.Content.Res parts of the
// Android platform: written here from the app's callers, not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Android.Database;
using Android.Content.PM;
using Android.Content.Res;
using StandIn;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        internal Context() { }

        public PackageManager PackageManager => PackageManager.Instance;
        public string PackageName => PackageManager.Instance.PackageName;
        public AssetManager Assets => AssetManager.Instance;
        public ContentResolver ContentResolver => ContentResolver.Instance;

        /// <summary>An activity of the app is started (posted to the main thread); an intent for
        /// another package is delivered to that app at once.</summary>
        public void StartActivity(Intent intent) => AndroidDevice.StartActivity(intent);

        /// <summary>
        /// Only the input method name gives a service here; any other name gives null, unlike
        /// Android, which returns the matching system service for each standard name.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) =>
            name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : null;

        /// <summary>Gives the sticky intent of the filter's action; only the battery one exists here.</summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            // The receiver is never kept or called, unlike Android, which delivers later
            // broadcasts to a non-null receiver; any action other than battery changed gives null.
            if (filter.Action != Intent.ActionBatteryChanged) return null;
            int level = 100; // a device on mains, unless this machine has a battery
            try
            {
                foreach (string supply in Directory.GetDirectories("/sys/class/power_supply"))
                {
                    string type = Path.Combine(supply, "type"), capacity = Path.Combine(supply, "capacity");
                    if (File.Exists(type) && File.ReadAllText(type).Trim() == "Battery" && File.Exists(capacity))
                    {
                        level = int.Parse(File.ReadAllText(capacity).Trim());
                        break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException) { }
            // Only level and scale are put in, unlike Android's battery intent, which also carries
            // extras such as status, plugged and temperature.
            return new Intent().SetAction(Intent.ActionBatteryChanged).PutExtra("level", level).PutExtra("scale", 100);
        }
    }

    public class ContextWrapper : Context
    {
        internal ContextWrapper() { }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";

        internal Type Component;      // an activity class of the app
        internal string Package;      // another app that receives the intent
        internal string Action;
        internal string MimeType;
        internal ActivityFlags Flags;
        internal readonly Dictionary<string, object> Extras = new Dictionary<string, object>();

        public Intent() { }

        public Intent(Context packageContext, Type type) { Component = type; }

        public Android.Net.Uri Data { get; private set; }

        public string DataString => Data?.ToString();

        /// <summary>
        /// The MIME type is kept, unlike Android, where SetData clears any type set before.
        /// </summary>
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }

        public Intent SetAction(string action) { Action = action; return this; }

        /// <summary>As on Android, setting the type clears the data.</summary>
        public Intent SetType(string type) { MimeType = type; Data = null; return this; }

        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; MimeType = type; return this; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }

        public Intent PutExtra(string name, int value) { Extras[name] = value; return this; }

        public string GetStringExtra(string name) => Extras.TryGetValue(name, out object value) ? value as string : null;

        public int GetIntExtra(string name, int defaultValue) =>
            Extras.TryGetValue(name, out object value) && value is int number ? number : defaultValue;
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x00000001,
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
        NoHistory = 0x40000000,
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly string Action;

        public IntentFilter(string action) { Action = action; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object { }

    public class ContentValues : Java.Lang.Object { }

    public abstract class ContentProvider : Java.Lang.Object
    {
        public abstract int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs);
        public abstract string GetType(Android.Net.Uri uri);
        public abstract Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values);
        public abstract bool OnCreate();
        public abstract ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder);
        public abstract int Update(Android.Net.Uri uri, ContentValues values, string selection, string[] selectionArgs);
    }

    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        private ContentResolver() { }

        /// <summary>file:// opens the file; content:// of the app's provider gives its "data" column as UTF-8.</summary>
        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            if (uri.Scheme == "file") return new MemoryStream(File.ReadAllBytes(uri.Path));
            if (uri.Scheme == "content")
            {
                // Reads the provider's query result, unlike Android, whose OpenInputStream goes
                // through the provider's file-opening methods.
                ICursor cursor = Query(uri, null, null, null, null);
                int column = cursor?.GetColumnIndex("data") ?? -1;
                if (column >= 0 && cursor.MoveToNext()) return new MemoryStream(Encoding.UTF8.GetBytes(cursor.GetString(column) ?? ""));
            }
            throw new FileNotFoundException("No content provider: " + uri);
        }

        /// <summary>Reaches the app's [ContentProvider] by the URI's authority (null if there is none).</summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            AndroidDevice.Provider(uri.Authority)?.Query(uri, projection, selection, selectionArgs, sortOrder);
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }

    public enum ScreenOrientation { Landscape = 0 }

    public enum LaunchMode { SingleTop = 1 }

    public class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(string versionName) { VersionName = versionName; }

        public string VersionName { get; }
    }

    /// <summary>Knows the app's own package (from AndroidManifest.xml in the output folder) and
    /// the other packages the launcher was told are installed.</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        private PackageManager() { }

        internal string PackageName => (string)Manifest().Attribute("package");

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            XElement manifest = Manifest();
            // Any package other than the app's own throws ArgumentException, unlike Android, which
            // throws PackageManager.NameNotFoundException and can also look up other installed
            // packages; the flags are ignored.
            if (packageName != (string)manifest.Attribute("package"))
                throw new ArgumentException("PackageManager.NameNotFoundException: " + packageName);
            return new PackageInfo((string)manifest.Attribute(AndroidNs + "versionName"));
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            // No launcher category or NewTask flag is set, unlike Android, whose launch intent
            // carries both.
            if (packageName == PackageName)
                return new Intent(Android.App.Application.Context, AndroidDevice.MainLauncher(AndroidDevice.App)).SetAction("android.intent.action.MAIN");
            if (AndroidDevice.InstalledPackages.Contains(packageName))
                return new Intent { Package = packageName }.SetAction("android.intent.action.MAIN");
            return null;
        }

        private static XElement Manifest()
        {
            return XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root;
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        private AssetManager() { }

        /// <summary>AndroidDevice.AssetOverrides[fileName] if set, else &lt;output&gt;/Assets/&lt;fileName&gt;.</summary>
        public Stream Open(string fileName)
        {
            string path = AndroidDevice.AssetOverrides.TryGetValue(fileName, out string file) ? file
                : Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!File.Exists(path)) throw new FileNotFoundException(fileName, path);
            return new MemoryStream(File.ReadAllBytes(path));
        }
    }
}

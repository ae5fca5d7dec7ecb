// Stand-in for the Android.OS part of the Android platform: written here from the app's callers,
// not the real library.
namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public class PersistableBundle : Java.Lang.Object { }

    public interface IBinder { }

    internal sealed class WindowToken : Java.Lang.Object, IBinder { }

    public static class Environment
    {
        public static string DirectoryDownloads => "Download";

        /// <summary>
        /// &lt;external storage&gt;/&lt;type&gt;, created if missing. External storage is the folder named by
        /// ANDROID_EXTERNAL_STORAGE, else $HOME/sdcard.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            string root = System.Environment.GetEnvironmentVariable("ANDROID_EXTERNAL_STORAGE");
            if (string.IsNullOrEmpty(root))
                root = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "sdcard");
            string path = System.IO.Path.Combine(root, type);
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

// Stand-in for the AndroidX part of the Android platform (AppCompat, Core, Browser Custom Tabs):
// written here from the app's callers, not the real library. A Custom Tab acts as the browser.
using Android.App;
using Android.Content;
using StandIn;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;

        /// <summary>The user grants them, but those the launcher's --deny names: OnRequestPermissionsResult is posted.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            AndroidDevice.RequestPermissions(activity, permissions, requestCode);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static int CheckSelfPermission(Context context, string permission) =>
            (int)(AndroidDevice.IsGranted(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied);
    }
}

namespace AndroidX.Browser.CustomTabs
{
    public class CustomTabsSession : Java.Lang.Object
    {
        internal CustomTabsSession() { }
    }

    public class CustomTabsActivityManager : Java.Lang.Object
    {
        public CustomTabsActivityManager(Activity activity) { }

        public CustomTabsSession Session { get; } = new CustomTabsSession();
    }

    public class CustomTabsIntent : Java.Lang.Object
    {
        private CustomTabsIntent() { }

        public Intent Intent { get; } = new Intent().SetAction(Intent.ActionView);

        /// <summary>Opens the browser: it follows the URL over HTTP until a redirect reaches a URL an
        /// activity's [IntentFilter] names, and starts that activity with the URL as data.</summary>
        public void LaunchUrl(Context context, Android.Net.Uri url) => AndroidDevice.Browse(url);

        public class Builder : Java.Lang.Object
        {
            public Builder(CustomTabsSession session) { }

            public Builder SetShowTitle(bool showTitle) => this;

            public Builder EnableUrlBarHiding() => this;

            public CustomTabsIntent Build() => new CustomTabsIntent();
        }
    }
}

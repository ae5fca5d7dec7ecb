// Stand-in for the Android.Widget part of the Android platform (Toast, ImageView): written here
// from the app's callers, not the real library.
using Android.Content;
using Android.OS;
using StandIn;

namespace Android.Widget
{
    public class ImageView : Android.Views.View
    {
        internal ImageView(IBinder windowToken) : base(windowToken) { }
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string text;

        private Toast(string text) { this.text = text; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => AndroidDevice.Log("toast: " + text);
    }

    public enum ToastLength { Short = 0 }
}

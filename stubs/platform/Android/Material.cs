// Stand-in for the Google.Android.Material.Snackbar part of the Android platform (Material
// Components): written here from the app's callers, not the real library.
using StandIn;

namespace Google.Android.Material.Snackbar
{
    public class Snackbar : Java.Lang.Object
    {
        public const int LengthShort = -1;

        private readonly string text;

        private Snackbar(string text) { this.text = text; }

        public static Snackbar Make(global::Android.Views.View view, string text, int duration)
        {
            if (view == null) throw new System.ArgumentException("No suitable parent found from the given view. Please provide a valid view.");
            return new Snackbar(text);
        }

        public void Show() => AndroidDevice.Log("snackbar: " + text);
    }
}

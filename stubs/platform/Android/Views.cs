// Stand-in for the Android.Views and Android.Views.InputMethods parts of the Android platform:
// written here from the app's callers, not the real library.
using System.Collections.Generic;
using Android.OS;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        /// <summary>
        /// Defaults to 0, unlike Android, where a view with no id has NO_ID, which is -1, so
        /// FindViewById(0) here finds the decor view.
        /// </summary>
        internal int Id;
        internal readonly IBinder Token;

        internal View(IBinder windowToken) { Token = windowToken; }

        public IBinder WindowToken => Token;
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public bool VerticalScrollBarEnabled { get; set; }
        public ScrollbarStyles ScrollBarStyle { get; set; }
        public int ScrollBarFadeDuration { get; set; }
        public bool ScrollbarFadingEnabled { get; set; }

        internal virtual View Find(int id) => Id == id ? this : null;
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        internal ViewGroup(IBinder windowToken) : base(windowToken) { }

        internal override View Find(int id)
        {
            if (Id == id) return this;
            foreach (View child in Children)
            {
                View found = child.Find(id);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Window : Java.Lang.Object
    {
        internal readonly IBinder Token = new WindowToken();
        internal WindowManagerFlags Flags;

        internal Window() { DecorView = new ViewGroup(Token); }

        public View DecorView { get; }

        /// <summary>
        /// The flags are only stored; unlike Android, neither the screen nor the window changes.
        /// </summary>
        public void AddFlags(WindowManagerFlags flags) { Flags |= flags; }
    }

    public enum WindowFeatures { NoTitle = 1 }

    [System.Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80, Fullscreen = 0x400 }

    [System.Flags]
    public enum SystemUiFlags { LowProfile = 0x1, HideNavigation = 0x2, Fullscreen = 0x4, ImmersiveSticky = 0x1000 }

    [System.Flags]
    public enum StatusBarVisibility { Visible = 0 }

    public enum SoftInput { StateAlwaysHidden = 3 }

    public enum ScrollbarStyles { OutsideOverlay = 0x2000000 }
}

namespace Android.Views.InputMethods
{
    public class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager() { }

        /// <summary>No soft keyboard is shown here, so there is nothing to hide.</summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => false;
    }

    public enum HideSoftInputFlags { None = 0 }
}

// Stand-in for the Android.App part of the Android platform (Activity, Application, the manifest
// attributes): written here from the app's callers, not the real library. The lifecycle is driven
// by StandIn.AndroidDevice on the device's main thread.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using StandIn;

namespace Android.App
{
    public class Activity : ContextWrapper
    {
        private View content;
        internal bool Resumed;
        internal bool Finishing;

        public Intent Intent { get; set; }

        public Window Window { get; } = new Window();

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        public virtual void OnBackPressed() => Finish();
        public virtual void OnSaveInstanceState(Bundle outState, PersistableBundle outPersistentState) { }
        public virtual void OnRestoreInstanceState(Bundle savedInstanceState, PersistableBundle persistentState) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        /// <summary>Marks the activity as finishing; its removal from the stack is posted.</summary>
        public void Finish()
        {
            Finishing = true;
            AndroidDevice.Post(() => AndroidDevice.Remove(this));
        }

        /// <summary>Finishes every activity of the task; the app quits.</summary>
        public void FinishAndRemoveTask()
        {
            Finishing = true;
            AndroidDevice.Post(AndroidDevice.RemoveTask);
        }

        public bool RequestWindowFeature(WindowFeatures featureId) => true;

        /// <summary>Inflates Resources/layout/&lt;name&gt;.xml, the name being that of the id in Resource.Layout.</summary>
        public void SetContentView(int layoutResID) => content = AndroidDevice.Inflate(GetType().Assembly, layoutResID, Window);

        public T FindViewById<T>(int id) where T : View => (T)content?.Find(id);
    }

    public class Application : ContextWrapper
    {
        private Application() { }

        public static Context Context { get; } = new Application();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Icon { get; set; }
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public bool NoHistory { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public bool HardwareAccelerated { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentProviderAttribute : Attribute
    {
        public ContentProviderAttribute(string[] authorities) { Authorities = authorities; }

        public string[] Authorities { get; }
        public bool Exported { get; set; }
        public bool GrantUriPermissions { get; set; }
    }
}

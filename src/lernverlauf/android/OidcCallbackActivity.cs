/*
 * Receives the redirect whose URI matches the filter below, hands that URI string to the static
 * event's subscribers, then returns to the main activity.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;

namespace lernverlauf.android
{
    //!! THIS MUST STAY CONSTANT
    [Activity(Label = "OidcCallbackActivity", NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, Exported = true)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
              Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
              DataScheme = "io.identitymodel.native", DataHost = "callback")]
    public class OidcCallbackActivity : Activity
    {
        public static event Action<String> Callbacks;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Finish only schedules the close, so the lines after it still run.
            Finish();
            Callbacks?.Invoke(Intent.DataString);

            var i = new Intent(this, typeof(MainActivity));
            // With ClearTop and SingleTop, a running main activity is brought forward instead of a
            // new one being created.
            i.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
            StartActivity(i);
        }
    }
}

/*
 * Launcher activity that shows the splash layout and runs startup on a background task. DoStartup
 * records the app version and loads the config from assets; if "useinternalfilestore" is set it
 * goes straight to InitApplication, otherwise it asks for storage permission and
 * OnRequestPermissionsResult calls InitApplication whether or not access was granted.
 * InitApplication starts the communication channel, copies the launch intent's data, optionally
 * starts App Center, sets up the database, starts the interfaces, then finishes this activity and
 * opens MainActivity.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Runtime;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Content;
using Android.Views;
using Android.Widget;
using Xamarin.Essentials;
using pfep.android.Backend.Webservice;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;
using AppCompatActivity = AndroidX.AppCompat.App.AppCompatActivity;
using Google.Android.Material.Snackbar;
using Permission = Android.Content.PM.Permission;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace lernverlauf.android
{
    [Activity(
        Icon = "@drawable/icon",
        MainLauncher = true,
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape,
        NoHistory = false,
        WindowSoftInputMode =
            SoftInput.StateAlwaysHidden,
        HardwareAccelerated = true)]
    public class SplashActivity : AppCompatActivity
    {
        /// <summary>
        /// Request code passed with the permission request and checked in
        /// OnRequestPermissionsResult to tell this request apart from others.
        /// </summary>
        private static readonly int REQUEST_STORAGE = 0;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.splashscreen);

            // create task to start the app
            Task startupWork = new Task(() => { DoStartup(); });
            // Task.Start runs DoStartup on the thread pool, so on the internal-filestore path
            // InitApplication also runs off the UI thread.
            startupWork.Start();
        }


        // Request Permission and in appropriate action
        void RequestPermission()
        {
            // Either outcome of the rationale check leads to the same request with
            // REQUEST_STORAGE; no rationale text is shown.
            if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.WriteExternalStorage))
            {
                ActivityCompat.RequestPermissions(this, new String[] { Android.Manifest.Permission.WriteExternalStorage }, REQUEST_STORAGE);
            }
            else
            {
                ActivityCompat.RequestPermissions(this, new String[] { Android.Manifest.Permission.WriteExternalStorage }, REQUEST_STORAGE);
            }
        }

        // Receive Callback
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == REQUEST_STORAGE)
            {
                // Counted as granted only when exactly one result came back and it is Granted; an
                // empty array from a cancelled request goes to the denied branch.
                if (grantResults.Length == 1 && grantResults[0] == Permission.Granted)
                {
                    InitApplication();
                    LoggingServices.Log("Permissons: "+permissions[0]);
                }
                else
                {
                    Snackbar
                         .Make(FindViewById<ImageView>(Resource.Id.img_splash), "keine Berechtigung zum Speichern von Dateien erfolgt", Snackbar.LengthShort)
                         .Show();
                    // Startup continues after a refusal too, with only the snackbar as notice.
                    InitApplication();
                }
            }
            else
            {
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }

        // called after permission request is finished, continue to start the app
        public void InitApplication()
        {
            LoggingServices.Log("init obvoVik Backend");
            // setup webservice resource loader
            CommunicationServices.StartCommunicationChannel(new AssetResourceLoader(Assets), new AndroidSystemUtilities());
            ((AndroidSystemUtilities)WebserviceHost.Instance.SystemUtilities).StartupParams = Intent.GetStringExtra("data");
            ((AndroidSystemUtilities)WebserviceHost.Instance.SystemUtilities).IntentDataString = Intent.DataString;

            // initialize app center
            if (!String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("appcenterid"))) {
                // App Center starts only when the config holds an "appcenterid"; the user id comes
                // from the stored "oauthuser" setting.
                AppCenter.Start(ConfigurationServices.GetConfigSetting("appcenterid"), typeof(Analytics), typeof(Crashes));
                AppCenter.SetUserId(lernverlauf.core.Backend.Database.PersistanceDbServices.LoadSetting("oauthuser"));
            }

            
            // The steps run in this order: version check, connection, then the two setup calls. An
            // exception in one skips the ones after it, is logged, and startup still goes on.
            try
            {
                lernverlauf.core.Backend.Database.DatabaseServices.CheckDbVersion();
                lernverlauf.core.Backend.Database.DatabaseServices.GetDbConnection();
                lernverlauf.core.Backend.Database.DatabaseServices.SetMultiClasses();
                lernverlauf.core.Backend.Database.DatabaseServices.ReInitDatabaseCandidateData();
            }
            catch (Exception e)
            {
                protokoll.backend.Backend.Util.LoggingServices.Log("error DatabaseServices.GetDbConnection()" + e.ToString());
            }
            
            // Interfaces are started only after the database setup has been attempted.
            lernverlauf.core.Backend.Util.StartupServices.InitializeInterfaces();

            
            // Start Main Activity
            LoggingServices.Log("Backend initialized");
            Intent startIntent = new Intent(Android.App.Application.Context, typeof(MainActivity));
            // NewTask is set because the intent is built on the application context; Finish comes
            // first so the splash is not left on the back stack.
            startIntent.SetFlags(ActivityFlags.NewTask);
            Finish();
            StartActivity(startIntent);
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        // Handle Buttons
        public override void OnBackPressed()
        {
        }

        public override void OnSaveInstanceState(Bundle outState, PersistableBundle outPersistentState)
        {
            base.OnSaveInstanceState(outState, outPersistentState);
        }

        public override void OnRestoreInstanceState(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnRestoreInstanceState(savedInstanceState, persistentState);
        }

        // STEP 1
        async void DoStartup()
        {
            // Version name read from the installed package info.
            string versionNumber = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            ConfigurationServices.SetAppVersionNumber(versionNumber);

            // load default config file -> initially always! to get "useinternalfilestore" 
            ConfigurationServices.ReloadConfigFile(new AssetResourceLoader(Assets));

            // request file permissions if needed
            
            if (!String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("useinternalfilestore")))
            {
                // Any non-empty value for "useinternalfilestore" skips the permission request
                // completely.
                InitApplication();
            }
            else
            {
                // Both branches call RequestPermission, so the request is made even when access is
                // already granted, and InitApplication then runs from the result callback.
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != (int)Permission.Granted)
                {
                    RequestPermission();
                }
                else
                {
                    RequestPermission();
                }
            }
        }
    }
}

using System;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using static protokoll.backend.Backend.Util.LoggingServices;
using lernverlauf.android.Backend.Interface;
using lernverlauf.core.Backend.Data;
using AndroidX.AppCompat.App;
using System.Collections.Generic;
using lernverlauf.core.Backend.Database;
using lernverlauf.core.Backend.Util;
using pfep.android.Backend.Webservice;
using System.Net;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using protokoll.backend.Backend.Util;
using protokoll;
using protokoll.backend.Backend.Webservice;

namespace lernverlauf.android
{
    [Activity(Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Landscape, NoHistory = false, WindowSoftInputMode = SoftInput.StateAlwaysHidden, HardwareAccelerated = true)]
    public class MainActivity : AppCompatActivity
    {
        public static MainActivity Instance;
        private WebView view;

        static readonly int REQUEST_STORAGE;
        public static bool isWaitForAuthCallback;

        //set this attribute to store a startup id given by the intent data json
        private string startupId = "";


        protected override void OnCreate(Bundle bundle)
        {

#if DEBUG
            WebView.SetWebContentsDebuggingEnabled(true);
#endif

            base.OnCreate(bundle);
            Instance = this;
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.AddFlags(WindowManagerFlags.Fullscreen);
            SetContentView(Resource.Layout.activity_main);
            Window.AddFlags(WindowManagerFlags.Fullscreen);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            disableNavBar();

            view = FindViewById<WebView>(Resource.Id.base_web_view);
            view.Settings.JavaScriptEnabled = true;
            view.Settings.JavaScriptCanOpenWindowsAutomatically = true;
            view.Settings.TextZoom = 100;
            view.SetWebViewClient(new ObvovikWebViewClient());
            view.VerticalScrollBarEnabled = true;
            view.ScrollBarStyle = ScrollbarStyles.OutsideOverlay;
            view.ScrollBarFadeDuration = 0;
            view.ScrollbarFadingEnabled = false;

            if (bundle != null)
            {
                view.RestoreState(bundle);
            }

            var inputMethodManager = GetSystemService(Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager;
            inputMethodManager.HideSoftInputFromWindow(view.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.None);

            ConfigurationServices.ReloadConfigFile(new AssetResourceLoader(Assets));

            // Both values come from the same system utilities object; the first read tolerates a
            // missing host and the second does not, so a null host or a non-Android utilities
            // object throws here.
            var startupData = (WebserviceHost.Instance?.SystemUtilities as AndroidSystemUtilities)?.StartupParams;
            var intentDataString = (WebserviceHost.Instance.SystemUtilities as AndroidSystemUtilities).IntentDataString;
            // Startup data is the signal that another app handed over a learner record. Without it
            // the app starts with no preselected learner.
            if (!string.IsNullOrEmpty(startupData))
            {
                // Only the first 20 characters are logged, and Math.Min keeps Substring valid when
                // the data is shorter.
                LoggingServices.Log("starting with intent data " + startupData.Substring(0, Math.Min(20, startupData.Length)));
                Candidate candidate = null;

                // When a content URI is given, the record is read from that stream and parsed as a
                // single candidate. Otherwise the startup string itself is parsed.
                if (!string.IsNullOrEmpty(intentDataString))
                {
                    using Stream stream = ContentResolver.OpenInputStream(Android.Net.Uri.Parse(intentDataString));
                    MemoryStream memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    // The whole stream is buffered in memory and decoded as UTF-8 before parsing.
                    string text = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
                    candidate = TransformationServices.GetSingleCandidateFromJson(text);
                    
                }
                else
                {
                    candidate = TransformationServices.GetCandidateFromJson(startupData);
                }
                
                // If parsing yields null, nothing is imported and startupId stays empty, so the
                // start page opens without a learner.
                if (candidate != null)
                {
                    List<Candidate> list = new List<Candidate>();
                    list.Add(candidate);

                    // The import runs before startupId is set, so the page opened with this id can
                    // find the imported learner.
                    InterfaceDbServices.ImportCandidates(list);
                    startupId = candidate.Identifier;

                    // The start page is loaded here and again after the branch, so an import leads
                    // to two loads of the same URL.
                    ShowStartPage();

                }

            }
            else
            {
                LoggingServices.Log("starting without intent data");
                startupId = "";
            }

            ShowStartPage();
        }

        public void ShowStartPage()
        {
            LoggingServices.Log("show start page");
            // The config is reloaded on every start-page load, so a changed "startpage" setting
            // takes effect without restarting.
            ConfigurationServices.ReloadConfigFile(null);
            string startPage = "schueler.html";
            if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("startpage")))
            {
                startPage = ConfigurationServices.GetConfigSetting("startpage");
            }

            // With an id the URL gets both the learner id and an encoded callback path. For id 42
            // it becomes
            // "...?candidateId=42&callback=/request/interface/exportcallback%3Fid%3D42". Only the
            // callback's inner id is URL-encoded.
            if (!string.IsNullOrEmpty(startupId))
            {
                //Callback option included to test the functionality of randomly  sending an out of structure POST call to the server
                startPage = startPage + "?candidateId=" + startupId + "&callback=/request/interface/exportcallback%3Fid%3D" + WebUtility.UrlEncode(startupId);
            }

            // Pages are served by the local server on port 8001 under /html/.
            view.LoadUrl("http://127.0.0.1:8001/html/" + startPage);
            LoggingServices.Log("page "  + startPage + " loaded");
        }


        public override void OnBackPressed()
        {
            Toast.MakeText(this, "Back Button disabled", ToastLength.Short).Show();
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Any non-empty "finishonpause" setting closes the activity whenever it leaves the
            // foreground.
            if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("finishonpause")))
            {
                Finish();
            }
        }

        protected override void OnResume()
        {
            LoggingServices.Log("resuming");
            // The flag is cleared before the activity starts, so one resume launches the callback
            // activity only once.
            if (isWaitForAuthCallback)
            {
                isWaitForAuthCallback = false;
                Intent newIntent = new Intent(Android.App.Application.Context, typeof(OidcCallbackActivity));
                base.StartActivity(newIntent);
            }
            base.OnResume();
            disableNavBar();
        }

        public override void OnSaveInstanceState(Bundle outState, PersistableBundle outPersistentState)
        {
            base.OnSaveInstanceState(outState, outPersistentState);
        }
        public override void OnRestoreInstanceState(Bundle savedInstanceState, PersistableBundle persistentState)
        {
                base.OnRestoreInstanceState(savedInstanceState, persistentState);
        }

        /// <summary>
        /// The flags are ORed into the current visibility, so flags that were already set are kept.
        /// ImmersiveSticky hides the bars again after the user swipes them in.
        /// </summary>
        public void disableNavBar()
        {
            int uiOptions = (int)Window.DecorView.SystemUiVisibility;

            //Hide the bar
            uiOptions |= (int)SystemUiFlags.LowProfile;
            uiOptions |= (int)SystemUiFlags.Fullscreen;
            //Hide the nav bar and status bar
            uiOptions |= (int)SystemUiFlags.HideNavigation;
            uiOptions |= (int)SystemUiFlags.ImmersiveSticky;

            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)uiOptions;
        }

        public void DisplayToast(string s)
        {
            Toast.MakeText(this, s, ToastLength.Short).Show();
        }

        /// <summary>
        /// The export data is handed over through a static field on the content provider. A second
        /// export overwrites it before the target app reads it.
        /// </summary>
        public void CallExportIntent(string intentPackage, string dataId, string exportData)
        {

            try
            {

                Intent intent;
                InterfaceContentProvider.CurrentData = exportData;
                // GetLaunchIntentForPackage gives null for a package that is not installed. The
                // null intent then throws, the catch block logs the error, and the activity still
                // finishes.
                intent = Android.App.Application.Context.PackageManager.GetLaunchIntentForPackage(intentPackage);
                intent.SetAction("ACTION_SEND");
                intent.PutExtra("EXTRA_STREAM", InterfaceContentProvider.AUTHORITYURL);
                intent.PutExtra("DataId", dataId);
                intent.SetDataAndType(Android.Net.Uri.Parse("content://" + InterfaceContentProvider.AUTHORITYURL), "text/json");
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                Android.App.Application.Context.StartActivity(intent);

            }
            catch (Exception e)
            {
                LoggingServices.Log("error calling export intent " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Error);
            }

            // The activity finishes whether or not the export started.
            Finish();

        }
    }

    public class ObvovikWebViewClient : WebViewClient
    {


        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            LoggingServices.Log("OnReceivedError " + view.Url + " loaded");

            base.OnReceivedError(view, request, error);
        }

        private async Task PutTaskDelay(WebView view)
        {
            // Waits five seconds and then only writes a log line.
            await Task.Delay(5000);
            string startPage = "schueler.html";
            LoggingServices.Log("PutTaskDelay " + startPage + " loaded");
        }
    }
}

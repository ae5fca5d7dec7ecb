// Stand-in for the Android device itself (what the OS does for an app: its main thread, the
// activity stack, the package's providers, permissions, layout inflation, the browser): written
// here from the app's callers, not the real library. The launcher starts an app through Run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;

namespace StandIn
{
    public static class AndroidDevice
    {
        private static readonly object gate = new object();
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private static readonly List<Activity> stack = new List<Activity>();            // main thread only
        private static readonly Dictionary<Type, ContentProvider> providers = new Dictionary<Type, ContentProvider>();
        private static readonly HashSet<string> granted = new HashSet<string>();
        private static BlockingCollection<Action> queue;
        private static Thread mainThread;
        private static bool started, quit;

        internal static Assembly App { get; private set; }

        /// <summary>Packages of other apps the launcher was told are installed.</summary>
        public static HashSet<string> InstalledPackages { get; } = new HashSet<string>();

        /// <summary>Permissions the user denies when the app asks for them (the launcher's --deny).</summary>
        public static HashSet<string> DeniedPermissions { get; } = new HashSet<string>();

        /// <summary>Asset name -> file on disk, used by AssetManager.Open before the output Assets/.</summary>
        public static Dictionary<string, string> AssetOverrides { get; } = new Dictionary<string, string>();

        public static void Log(string message)
        {
            lock (gate)
            {
                Console.Out.WriteLine("[android] " + message);
                Console.Out.Flush();
            }
        }

        /// <summary>Starts the app's main thread, creates its MainLauncher activity with the intent and
        /// blocks until the app quits (FinishAndRemoveTask, or no activity left and nothing posted).</summary>
        public static void Run(Assembly app, Intent launchIntent)
        {
            Type main = MainLauncher(app) ?? throw new InvalidOperationException("no [Activity(MainLauncher = true)] in " + app.GetName().Name);
            lock (gate)
            {
                if (mainThread != null) throw new InvalidOperationException("the device is already running an app");
                App = app;
                stack.Clear();
                providers.Clear();
                started = quit = false;
                queue = new BlockingCollection<Action>();
                mainThread = new Thread(Loop) { Name = "android main" };
            }
            launchIntent.Component = main;
            Log("starting " + app.GetName().Name);
            queue.Add(() => Launch(launchIntent));
            mainThread.Start();
            mainThread.Join();
            lock (gate) mainThread = null;
        }

        private static void Loop()
        {
            try
            {
                while (!quit)
                {
                    // With no activity left, the loop ends after a second without posts and Run
                    // returns; on Android the process lives on after its last activity finishes.
                    bool idle = started && stack.Count == 0;
                    // With no activity left, a short grace lets a post that is on its way arrive
                    // (e.g. Finish() then StartActivity() called from a background thread).
                    if (!queue.TryTake(out Action action, idle ? 1000 : Timeout.Infinite))
                    {
                        Log("no activity left: the app quits");
                        break;
                    }
                    try { action(); }
                    catch (Exception e)
                    {
                        // Here the loop just stops and Run returns normally; on Android an
                        // uncaught exception on the main thread crashes the app's process.
                        Log("FATAL EXCEPTION on the main thread: " + e);
                        break;
                    }
                }
            }
            finally { queue.CompleteAdding(); }
        }

        internal static bool IsMainThread => Thread.CurrentThread == mainThread;

        /// <summary>Queues the action on the main thread; runs it inline when no device is running.</summary>
        internal static void Post(Action action)
        {
            BlockingCollection<Action> q = queue;
            try
            {
                if (q != null && !q.IsAddingCompleted) { q.Add(action); return; }
            }
            catch (InvalidOperationException) { } // the app quit meanwhile
            action();
        }

        internal static void StartActivity(Intent intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            // An intent for another package goes to the system at once, as on Android: it still
            // arrives when the app ends right after sending it (Environment.Exit).
            if (intent.Component == null) { Deliver(intent); return; }
            Post(() => Launch(intent));
        }

        private static void Launch(Intent intent)
        {
            if (intent.Component == null)
            {
                Deliver(intent);
                return;
            }
            if ((intent.Flags & (ActivityFlags.ClearTop | ActivityFlags.SingleTop)) == (ActivityFlags.ClearTop | ActivityFlags.SingleTop))
            {
                // The found activity is only resumed and the new intent is not handed to it;
                // Android would deliver that intent to its onNewIntent.
                Activity existing = stack.LastOrDefault(a => a.GetType() == intent.Component);
                if (existing != null)
                {
                    while (stack[^1] != existing) Drop(stack[^1]);
                    Log(Name(existing) + " brought to front");
                    Resume(existing);
                    return;
                }
            }
            if (stack.Count > 0) Pause(stack[^1]);
            var activity = (Activity)Activator.CreateInstance(intent.Component, nonPublic: true);
            activity.Intent = intent;
            stack.Add(activity);
            started = true;
            Log(Name(activity) + " created");
            // Only OnCreate and then OnResume are called; Android calls onStart between them.
            activity.OnCreate(null);
            if (!activity.Finishing && stack[^1] == activity) Resume(activity);
        }

        private static void Pause(Activity activity)
        {
            if (!activity.Resumed) return;
            activity.Resumed = false;
            Log(Name(activity) + " paused");
            activity.OnPause();
        }

        private static void Resume(Activity activity)
        {
            if (activity.Resumed) return;
            activity.Resumed = true;
            Log(Name(activity) + " resumed");
            activity.OnResume();
        }

        private static void Drop(Activity activity)
        {
            Pause(activity);
            stack.Remove(activity);
            // Dropping only pauses the activity and marks it finishing; Android would also call
            // onStop and onDestroy.
            activity.Finishing = true;
            Log(Name(activity) + " finished");
        }

        internal static void Remove(Activity activity)
        {
            if (!stack.Contains(activity)) return;
            bool top = stack[^1] == activity;
            Drop(activity);
            if (top && stack.Count > 0) Resume(stack[^1]);
        }

        internal static void RemoveTask()
        {
            while (stack.Count > 0) Drop(stack[^1]);
            Log("task removed: the app quits");
            // Removing the task ends the main loop and so Run; Android's finishAndRemoveTask does
            // not by itself end the process.
            quit = true;
        }

        private static string Name(Activity activity) => activity.GetType().Name;

        /// <summary>An intent for another package: that app receives it and reads the app's content
        /// provider if an extra names its authority (one not exported: if the intent grants it).</summary>
        private static void Deliver(Intent intent)
        {
            string extras = string.Join(", ", intent.Extras.Select(e => e.Key + "=" + e.Value));
            if (intent.Package == null)
            {
                // Only logged here; Android's startActivity throws ActivityNotFoundException when
                // no activity can handle an intent.
                Log($"no activity found to handle intent: action {intent.Action}, data {intent.DataString}, extras {extras}");
                return;
            }
            // Any package named counts as installed and receiving; InstalledPackages is not
            // checked here, whereas Android finds no receiver in an app that is not installed.
            Log($"{intent.Package} received intent: action {intent.Action}, type {intent.MimeType}, extras {extras}");
            foreach (string authority in intent.Extras.Values.OfType<string>().Where(v => Provider(v) != null))
            {
                var uri = Android.Net.Uri.Parse("content://" + authority);
                // a provider that is not exported is read only through the intent's read grant on its URI
                if (!Provider(authority).GetType().GetCustomAttribute<ContentProviderAttribute>().Exported
                    && ((intent.Flags & ActivityFlags.GrantReadUriPermission) == 0 || intent.DataString != uri.ToString()))
                {
                    Log($"{intent.Package} can't read {uri}: Permission Denial, the provider is not exported");
                    continue;
                }
                Android.Database.ICursor cursor = ContentResolver.Instance.Query(uri, null, null, null, null);
                int column = cursor?.GetColumnIndex("data") ?? -1;
                string data = column >= 0 && cursor.MoveToNext() ? cursor.GetString(column) : null;
                Log($"{intent.Package} read {uri}: data '{data}'");
            }
        }

        internal static Type MainLauncher(Assembly app) =>
            Types(app).FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        private static IEnumerable<Type> Types(Assembly app)
        {
            if (app == null) return Type.EmptyTypes;
            try { return app.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>The app's [ContentProvider] for the authority, created once (OnCreate called).</summary>
        internal static ContentProvider Provider(string authority)
        {
            // Providers are created on first lookup here; Android creates an app's providers when
            // its process starts, before Application.onCreate.
            Type type = Types(App).FirstOrDefault(t => typeof(ContentProvider).IsAssignableFrom(t)
                && t.GetCustomAttribute<ContentProviderAttribute>()?.Authorities.Contains(authority) == true);
            if (type == null) return null;
            lock (providers)
            {
                if (!providers.TryGetValue(type, out ContentProvider provider))
                {
                    provider = (ContentProvider)Activator.CreateInstance(type, nonPublic: true);
                    providers[type] = provider;
                    Log(type.Name + " created");
                    provider.OnCreate();
                }
                return provider;
            }
        }

        /// <summary>
        /// Only permissions passed to RequestPermissions count as granted; Android grants normal
        /// permissions at install without any request.
        /// </summary>
        internal static bool IsGranted(string permission)
        {
            lock (granted) return granted.Contains(permission);
        }

        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Post(() =>
            {
                lock (granted) granted.UnionWith(permissions.Except(DeniedPermissions));
                Log("permission " + (permissions.Any(DeniedPermissions.Contains) ? "denied" : "granted") + " by the user: " + string.Join(", ", permissions));
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => DeniedPermissions.Contains(p) ? Permission.Denied : Permission.Granted).ToArray());
            });
        }

        /// <summary>Inflates Resources/layout/&lt;name&gt;.xml of the output folder, the name being the
        /// Resource.Layout field with that value; android:id="@+id/x" is the Resource.Id field x.</summary>
        internal static View Inflate(Assembly app, int layoutId, Window window)
        {
            Type resource = Types(app).FirstOrDefault(t => t.Name == "Resource" && !t.IsNested)
                ?? throw new InvalidOperationException("no Resource class in " + app.GetName().Name);
            string name = Constants(resource, "Layout").FirstOrDefault(f => (int)f.GetRawConstantValue() == layoutId)?.Name
                ?? throw new InvalidOperationException($"Resources.NotFoundException: layout 0x{layoutId:x}");
            XElement root = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml")).Root;
            return Build(root, resource, window);
        }

        private static View Build(XElement element, Type resource, Window window)
        {
            string kind = element.Name.LocalName.Substring(element.Name.LocalName.LastIndexOf('.') + 1);
            // Only WebView and ImageView get their own classes; any other element becomes a plain
            // View or ViewGroup, and attributes other than android:id are ignored.
            View view = kind switch
            {
                "WebView" => new Android.Webkit.WebView(window.Token),
                "ImageView" => new Android.Widget.ImageView(window.Token),
                _ => element.HasElements ? new ViewGroup(window.Token) : new View(window.Token),
            };
            string id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                string idName = id.Substring(id.IndexOf('/') + 1);
                view.Id = (int)(Constants(resource, "Id").FirstOrDefault(f => f.Name == idName)?.GetRawConstantValue()
                    ?? throw new InvalidOperationException($"no Resource.Id.{idName} for {id}"));
            }
            if (view is ViewGroup group)
                foreach (XElement child in element.Elements()) group.Children.Add(Build(child, resource, window));
            return view;
        }

        private static IEnumerable<FieldInfo> Constants(Type resource, string nested) =>
            resource.GetNestedType(nested, BindingFlags.Public | BindingFlags.NonPublic)?
                .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(int)) ?? Enumerable.Empty<FieldInfo>();

        /// <summary>The browser of a Custom Tab: pauses the current activity, follows the URL over
        /// HTTP (own cookies, redirects followed here) until a redirect reaches a URL that an
        /// activity's [IntentFilter] names; that activity is started with the URL as its data.</summary>
        internal static void Browse(Android.Net.Uri start)
        {
            Log("browser opens " + start);
            Post(() => { if (stack.Count > 0) Pause(stack[^1]); });
            Task.Run(async () =>
            {
                // Pages are fetched but never shown, and redirects are followed by hand so that
                // each Location can be tested against the app's filters.
                var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
                using var http = new HttpClient(handler);
                string url = start.ToString();
                try
                {
                    for (int hops = 0; ; hops++)
                    {
                        if (hops == 20)
                        {
                            Log("browser: too many redirects at " + url);
                            break;
                        }
                        using HttpResponseMessage response = await http.GetAsync(url);
                        int status = (int)response.StatusCode;
                        string location = response.Headers.TryGetValues("Location", out IEnumerable<string> values) ? values.First() : null;
                        if (status < 300 || status >= 400 || location == null)
                        {
                            Log($"browser GET {url}: HTTP {status}, the page stays open (no redirect to the app)");
                            break;
                        }
                        string next = Android.Net.Uri.Parse(location).Scheme != null ? location : new Uri(new Uri(url), location).AbsoluteUri;
                        Log($"browser GET {url}: HTTP {status}, redirect to {next}");
                        var nextUri = Android.Net.Uri.Parse(next);
                        // Only the scheme and host of an [IntentFilter] are compared; Android also
                        // requires the VIEW action and the BROWSABLE category, and matches paths.
                        Type target = Types(App).FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
                            && t.GetCustomAttributes<IntentFilterAttribute>().Any(f =>
                                string.Equals(f.DataScheme, nextUri.Scheme, StringComparison.OrdinalIgnoreCase)
                                && (f.DataHost == null || string.Equals(f.DataHost, nextUri.Host, StringComparison.OrdinalIgnoreCase))));
                        if (target != null)
                        {
                            Log($"browser hands {next} to {target.Name}");
                            StartActivity(new Intent(Application.Context, target).SetAction(Intent.ActionView).SetData(nextUri));
                            return;
                        }
                        if (nextUri.Scheme != "http" && nextUri.Scheme != "https")
                        {
                            Log("browser: no activity handles " + next);
                            break;
                        }
                        url = next;
                    }
                }
                catch (Exception e)
                {
                    Log($"browser GET {url}: {e.GetBaseException().Message}");
                }
                Log("browser closed");
                Post(() => { if (stack.Count > 0) Resume(stack[^1]); });
            });
        }
    }
}

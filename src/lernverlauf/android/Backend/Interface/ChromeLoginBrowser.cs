/*
 * Starts the login flow by opening the start URL in a Custom Tab and returns a task that stays
 * pending until OidcCallbackActivity raises its Callbacks event with the redirect URL.
 * MainActivity.isWaitForAuthCallback is set just before launch and cleared when that callback
 * arrives.
 */
using Android.App;
using Android.Content;
using AndroidX.Browser.CustomTabs;
using IdentityModel.OidcClient.Browser;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace lernverlauf.android.Backend.Interface
{
    class ChromeLoginBrowser : IBrowser
    {
        private readonly Activity _context;
        private readonly CustomTabsActivityManager _manager;

        public ChromeLoginBrowser(Activity context)
        {
            _context = context;
            _manager = new CustomTabsActivityManager(_context);
        }

        public Task<BrowserResult> InvokeAsync(BrowserOptions options)
        {
            Console.WriteLine("opening login browser");
            var task = new TaskCompletionSource<BrowserResult>();

            var builder = new CustomTabsIntent.Builder(_manager.Session)
                .SetShowTitle(true)
                .EnableUrlBarHiding();

            var intent = builder.Build();
            intent.Intent.AddFlags(ActivityFlags.NoHistory); // don't cache the login page (seems not to work)

            // Declared as null first so the lambda can refer to itself and unsubscribe, which
            // keeps a later login from completing this already finished task a second time.
            Action<string> callback = null;
            callback = (url) =>
            {
                MainActivity.isWaitForAuthCallback = false;
                OidcCallbackActivity.Callbacks -= callback;
                task.SetResult(
                    new BrowserResult()
                    {
                        Response = url == null ? "" : url,
                    }
                );
            };

            OidcCallbackActivity.Callbacks += callback;

            MainActivity.isWaitForAuthCallback = true;
            intent.LaunchUrl(_context, Android.Net.Uri.Parse(options.StartUrl));

            return task.Task;
        }

        public Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            return InvokeAsync(options);
        }
    }
}

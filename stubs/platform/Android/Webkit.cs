// Stand-in for the Android.Webkit part of the Android platform (WebView and its client): written
// here from the app's callers, not the real library. LoadUrl fetches the page over HTTP.
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.OS;
using StandIn;

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        private static readonly HttpClient Http = new HttpClient();
        private WebViewClient client;

        internal WebView(IBinder windowToken) : base(windowToken) { }

        /// <summary>
        /// Does nothing, unlike Android, where this lets a debugger attach to the app's WebViews.
        /// </summary>
        public static void SetWebContentsDebuggingEnabled(bool enabled) { }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        public void SetWebViewClient(WebViewClient client) { this.client = client; }

        /// <summary>
        /// Does nothing, unlike Android, where this brings back the saved back/forward history.
        /// </summary>
        public void RestoreState(Bundle inState) { }

        /// <summary>Fetches the page on a background task and logs status and title; a failed fetch
        /// goes to the WebViewClient's OnReceivedError on the main thread.</summary>
        public void LoadUrl(string url)
        {
            Url = url;
            // Nothing is rendered and no page-started or page-finished callback is raised, unlike
            // Android's WebView.
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await Http.GetAsync(url);
                    string body = await response.Content.ReadAsStringAsync();
                    Match title = Regex.Match(body, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    AndroidDevice.Log($"WebView {url}: HTTP {(int)response.StatusCode}, title '{WebUtility.HtmlDecode(title.Groups[1].Value).Trim()}'");
                }
                catch (Exception e)
                {
                    WebViewClient target = client ?? new WebViewClient();
                    AndroidDevice.Post(() => target.OnReceivedError(this, new WebResourceRequest(url), new WebResourceError(e.GetBaseException().Message)));
                }
            });
        }
    }

    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings() { }

        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public int TextZoom { get; set; } = 100;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            AndroidDevice.Log($"WebView {(request as WebResourceRequest)?.Url ?? view.Url}: error '{error?.Description}'");
        }
    }

    public interface IWebResourceRequest { }

    internal sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        internal readonly string Url;

        internal WebResourceRequest(string url) { Url = url; }
    }

    public class WebResourceError : Java.Lang.Object
    {
        internal readonly string Description;

        internal WebResourceError(string description) { Description = description; }
    }
}

/*
 * Checks the shared application process of the "app" collection, and one desktop start run inside
 * the test process itself. The first class reads the start log and fetches pages, bundles and
 * requests over HTTP. The second starts the webservice with a fresh storage folder and no
 * resources, then reads its log file.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>
    /// xUnit supplies the AppProcess through the constructor and shares it with the other classes
    /// of this collection, so these tests only read from it.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        private readonly AppProcess app;

        public StartTests(AppProcess app)
        {
            this.app = app;
        }

        [Fact]
        public void StartsLikeTheLauncher()
        {
            // Each message is awaited in turn, following the start from the splash screen through
            // the webservice to the loaded page. The WebView line's text is returned, so its
            // status can be checked.
            app.WaitForLog("SplashActivity created");
            app.WaitForLog("webservice listening on http://127.0.0.1:8001/");
            app.WaitForLog("MainActivity created");
            app.WaitForLog("page schueler.html loaded");
            Assert.Contains("HTTP 200", app.WaitForLog("WebView http://127.0.0.1:8001/html/schueler.html"));
            // An error line anywhere in the output so far fails the test, not only one written
            // after the waits.
            Assert.DoesNotContain(app.Output, line => line.Contains("[ERROR]") || line.Contains("error DatabaseServices"));
        }

        [Fact]
        public void ServesTheStartPage()
        {
            var page = app.Get("/html/schueler.html");
            // The js bundle is fetched on its own as well as checked for its reference in the
            // page, which shows that it is served and carries the list request.
            Assert.Contains("persistance/candidatelist", app.Get("/request/asset?type=js"));
            Assert.Contains("/request/asset?type=js", page);
            Assert.Contains("/request/asset?type=css", page);
        }

        [Fact]
        public void AnswersTheTestRequest()
        {
            Assert.Equal("Anfrage verarbeitet", app.Get("/request/test"));
        }

        [Fact]
        public void BuildsTheBundlesFromTheManifests()
        {
            var js = app.Get("/request/asset?type=js");
            var css = app.Get("/request/asset?type=css");
            Assert.Contains("var lernverlauf", js);
            Assert.Contains("#candidates", css);
            // The less request returns exactly the css bundle.
            Assert.Equal(css, app.Get("/request/asset?type=less"));
        }

        [Fact]
        public void RejectsUnknownRequestsAndFiles()
        {
            Assert.Equal(HttpStatusCode.NotFound, app.Http.GetAsync("/request/nothing/here").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, app.Http.GetAsync("/html/missing.html").Result.StatusCode);
        }
    }
}

namespace lernverlauf.tests
{
    /// <summary>The desktop start (StartupServices.InitializeBackend), in this process, on a port of its own.</summary>
    public class DesktopStartTests
    {
        [Fact]
        public void ADesktopStartWithoutItsResourcesStillStartsTheWebservice()
        {
            var folder = AppProcess.NewHome();
            System.IO.Directory.CreateDirectory(folder);
            var before = System.IO.Directory.GetCurrentDirectory();
            var storage = System.Environment.GetEnvironmentVariable("ANDROID_EXTERNAL_STORAGE");
            // Binding to port 0 lets the system pick a free port. Its number goes into the static
            // HttpPort, and the listener is stopped at once so that the webservice can bind the
            // port.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            protokoll.backend.Backend.Webservice.WebserviceHost.HttpPort = ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            // The environment variable and the working directory apply to the whole process. Their
            // earlier values are kept above and restored in the finally block, even if the start
            // throws.
            System.Environment.SetEnvironmentVariable("ANDROID_EXTERNAL_STORAGE", folder);
            try
            {
                // no lernverlauf.resources.dll in this folder: its loader logs the failed read of config.xml
                System.IO.Directory.SetCurrentDirectory(folder);
                // The type is looked up by name in the assembly of StartupServices and built with
                // non-public constructors allowed.
                var utilities = typeof(lernverlauf.core.Backend.Util.StartupServices).Assembly.GetType("pfep.android.Backend.Webservice.AndroidSystemUtilities");
                lernverlauf.core.Backend.Util.StartupServices.InitializeBackend((protokoll.backend.Backend.Webservice.ISystemUtilities)System.Activator.CreateInstance(utilities, true));
            }
            finally
            {
                System.IO.Directory.SetCurrentDirectory(before);
                System.Environment.SetEnvironmentVariable("ANDROID_EXTERNAL_STORAGE", storage);
            }
            // With no configuration read, the base url setting comes back as an empty string.
            Assert.Equal("", protokoll.backend.Backend.Util.ConfigurationServices.GetConfigSetting("baseurl"));
            // The log lies under Download in the storage folder set above and must name the port
            // picked for this run.
            var log = System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "Download", "obvovik_log.txt"));
            Assert.Contains("no config found", log);
            Assert.Contains("webservice listening on http://127.0.0.1:" + protokoll.backend.Backend.Webservice.WebserviceHost.HttpPort + "/", log);
        }
    }
}

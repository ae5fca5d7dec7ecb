/*
 * Checks the app's /request/utility endpoints: settings, trial notices, frontend logging, device
 * jobs and quitting. UtilityTests uses the shared app, while QuitTests starts an app of its own
 * per test, since a quit can end the process, and waits for "Backend initialized" before sending
 * requests. Answers are compared as raw text such as "true" or parsed as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>/request/utility/ on the shared app.</summary>
    [Collection("app")]
    public class UtilityTests
    {
        private readonly AppProcess app;

        public UtilityTests(AppProcess app)
        {
            this.app = app;
        }

        [Fact]
        public void SettingsAreThoseOfTheConfigFile()
        {
            var settings = JObject.Parse(app.Get("/request/utility/settings"));
            // The broadcast address from the config file is loopback, which the datagram tests in
            // TransferTests use.
            Assert.Equal("127.0.0.1", (string)settings["interface.broadcastaddress"]);
        }

        [Fact]
        public void TrialNoticesAreSavedAndListedNewestFirst()
        {
            // GUID suffixes keep both notices unique among earlier runs.
            var first = "Knopf " + Guid.NewGuid().ToString("N");
            var second = "Farbe " + Guid.NewGuid().ToString("N");
            Assert.Equal("true", app.Post("/request/utility/savetrialnotice", "area=schueler&notice=" + WebUtility.UrlEncode(first) + "&screenshot=abc"));
            // An empty screenshot value is still saved.
            Assert.Equal("true", app.Post("/request/utility/savetrialnotice", "area=schueler&notice=" + WebUtility.UrlEncode(second) + "&screenshot="));
            // no screenshot field: not saved
            Assert.Equal("false", app.Post("/request/utility/savetrialnotice", "area=schueler&notice=ohne"));

            var notices = JArray.Parse(app.Get("/request/utility/gettrialnotices"));
            // The list is newest first, so its first two entries are the notices just saved,
            // second before first; older notices from other runs come after.
            Assert.Equal(new[] { second, first }, notices.Take(2).Select(x => (string)x["Notice"]));
            // The newer notice also has the higher id.
            Assert.True((int)notices[0]["Id"] > (int)notices[1]["Id"]);
            Assert.True(DateTime.Now - (DateTime)notices[0]["Time"] < TimeSpan.FromMinutes(5));
            Assert.DoesNotContain(notices, x => (string)x["Notice"] == "ohne");
        }

        [Fact]
        public void LogsTheFrontendMessage()
        {
            var message = "hallo " + Guid.NewGuid().ToString("N");
            Assert.Equal("true", app.Get("/request/utility/logginginfomessage?msg=" + WebUtility.UrlEncode(message)));
            // The message is written to the log with the "### Frontend: " prefix.
            app.WaitForLog("### Frontend: " + message);
        }

        [Fact]
        public void AnswersTheDeviceJobs()
        {
            // int.Parse throws unless the answer is a plain number, which must lie from 0 to 100.
            var battery = int.Parse(app.Get("/request/utility/batterystate"));
            Assert.InRange(battery, 0, 100);
            Assert.Equal("true", app.Get("/request/utility/minimize"));
            Assert.Equal("true", app.Get("/request/utility/totray"));
            Assert.Equal("true", app.Get("/request/utility/fromtray"));
            // The screenshot answer is an empty JSON string: two quote characters.
            Assert.Equal("\"\"", app.Get("/request/utility/screenshot"));
            // An unknown action such as nothing answers 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, app.Send(HttpMethod.Get, "/request/utility/nothing").StatusCode);
        }
    }

    /// <summary>/request/utility/quit, each case on an app of its own started with its config.xml.</summary>
    [Collection("own app")]
    public class QuitTests
    {
        private static AppProcess StartWithConfig(string settings)
        {
            var app = AppProcess.StartWithSettings(settings);
            app.WaitForLog("Backend initialized");
            return app;
        }

        [Fact]
        public void QuitIsRefusedWhenCloseIsDisabled()
        {
            using var app = StartWithConfig("  <disableclose>true</disableclose>");
            // The settings report disableclose as the string "true".
            Assert.Equal("true", (string)JObject.Parse(app.Get("/request/utility/settings"))["disableclose"]);
            // The quit request gets 204, yet a second later the app is still running and still
            // answers /request/test.
            Assert.Equal(HttpStatusCode.NoContent, app.Send(HttpMethod.Get, "/request/utility/quit").StatusCode);
            Thread.Sleep(1000);
            Assert.False(app.HasExited);
            Assert.Equal("Anfrage verarbeitet", app.Get("/request/test"));
        }

        [Fact]
        public void QuitGoesThroughTheInterfaceWhenConfigured()
        {
            // closewithinterface comes before windowmode, which alone would keep the app open
            using var app = StartWithConfig("  <closewithinterface>true</closewithinterface>\n  <windowmode>true</windowmode>");
            // With closewithinterface, the app ends and its output shows that the quit went
            // through the interface.
            Assert.Equal(HttpStatusCode.NoContent, app.Send(HttpMethod.Get, "/request/utility/quit").StatusCode);
            Assert.True(app.Exits());
            Assert.Contains(app.Output, line => line.Contains("task removed: the app quits"));
        }

        [Fact]
        public void QuitEndsTheApp()
        {
            using var app = AppProcess.Start();
            // the app ends before it answers
            var error = Assert.Throws<AggregateException>(() => app.Send(HttpMethod.Get, "/request/utility/quit"));
            // Send reports the dropped connection as an AggregateException wrapping an
            // HttpRequestException.
            Assert.IsType<HttpRequestException>(error.InnerException);
            Assert.True(app.Exits());
        }
    }
}

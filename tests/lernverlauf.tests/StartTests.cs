using System.Linq;
using System.Net;
using Xunit;

namespace lernverlauf.tests
{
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
            app.WaitForLog("SplashActivity created");
            app.WaitForLog("webservice listening on http://127.0.0.1:8001/");
            app.WaitForLog("MainActivity created");
            app.WaitForLog("page schueler.html loaded");
            Assert.Contains("HTTP 200", app.WaitForLog("WebView http://127.0.0.1:8001/html/schueler.html"));
            Assert.DoesNotContain(app.Output, line => line.Contains("[ERROR]") || line.Contains("error DatabaseServices"));
        }

        [Fact]
        public void ServesTheStartPage()
        {
            var page = app.Get("/html/schueler.html");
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

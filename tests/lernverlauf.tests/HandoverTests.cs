/*
 * Starts the app with the vogel config through AppProcess, hands it a learner as JSON through
 * --data or through a file named by --data-uri, and checks the result through the app's HTTP
 * endpoints and its logged output. The helpers build the argument array, the learner JSON and the
 * exact log lines that WaitForLog must match. One test reuses a home folder across three starts,
 * so that each later start sees what the earlier one stored. The export tests wait on the other
 * app's log lines and then on the app's exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>
    /// The "vogel" profile (stubs/launcher/config/vogel.xml): the hand-over of a learner from the
    /// other app through the launch intent, the hand-back through the content provider
    /// (/request/interface/exportcallback) and quit; each case on an app of its own.
    /// </summary>
    [Collection("own app")]
    public class HandoverTests
    {
        /// <summary>
        /// Passing this package with --package makes the other app present; tests that leave it out
        /// expect "error calling export intent" instead of a received intent.
        /// </summary>
        private const string OtherApp = "com.vhv.android.fsmMobileOffice2";
        private const string Provider = "content://de.evvino.lernverlauf.android.InterfaceContentProvider";

        /// <summary>
        /// Puts the config pair in front of the caller's arguments: Vogel("--data", x) yields
        /// --config, the path to vogel.xml, --data, x.
        /// </summary>
        private static string[] Vogel(params string[] args)
        {
            return new[] { "--config", Path.Combine(AppProcess.RepositoryPath(), "stubs", "launcher", "config", "vogel.xml") }.Concat(args).ToArray();
        }

        /// <summary>
        /// The JSON is built by concatenation without escaping, so surName and classes must hold no
        /// quotes or backslashes; classes is stored as given, for example "B,B197".
        /// </summary>
        private static string Learner(int id, string surName, string classes = "B")
        {
            return "{\"Id\":" + id + ",\"PreName\":\"Lena\",\"SurName\":\"" + surName + "\",\"Birthday\":\"2006-05-04T00:00:00.000Z\",\"Classes\":\"" + classes + "\"}";
        }

        /// <summary>
        /// The whole line the app logs once the WebView has loaded the start page; WaitForLog
        /// matches it, so the query must be exact, and "" stands for a start without a learner.
        /// </summary>
        private static string StartPage(string query)
        {
            return "WebView http://127.0.0.1:8001/html/interface/schueler_vogel.html" + query + ": HTTP 200, title 'Lernverlauf - Schüler'";
        }

        /// <summary>The start page's query for a learner handed over: his id and the callback.</summary>
        private static string Callback(int id)
        {
            // Callback(4711) gives
            // "?candidateId=4711&callback=/request/interface/exportcallback%3Fid%3D4711"; the
            // callback's own ? and = are percent-encoded so that they stay inside the callback
            // parameter.
            return "?candidateId=" + id + "&callback=/request/interface/exportcallback%3Fid%3D" + id;
        }

        private static JArray Learners(AppProcess app)
        {
            // Reads the learners the app has stored, so the asserts check what was persisted, not
            // what was handed over.
            return JArray.Parse(app.Get("/request/persistance/candidatelist"));
        }

        [Fact]
        public void ImportsTheLearnerOfTheDataListAndOpensHisStartPage()
        {
            using var app = AppProcess.Start(Vogel("--data", "[" + Learner(4711, "Vogt", "B,B197") + "]"));
            // The list is read only after the start page with this learner's query has been
            // logged.
            app.WaitForLog(StartPage(Callback(4711)));
            var learner = Assert.Single(Learners(app));
            // Identifier holds the handed-over Id as a string; the stored record carries an Id of
            // its own.
            Assert.Equal("4711", (string)learner["Identifier"]);
            Assert.Equal("Vogt", (string)learner["SurName"]);
            Assert.Equal(new DateTime(2006, 5, 4), (DateTime)learner["Birthday"]);
            Assert.Equal("B,B197", (string)learner["Classes"]);
            // the page marks the learner and offers the callback
            var page = app.Get("/html/interface/schueler_vogel.html?candidateId=4711");
            Assert.Contains("lernverlauf.showCandidates(", page);
            Assert.Contains("lernverlauf.callbackButton(document.getElementById('callback'))", page);
            Assert.Contains("callbackButton: function", app.Get("/request/asset?type=js"));
        }

        [Fact]
        public void ImportsTheLearnerOfTheFileTheIntentDataNamesInsteadOfTheList()
        {
            var file = Path.Combine(Path.GetTempPath(), "lernverlauf-learner-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, Learner(815, "Fink"));
            try
            {
                // Both a list and a file are given; Single shows that only the file's learner 815
                // is imported and that 4711 from the list is not.
                using var app = AppProcess.Start(Vogel("--data", "[" + Learner(4711, "Vogt") + "]", "--data-uri", "file://" + file));
                app.WaitForLog(StartPage(Callback(815)));
                var learner = Assert.Single(Learners(app));
                Assert.Equal("815", (string)learner["Identifier"]);
                Assert.Equal("Fink", (string)learner["SurName"]);
            }
            finally
            {
                // The temp file is removed even when an assert fails.
                File.Delete(file);
            }
        }

        [Fact]
        public void AKnownLearnerIsUpdatedAndDataThatIsNoLearnerImportsNothing()
        {
            // All three starts share this home, so the second and third see the learner stored by
            // the first.
            var home = AppProcess.NewHome();
            try
            {
                // Each app is disposed at the end of its block, before the next one starts in the
                // same home.
                using (var app = AppProcess.StartIn(home, Vogel("--data", "[" + Learner(4711, "Vogt") + "]")))
                {
                    Assert.Equal("Vogt", (string)Assert.Single(Learners(app))["SurName"]);
                }
                // The same Id with a new surname and class B197: Single proves an update rather
                // than a second learner.
                using (var app = AppProcess.StartIn(home, Vogel("--data", "[" + Learner(4711, "Vogel", "B197") + "]")))
                {
                    app.WaitForLog(StartPage(Callback(4711)));
                    var learner = Assert.Single(Learners(app));
                    Assert.Equal("Vogel", (string)learner["SurName"]);
                    Assert.Equal(18, (int)learner["ExaminationClassId"]);
                }
                // Data that is no JSON list is logged, the start page opens with an empty query,
                // no line carries a candidateId, and the one stored learner stays.
                using (var app = AppProcess.StartIn(home, Vogel("--data", "kein Schüler")))
                {
                    app.WaitForLog("starting with intent data kein Schüler");
                    app.WaitForLog(StartPage(""));
                    Assert.DoesNotContain(app.Output, line => line.Contains("candidateId="));
                    Assert.Single(Learners(app));
                }
            }
            finally
            {
                // Recursive, since the app has written files into the home.
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void ExportCallbackHandsTheLearnersExportToTheOtherApp()
        {
            using var app = AppProcess.Start(Vogel("--package", OtherApp, "--data", "[" + Learner(4711, "Vogt", "B,B197") + "]"));
            // The stored record's Id, not 4711, is what load and store take; exportcallback takes
            // the handed-over 4711.
            var id = (int)Assert.Single(Learners(app))["Id"];
            // The load of class B comes before the store, and the store answers "true".
            app.Get("/request/persistance/load?candidateId=" + id + "&examinationClass=B");
            Assert.Equal("true", app.Post("/request/persistance/store", "candidateId=" + id + "&dataField=executed&dataKey=fahraufgabe&dataId=1&TaskId=1"));

            // The callback answers at once with a JSON string message; the hand-over itself is
            // then followed through the log.
            Assert.Equal("\"Bitte wählen Sie einen Schüler im Fahrschul-Manager aus.\"", app.Get("/request/interface/exportcallback?id=4711"));
            app.WaitForLog(OtherApp + " received intent: action ACTION_SEND, type text/json, extras EXTRA_STREAM=de.evvino.lernverlauf.android.InterfaceContentProvider, DataId=4711");
            // WaitForLog returns the matched line; the export JSON is the text after "data '",
            // which is 6 characters long, without the closing quote.
            var line = app.WaitForLog(OtherApp + " read " + Provider + ": data '");
            var export = JObject.Parse(line.Substring(line.IndexOf("data '") + 6).TrimEnd('\''));
            Assert.Equal("4711", (string)export["Identifier"]);
            Assert.Equal("Vogt", (string)export["SurName"]);
            // the learner's data of his class B
            Assert.Equal(5, (int)export["ExaminationClassId"]);
            Assert.Equal("B,B197", (string)export["Classes"]);
            Assert.Equal(1, (int)Assert.Single(export["Data"]["fahraufgabe"]["dokumentation"])["DataId"]);
            Assert.Single(export["DrivingLessons"]);
            Assert.Equal(new[] { "Prüfungsvorbereitung", "Besondere Ausbildungsfahrten", "Fahraufgaben", "Basisausbildung", "Grundfahraufgaben" }, export["EducationAreas"].Select(a => (string)a["Name"]));
            Assert.Contains(JObject.Parse((string)export["SerializedData"])["schueler_klassen"], row => (string)row["klasse_id"] == "18");
            // the app hands over and ends
            app.WaitForLog("intent call finished");
            Assert.True(app.Exits());
        }

        [Fact]
        public void ExportCallbackWithoutTheOtherAppOrForAnUnknownLearnerOnlyLogs()
        {
            using var app = AppProcess.Start(Vogel("--data", "[" + Learner(4711, "Vogt") + "]"));
            // an unknown learner: nothing is handed over, the app stays
            Assert.Equal("\"Bitte wählen Sie einen Schüler im Fahrschul-Manager aus.\"", app.Get("/request/interface/exportcallback?id=999"));
            app.WaitForLog("error calling intent");
            Assert.Equal("Anfrage verarbeitet", app.Get("/request/test"));
            // no other app installed: the intent can't be made, the app still ends
            Assert.Equal("\"Bitte wählen Sie einen Schüler im Fahrschul-Manager aus.\"", app.Get("/request/interface/exportcallback?id=4711"));
            app.WaitForLog("error calling export intent");
            app.WaitForLog("intent call finished");
            Assert.True(app.Exits());
            Assert.DoesNotContain(app.Output, l => l.Contains("received intent"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QuitTellsTheOtherAppAndEnds(bool installed)
        {
            using var app = AppProcess.Start(installed ? Vogel("--package", OtherApp) : Vogel());
            // the app ends before it answers
            Assert.Throws<AggregateException>(() => app.Send(HttpMethod.Get, "/request/utility/quit"));
            Assert.True(app.Exits());
            if (installed)
            {
                // The quit hand-over carries "quit" as both DataId and provider data, in place of
                // a learner.
                Assert.Contains(app.Output, l => l.Contains(OtherApp + " received intent: action ACTION_SEND, type text/json, extras EXTRA_STREAM=de.evvino.lernverlauf.android.InterfaceContentProvider, DataId=quit"));
                Assert.Contains(app.Output, l => l.Contains(OtherApp + " read " + Provider + ": data 'quit'"));
            }
            else
            {
                Assert.Contains(app.Output, l => l.Contains("error calling export intent"));
            }
        }
    }
}

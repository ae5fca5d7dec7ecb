/*
 * Checks the PDFs the app generates and the day reports its export carries, all through HTTP calls
 * to a running app. Each test builds a learner through the persistance endpoints (candidate,
 * entries, closed lessons and levels), has /request/document/<job> generate a document, then
 * fetches it with showdocument and checks its page count and text. Because showdocument returns
 * whatever was generated last, each generate call must come right before its fetch. DocumentTests
 * share one app, so their learners carry unique surnames and any setting they change is put back.
 * DocumentStoreTests start an app of their own per test and reuse the static helpers here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>
    /// The PDF documents of /request/document/ (generated, then fetched with showdocument) and the
    /// day reports of /request/service/export, for learners whose data came through the
    /// persistance jobs. Each PDF is opened with the iTextSharp port and read with pdftotext.
    /// </summary>
    [Collection("app")]
    public class DocumentTests
    {
        /// <summary>
        /// The app from the "app" collection fixture, shared by every test in the class. Learners
        /// and settings from earlier tests are still in it.
        /// </summary>
        private readonly AppProcess app;

        public DocumentTests(AppProcess app)
        {
            this.app = app;
        }

        /// <summary>A PDF's page count (by the port's PdfReader) and its text (by pdftotext, in its layout), with whitespace runs as one space.</summary>
        internal static (int Pages, string Text) Read(byte[] pdf)
        {
            // Checks the "%PDF" signature first, so an error page or empty reply fails with "not a
            // PDF" rather than a parser exception.
            Assert.True(pdf.Length > 4 && pdf[0] == '%' && pdf[1] == 'P' && pdf[2] == 'D' && pdf[3] == 'F', "not a PDF");
            // Only the page count is taken from PdfReader. It is closed before the file goes to
            // pdftotext.
            var reader = new PdfReader(pdf);
            var pages = reader.NumberOfPages;
            reader.Close();
            // pdftotext reads a file, so the bytes go to a temp file, which the finally block
            // deletes even when the tool fails.
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, pdf);
                // "-layout" keeps the page's columns, and "-" sends the text to standard output.
                var info = new ProcessStartInfo("pdftotext") { RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add("-layout");
                info.ArgumentList.Add(file);
                info.ArgumentList.Add("-");
                using var process = Process.Start(info);
                // Reading all of standard output before WaitForExit stops the child from blocking
                // on a full pipe buffer.
                var text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Collapsing whitespace runs lets assertions use single spaces. For example,
                // "Übungsfahrt: 1 x 45min" still matches when pdftotext leaves several spaces or a
                // line break between its parts.
                return (pages, Regex.Replace(text, @"\s+", " "));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>Generates a document, then fetches it with showdocument.</summary>
        internal static (int Pages, string Text) Document(AppProcess app, string query)
        {
            // The generating call answers only "true". The PDF itself comes from the showdocument
            // call that follows, which must get an application/pdf content type.
            Assert.Equal("true", app.Get("/request/document/" + query));
            var response = app.Send(HttpMethod.Get, "/request/document/showdocument");
            Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
            return Read(response.Content.ReadAsByteArrayAsync().Result);
        }

        /// <summary>
        /// Checks each part separately, and the failure message shows the whole text.
        /// </summary>
        internal static void AssertContains(string text, params string[] parts)
        {
            foreach (var part in parts)
            {
                Assert.True(text.Contains(part), "'" + part + "' not in: " + text);
            }
        }

        /// <summary>Makes a learner and opens a lesson in the first of its classes.</summary>
        internal static int NewLearner(AppProcess app, out string name, string classes = "B")
        {
            // Twelve GUID hex characters make the surname unique in the shared app, so Single
            // finds just this learner. The birthday 2006-02-03 is the "03.02.2006" the reports are
            // checked for.
            var surname = "D" + Guid.NewGuid().ToString("N").Substring(0, 12);
            name = "Lena " + surname;
            Assert.Equal("true", app.Post("/request/persistance/storecandidate", "PreName=Lena&SurName=" + surname + "&Birthday=2006-02-03&Classes=" + classes));
            var id = (int)JArray.Parse(app.Get("/request/persistance/candidatelist")).Single(c => (string)c["SurName"] == surname)["Id"];
            // Opens a lesson in the first class of the comma-separated list. For example, "B197,B"
            // opens it in B197 and "B,B197" in B.
            app.Get("/request/persistance/load?candidateId=" + id + "&examinationClass=" + classes.Split(',')[0]);
            return id;
        }

        internal static void Store(AppProcess app, int id, string method, params string[] fields)
        {
            foreach (var field in fields)
            {
                var reply = app.Post("/request/persistance/" + method, "candidateId=" + id + "&" + field);
                // Some store methods answer "true" and others a positive number. && binds tighter
                // than ||, so a reply passes if it is "true" or parses to an integer above zero.
                Assert.True(reply == "true" || int.TryParse(reply, out var n) && n > 0, field + ": " + reply);
            }
        }

        internal static void CloseLesson(AppProcess app, int id, string examinationClass, string fields = "")
        {
            // Closes the open lesson with empty signatures and a fixed date. The extra fields must
            // begin with "&", e.g. "&uebung=1&uebungzeitvon=10:00&uebungdauer=45".
            Assert.Equal("true", app.Post("/request/persistance/closesession", "id=" + id + "&examinationClass=" + examinationClass + "&erinnerung=&unterschriftschueler=&unterschriftlehrer=&datum=2025-03-02" + fields));
        }

        internal static JArray Sessions(AppProcess app, int id)
        {
            return (JArray)JObject.Parse(app.Get("/request/persistance/candidate?candidateId=" + id))["Sessions"];
        }

        /// <summary>The exported learner, found among those updated since its first lesson began.</summary>
        internal static JToken Exported(AppProcess app, int id, string more = "")
        {
            // Uses the first lesson's start time, cut to seconds, as lastupdate so the export
            // includes this learner. The extra query, such as "&createsessiondocuments=1", is
            // appended as given.
            var since = ((DateTime)Sessions(app, id)[0]["StartTime"]).ToString("yyyy-MM-ddTHH:mm:ss");
            return JArray.Parse(app.Get("/request/service/export?lastupdate=" + since + more)).Single(c => (int)c["Id"] == id);
        }

        [Fact]
        public void MergesSeveralDocumentsIntoOne()
        {
            // Generates a day report and the manual one after the other, taking each with
            // showdocument before the next generation replaces it.
            var id = NewLearner(app, out var name);
            CloseLesson(app, id, "B");
            Assert.Equal("true", app.Get("/request/document/dayreport?candidateId=" + id + "&sessionId=-1"));
            var report = app.Send(HttpMethod.Get, "/request/document/showdocument").Content.ReadAsByteArrayAsync().Result;
            Assert.Equal("true", app.Get("/request/document/manual"));
            var manual = app.Send(HttpMethod.Get, "/request/document/showdocument").Content.ReadAsByteArrayAsync().Result;

            // Calls MergePdfs directly in the test process, not through the app.
            var merged = Read(lernverlauf.core.Backend.Document.DocumentServices.MergePdfs(new System.Collections.Generic.List<byte[]> { report, manual, report }));
            // The report appears twice, so its pages count double. The "+ 1" expects the manual to
            // be a single page.
            Assert.Equal(2 * Read(report).Pages + 1, merged.Pages);
            AssertContains(merged.Text, name, "Begleitheft");
            // one document comes back as it is, none as an empty one
            Assert.Equal(manual, lernverlauf.core.Backend.Document.DocumentServices.MergePdfs(new System.Collections.Generic.List<byte[]> { manual }));
            Assert.Empty(lernverlauf.core.Backend.Document.DocumentServices.MergePdfs(new System.Collections.Generic.List<byte[]>()));
        }

        [Fact]
        public void DayReportShowsTheLessonWithItsEntries()
        {
            var id = NewLearner(app, out var name);
            // Four entries of the open lesson: executed tasks of three kinds and an examiner end
            // rating. Each later shows in the day report as a "1x" line or an assessment line.
            Store(app, id, "store", "dataField=executed&dataKey=fahraufgabe&dataId=1&TaskId=1", "dataField=executed&dataKey=grundfahraufgabe&dataId=1&AreaId=1",
                "dataField=executed&dataKey=fahrtechnischevorbereitung&dataId=1", "dataField=examinerendrating&dataKey=fahraufgabe&value=1");
            CloseLesson(app, id, "B", "&uebung=1&uebungzeitvon=10:00&uebungdauer=45");
            // Single also checks that closing the lesson left exactly one session for this
            // learner.
            var session = Sessions(app, id).Single();
            // The session's own Id picks the lesson. The header's hours are then compared with its
            // StartTime and EndTime as the app stored them.
            var report = Document(app, "dayreport?candidateId=" + id + "&sessionId=" + session["Id"]);
            // the header gives the lesson's day and hours
            AssertContains(report.Text, name, "03.02.2006", "Tagesübersicht Klasse B",
                ((DateTime)session["StartTime"]).ToString("HH:mm") + " - " + ((DateTime)session["EndTime"]).ToString("HH:mm") + " Uhr",
                "Übungsfahrt: 1 x 45min", "1x Reifen und Beleuchtung prüfen", "1x Rechts vor links", "1x Rückwärts in eine Parklücke einparken",
                "1 x Beurteilung 'Fahraufgaben und Grundfahraufgaben'", "Unterschrift " + name + " (Fahrschüler)", "Seite 1 von " + report.Pages);
        }

        [Fact]
        public void DayReportOfTheLastLessonNamesItsExaminer()
        {
            // The current examiner setting is global in the shared app. It is saved here and
            // written back in the finally block, so later tests see the examiner they had before.
            var before = (string)JToken.Parse(app.Get("/request/persistance/loadsetting?key=currentexaminer"));
            var surname = "F" + Guid.NewGuid().ToString("N").Substring(0, 8);
            app.Post("/request/persistance/storeexaminer", "PreName=Karl&SurName=" + surname + "&Number=F-1");
            // The examiner's unique surname finds its Id in the examiner list.
            var examinerId = (int)JArray.Parse(app.Get("/request/persistance/examinerlist")).Single(x => (string)x["SurName"] == surname)["Id"];
            try
            {
                // Made current before NewLearner opens the lesson, so the lesson takes this
                // examiner.
                app.Post("/request/persistance/storesetting", "key=currentexaminer&value=" + examinerId);
                var id = NewLearner(app, out _);
                CloseLesson(app, id, "B");
                // sessionId -1 takes the learner's last lesson, with the examiner of that lesson
                AssertContains(Document(app, "dayreport?candidateId=" + id + "&sessionId=-1").Text, "Unterschrift Karl " + surname + " (Fahrlehrer)");
            }
            finally
            {
                app.Post("/request/persistance/storesetting", "key=currentexaminer&value=" + WebUtility.UrlEncode(before));
            }
        }

        [Theory]
        [InlineData("overview")]
        [InlineData("shortoverview")]
        public void OverviewSumsUpTheLessonsOfTheClass(string job)
        {
            // The learner has classes B and B197, and the lesson opens in B. The overview of B
            // must not pick up B197's parts.
            var id = NewLearner(app, out var name, "B,B197");
            Store(app, id, "store", "dataField=successful&dataKey=ausbildungsfahrt&dataId=1&DriveId=1");
            // One practice drive of 45 minutes and one night drive of 90 minutes. They give the "1
            // Übungsfahrt" and "1 Nachtfahrt" lines, while the motorway line still appears with a
            // count of 0.
            CloseLesson(app, id, "B", "&uebung=1&uebungzeitvon=10:00&uebungdauer=45&nacht=1&nachtzeitvon=20:00&nachtdauer=90");
            var overview = Document(app, job + "?candidateId=" + id + "&examinationClass=B");
            // Both overview jobs are expected to give the same three pages for this data.
            Assert.Equal(3, overview.Pages);
            AssertContains(overview.Text, name, "03.02.2006", "Gesamtübersicht Klasse B", "1 Übungsfahrt: 1 x 45 min", "1 Nachtfahrt: 1 x 90 min", "0 Autobahnfahrten:",
                "Basisausbildung", "Vor der Fahrt", "Kreuzungen und Einmündungen", "Einparken", "Überland", "Beurteilung 'Überland'", "Prüfungsreifefeststellung", "Seite 3 von 3");
            // one driving task and one basic driving task area leave the assessment's caption on a row of its own
            AssertContains(overview.Text, "Beurteilung 'Fahraufgaben und Grundfahraufgaben'");
            // the PDF ends with its trailer, with nothing after it
            var pdf = app.Send(HttpMethod.Get, "/request/document/showdocument").Content.ReadAsByteArrayAsync().Result;
            Assert.EndsWith("%%EOF", System.Text.Encoding.ASCII.GetString(pdf).TrimEnd());
            // the gearbox test drive is a part of the B197 overview only
            Assert.DoesNotContain("Testfahrt Schaltgetriebe", overview.Text);
            // without the cacheoverview setting nothing is cached for the export
            Assert.Equal("", (string)Exported(app, id)["OverviewDocument"]);
        }

        /// <summary>
        /// Each row gives the level's dataKey, an extra area field (DriveId for ausbildungsfahrt,
        /// else none), a cell's id with its value, the end rating, and '|'-separated texts the
        /// report must contain.
        /// </summary>
        [Theory]
        [InlineData("fahraufgabe", "", "1:1:1:1&value=2", "1", "Fahraufgaben und Grundfahraufgaben: Lernstandsbeurteilung vom|Kreuzungen und Einmündungen|Verkehrsbeobachtung: Querverkehr zu spät beobachtet (2x)|Fahrlehrer: Aufgaben werden beherrscht")]
        [InlineData("ausbildungsfahrt", "&DriveId=1", "1:2:1:1&value=3", "1", "Überland: Lernstandsbeurteilung vom|Fahren auf Landstraßen|Fahrzeugpositionierung: Zu schnell in die Kurve gefahren (3x)|Fahrlehrer: Aufgaben werden beherrscht")]
        [InlineData("basisausbildungaufgabe", "", "1:1:1:1&value=1", "2", "Basisausbildung: Lernstandsbeurteilung vom|Anfahren und Anhalten|Verkehrsbeobachtung: Schulterblick beim Anfahren vergessen|Fahrlehrer: Aufgaben wiederholen")]
        [InlineData("pruefungsvorbereitung", "", "1:4:1:1&value=1", "1", "Prüfungsreifefeststellung vom|Fahrstreifenwechsel|Kommunikation: Fahrtrichtungsanzeiger nicht gesetzt|Fahrlehrer: Prüfungsreife vorhanden")]
        public void EducationLevelReportShowsTheClosedLevel(string dataKey, string area, string cell, string rating, string expected)
        {
            var id = NewLearner(app, out var name);
            // Fills one cell, the preparation rating, column 2 and the examiner's end rating of
            // the level. Each call carries the area field.
            Store(app, id, "store", "dataField=cell&dataKey=" + dataKey + "&dataId=" + cell + area, "dataField=ratingpreparation&dataKey=" + dataKey + "&dataId=1&value=2" + area,
                "dataField=column:2&dataKey=" + dataKey + "&dataId=1&value=3" + area, "dataField=examinerendrating&dataKey=" + dataKey + "&value=" + rating + area);
            // Closing the level moves it into the history, where educationlevelhistory lists it.
            Store(app, id, "closeeducationlevel", "examinationClassId=5&dataKey=" + dataKey + area);
            // The history of class B is keyed by dataKey. Single expects exactly one closed level,
            // whose Id selects the report.
            var level = JObject.Parse(app.Get("/request/persistance/educationlevelhistory?candidateId=" + id + "&examinationClass=B"))[dataKey].Single();
            var report = Document(app, "educationlevel?dataKey=" + dataKey + "&candidateId=" + id + "&educationLevelId=" + level["Id"]);
            // Adds the parts every row's report shares to the row's own texts. These include the
            // learner, the birthday, the technical preparation line and the single page.
            AssertContains(report.Text, expected.Split('|').Concat(new[] { name, "03.02.2006", "Fahrtechnische Vorbereitung Reifen und Beleuchtung prüfen", "Bewertung durch Fahrlehrer", "Seite 1 von 1" }).ToArray());
        }

        [Fact]
        public void TestDriveReportShowsTheGearboxTestDrive()
        {
            // The lesson opens in B197, the first listed class, because the gearbox test drive
            // belongs to that class.
            var id = NewLearner(app, out var name, "B197,B");
            Store(app, id, "store", "dataField=ratingpreparation&dataKey=testfahrtgetriebe&dataId=1&value=2", "dataField=ratingfinish&dataKey=testfahrtgetriebe&dataId=1&value=3",
                "dataField=cell&dataKey=testfahrtgetriebe&dataId=1:5:1:1&value=2",
                "dataField=endrating&dataKey=testfahrtgetriebe&value=&RatingId=1&Date=02.03.2025&StartTime=10:00&EndTime=10:45&IsIgo=1&SignatureExaminer=&SignatureCandidate=");
            // The level is closed before the lesson, so the B197 day report and overview that
            // follow include the test drive.
            Store(app, id, "closeeducationlevel", "examinationClassId=18&dataKey=testfahrtgetriebe");
            CloseLesson(app, id, "B197", "&ueberland=1&ueberlandzeitvon=11:00&ueberlanddauer=90");
            // The closed test drive's Id selects the testdrivetransmission report.
            var drive = JObject.Parse(app.Get("/request/persistance/educationlevelhistory?candidateId=" + id + "&examinationClass=B197"))["testfahrtgetriebe"].Single();
            AssertContains(Document(app, "testdrivetransmission?candidateId=" + id + "&driveId=" + drive["Id"]).Text, name, "03.02.2006", "Testfahrt Schaltgetriebe",
                "Datum: 02.03.2025", "Uhrzeit: 10:00 - 10:45 Uhr", "Dauer: 45 Min.", "Strecke: i.g.O.", "Reifen und Beleuchtung prüfen", "Fahrzeug abstellen und sichern",
                "Anfahren und Schalten", "Fahrzeugbedienung/umweltbewusste Fahrweise: Motor abgewürgt (2x)", "zu führen: Ja", "Unterschrift " + name + " (Fahrschüler)");
            // the B197 lesson's day report and overview carry the test drive too
            AssertContains(Document(app, "dayreport?candidateId=" + id + "&sessionId=-1").Text, "Tagesübersicht Klasse B197", "Überlandfahrt: 1 x 90min", "1 x Beurteilung 'Testfahrt Schaltgetriebe'");
            AssertContains(Document(app, "overview?candidateId=" + id + "&examinationClass=B197").Text, "Gesamtübersicht Klasse B197", "1 Überlandfahrt: 1 x 90 min", "Testfahrt Schaltgetriebe");
        }

        [Fact]
        public void ExportCarriesEachLessonsDayReport()
        {
            var id = NewLearner(app, out var name);
            Store(app, id, "store", "dataField=executed&dataKey=fahraufgabe&dataId=1&TaskId=1");
            CloseLesson(app, id, "B", "&uebung=1&uebungzeitvon=10:00&uebungdauer=45");
            // Loading the learner again opens a second lesson in B, and its entries and rural
            // drive are stored on it.
            app.Get("/request/persistance/load?candidateId=" + id + "&examinationClass=B");
            Store(app, id, "store", "dataField=successful&dataKey=ausbildungsfahrt&dataId=1&DriveId=1");
            CloseLesson(app, id, "B", "&ueberland=1&ueberlandzeitvon=11:00&ueberlanddauer=90");
            // Without createsessiondocuments the export leaves SessionDocument null.
            Assert.Equal(JTokenType.Null, Exported(app, id)["Sessions"][0]["SessionDocument"].Type);
            // With the option, each session carries its day report as Base64. The sessions come in
            // lesson order, so the first holds the practice drive and the second the rural drive.
            var sessions = Exported(app, id, "&createsessiondocuments=1")["Sessions"];
            Assert.Equal(2, sessions.Count());
            AssertContains(Read(Convert.FromBase64String((string)sessions[0]["SessionDocument"])).Text, name, "Übungsfahrt: 1 x 45min", "1x Rechts vor links");
            AssertContains(Read(Convert.FromBase64String((string)sessions[1]["SessionDocument"])).Text, name, "Überlandfahrt: 1 x 90min", "Überland 1x Kurven");
        }
    }

    /// <summary>The rules of showdocument and of the overview cache, each in an app of its own.</summary>
    [Collection("own app")]
    public class DocumentStoreTests
    {
        /// <summary>
        /// Checks for 200 even when no document exists, because that case answers with an empty
        /// body rather than an error.
        /// </summary>
        private static byte[] Shown(AppProcess app)
        {
            var response = app.Send(HttpMethod.Get, "/request/document/showdocument");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        [Fact]
        public void ShowDocumentAnswersTheLastGeneratedDocument()
        {
            // A fresh app, so showdocument has nothing generated yet and must answer an empty
            // body.
            using var app = AppProcess.Start();
            Assert.Empty(Shown(app));
            // the manual is the bundled begleitheft.pdf as it is
            Assert.Equal("true", app.Get("/request/document/manual"));
            // Compares the reply byte for byte with the bundled file.
            var manual = File.ReadAllBytes(Path.Combine(AppProcess.RepositoryPath(), "src", "lernverlauf", "android", "Assets", "Frontend", "pdf", "begleitheft.pdf"));
            Assert.Equal(manual, Shown(app));
            DocumentTests.AssertContains(DocumentTests.Read(manual).Text, "Begleitheft");
            // an unknown method and a failed generation leave the last document in place
            Assert.Equal("true", app.Get("/request/document/nothing"));
            var id = DocumentTests.NewLearner(app, out _);
            // Session 999 does not exist for this learner, so generation fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, app.Send(HttpMethod.Get, "/request/document/dayreport?candidateId=" + id + "&sessionId=999").StatusCode);
            Assert.Equal(manual, Shown(app));
            // a level closed without an end rating gives no document, and an empty reply
            DocumentTests.Store(app, id, "store", "dataField=cell&dataKey=fahraufgabe&dataId=1:1:1:1&value=1");
            DocumentTests.Store(app, id, "closeeducationlevel", "examinationClassId=5&dataKey=fahraufgabe");
            var level = JObject.Parse(app.Get("/request/persistance/educationlevelhistory?candidateId=" + id + "&examinationClass=B"))["fahraufgabe"].Single();
            // Generation still answers "true", yet the document it leaves is empty and replaces
            // the manual.
            Assert.Equal("true", app.Get("/request/document/educationlevel?dataKey=fahraufgabe&candidateId=" + id + "&educationLevelId=" + level["Id"]));
            Assert.Empty(Shown(app));
        }

        [Fact]
        public void OverviewIsCachedForTheExportWithTheCacheSetting()
        {
            {
                // The inner block disposes this app, with its setting, when the block ends.
                using var app = AppProcess.StartWithSettings("<cacheoverview>true</cacheoverview>");
                var id = DocumentTests.NewLearner(app, out var name, "B,B197");
                DocumentTests.Store(app, id, "store", "dataField=executed&dataKey=fahraufgabe&dataId=1&TaskId=1");
                // closing a lesson caches the overview of its class
                DocumentTests.CloseLesson(app, id, "B", "&uebung=1&uebungzeitvon=10:00&uebungdauer=45");
                // With cacheoverview on, closing the B lesson alone filled OverviewDocument.
                var cached = (string)DocumentTests.Exported(app, id)["OverviewDocument"];
                // The trailing space in "Klasse B " keeps a B197 title from matching.
                DocumentTests.AssertContains(DocumentTests.Read(Convert.FromBase64String(cached)).Text, name, "Gesamtübersicht Klasse B ", "1 Übungsfahrt: 1 x 45 min");
                // the overview job caches what it generates; the short overview caches nothing
                Assert.Equal("true", app.Get("/request/document/overview?candidateId=" + id + "&examinationClass=B197"));
                // The cache must equal the generated B197 overview byte for byte. This shows that
                // the overview job replaced the cached B overview.
                var overview = Convert.ToBase64String(Shown(app));
                Assert.Equal(overview, (string)DocumentTests.Exported(app, id)["OverviewDocument"]);
                DocumentTests.AssertContains(DocumentTests.Read(Convert.FromBase64String(overview)).Text, "Gesamtübersicht Klasse B197");
                // Generates and fetches a short overview. The cache afterwards still holds the
                // B197 overview.
                DocumentTests.Document(app, "shortoverview?candidateId=" + id + "&examinationClass=B");
                Assert.Equal(overview, (string)DocumentTests.Exported(app, id)["OverviewDocument"]);
            }
        }
    }
}

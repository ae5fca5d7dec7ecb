/*
 * Runs the app's learner-data jobs end to end against one running app process that xUnit shares
 * across the "app" collection. Each test creates its own learners, examiners, settings or own
 * elements through the same jobs it checks. Unique suffixes keep those rows from colliding with
 * other tests' rows, and each test reads them back as JSON and removes them again. Json, Post and
 * AssertFails wrap the HTTP calls, and Content fetches frontend data for a learner. The content
 * cache lives in the shared process, so tests that add or change elements end with ResetContent,
 * and later tests then see fresh content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lernverlauf.tests
{
    /// <summary>
    /// The learner-data jobs of /request/persistance/ (learners, examiners, settings, own content
    /// elements) and /request/frontenddata, on learners and elements made through the jobs.
    /// </summary>
    [Collection("app")]
    public class PersistanceTests
    {
        /// <summary>
        /// Prefix of every persistence job; Post appends the job name to it, and GET paths are
        /// built by concatenating it with the job and query.
        /// </summary>
        private const string P = "/request/persistance/";
        /// <summary>
        /// One app for the whole collection, so whatever a test stores stays visible to later tests
        /// unless the test deletes it.
        /// </summary>
        private readonly AppProcess app;

        /// <summary>
        /// xUnit hands in the collection's single AppProcess; this class neither starts nor stops
        /// it.
        /// </summary>
        public PersistanceTests(AppProcess app)
        {
            this.app = app;
        }

        [Fact]
        public void CandidateListListsTheStoredLearnersBySurname()
        {
            // The "Zz" prefix sorts after "Aa", so this learner is stored first but must be listed
            // after the other one; the extra fields give it a birthday and two classes.
            var later = StoreCandidate(Unique("Zz"), "&Birthday=2005-03-04&Classes=B,B197");
            var earlier = StoreCandidate(Unique("Aa"));
            // ToList is needed so IndexOf can compare the positions of the two entries.
            var list = Json(P + "candidatelist").ToList();
            var entry = list.Single(c => (int)c["Id"] == later);
            Assert.True(list.IndexOf(list.Single(c => (int)c["Id"] == earlier)) < list.IndexOf(entry));
            Assert.Equal(new DateTime(2005, 3, 4), (DateTime)entry["Birthday"]);
            Assert.Equal("B,B197", (string)entry["Classes"]);
            // A learner stored with classes "B,B197" reports examination class id 5, while a
            // learner of B197 alone reports 18 in the next test.
            Assert.Equal(5, (int)entry["ExaminationClassId"]);
            Assert.False((bool)entry["IsFinished"]);
            // A freshly stored learner has no sessions; a session only appears after the load job,
            // as DeleteCandidateRemovesTheLearnerWithItsRows shows.
            Assert.Empty(entry["Sessions"]);
            // Both learners are removed so the shared database holds no rows of this test; each
            // delete must answer true.
            DeleteCandidates(later, earlier);
        }

        [Fact]
        public void CandidateLoadsOneLearnerOrNull()
        {
            var surName = Unique("Einzeln");
            var id = StoreCandidate(surName, "&Classes=B197");
            var candidate = Json(P + "candidate?candidateId=" + id);
            Assert.Equal(surName, (string)candidate["SurName"]);
            Assert.Equal("B197", (string)candidate["ExaminationClass"]);
            Assert.Equal(18, (int)candidate["ExaminationClassId"]);
            // An id 1000 above the new one is taken to match no learner; the job then answers JSON
            // null instead of failing.
            Assert.Equal(JTokenType.Null, Json(P + "candidate?candidateId=" + (id + 1000)).Type);
            // Without candidateId the job answers 500, and its body names the missing parameter.
            AssertFails(P + "candidate", "candidateId");
            // An unknown job name under the persistence path gets 204 No Content rather than an
            // error.
            Assert.Equal(HttpStatusCode.NoContent, app.Send(HttpMethod.Get, P + "nomethod").StatusCode);
            DeleteCandidates(id);
        }

        [Fact]
        public void StoreCandidateInsertsAndWithIdUpdates()
        {
            var surName = Unique("Alt");
            // The first save has no Id and so inserts; the next one passes Id and overwrites that
            // same row.
            var id = StoreCandidate(surName, "&Birthday=2004-12-24&Classes=B,B197");
            var newName = Unique("Neu");
            // "kein+Datum" is a form-encoded birthday that is no date; the checks below show it is
            // stored as null rather than rejected.
            Assert.True((bool)Post("storecandidate", "Id=" + id + "&PreName=Nina&SurName=" + newName + "&Birthday=kein+Datum&Classes=B197"));
            var candidate = Json(P + "candidate?candidateId=" + id);
            Assert.Equal("Nina", (string)candidate["PreName"]);
            Assert.Equal(newName, (string)candidate["SurName"]);
            Assert.Equal(JTokenType.Null, candidate["Birthday"].Type);
            Assert.Equal("B197", (string)candidate["Classes"]);
            // The class id follows the new Classes value, so B197 now gives 18.
            Assert.Equal(18, (int)candidate["ExaminationClassId"]);
            // without Classes the learner falls back to class B
            Assert.True((bool)Post("storecandidate", "Id=" + id + "&PreName=Nina&SurName=" + newName));
            Assert.Equal("B", (string)Json(P + "candidate?candidateId=" + id)["Classes"]);
            // Exactly one list entry matches either the id or the old surname, so both updates
            // changed the row in place and inserted none.
            Assert.Single(Json(P + "candidatelist"), c => (int)c["Id"] == id || (string)c["SurName"] == surName);
            DeleteCandidates(id);
        }

        [Fact]
        public void DeleteCandidateRemovesTheLearnerWithItsRows()
        {
            var id = StoreCandidate(Unique("Weg"));
            // Loading the learner for class B opens a session, so the learner owns a session row
            // that the deletion must remove.
            app.Get(P + "load?candidateId=" + id + "&examinationClass=B");
            Assert.True((bool)Post("storeadditionaldata", "candidateId=" + id + "&field=Notiz&value=x"));
            // A setting whose key ends in the learner's id; the deletion removes it as well, as
            // the empty loadsetting answer below shows.
            Assert.True((bool)Post("storesetting", "key=confirmnotfinishedtest" + id + "&value=1"));
            var candidate = Json(P + "candidate?candidateId=" + id);
            Assert.Single(candidate["Sessions"]);
            Assert.Equal("x", (string)candidate["AdditionalData"]["Notiz"]);

            // deletecandidate takes its id as "id", not as "candidateId".
            Assert.True((bool)Json(P + "deletecandidate?id=" + id));
            Assert.Equal(JTokenType.Null, Json(P + "candidate?candidateId=" + id).Type);
            // A setting that does not exist loads as an empty string, not as null.
            Assert.Equal("", (string)Json(P + "loadsetting?key=confirmnotfinishedtest" + id));
            // the next learner gets the freed id and none of the old rows
            var next = StoreCandidate(Unique("Nach"));
            // Because the id is reused, any row the deletion left behind would now belong to this
            // learner, which is what the next two checks look for.
            Assert.Equal(id, next);
            candidate = Json(P + "candidate?candidateId=" + next);
            Assert.Empty(candidate["Sessions"]);
            Assert.Empty(candidate["AdditionalData"]);
            // Without id the deletion answers 500 naming the parameter.
            AssertFails(P + "deletecandidate", "id");
            DeleteCandidates(next);
        }

        [Fact]
        public void FinishAndReactivateCandidateSwitchTheFinishedState()
        {
            var id = StoreCandidate(Unique("Fertig"));
            // finishcandidate answers true and sets IsFinished, which both candidate and
            // candidatelist report.
            Assert.True((bool)Json(P + "finishcandidate?id=" + id));
            Assert.True((bool)Json(P + "candidate?candidateId=" + id)["IsFinished"]);
            Assert.True((bool)Json(P + "candidatelist").Single(c => (int)c["Id"] == id)["IsFinished"]);
            Assert.True((bool)Json(P + "reactivatecandidate?id=" + id));
            Assert.False((bool)Json(P + "candidate?candidateId=" + id)["IsFinished"]);
            // the id goes into the SQL only as a number
            AssertFails(P + "finishcandidate?id=" + E(id + " or 1=1"), "");
            // The learner is still unfinished, so that request changed no row.
            Assert.False((bool)Json(P + "candidate?candidateId=" + id)["IsFinished"]);
            DeleteCandidates(id);
        }

        [Fact]
        public void RepeatedCallsOpenTheDatabaseOnlyOnceAThread()
        {
            // A leak of one open database file per request would add about 100 descriptors, far
            // above the allowed growth of 20, which leaves room for handles the server's threads
            // keep open.
            var before = OpenDatabaseFiles();
            for (var i = 0; i < 100; i++)
            {
                Json(P + "candidatelist");
            }
            var after = OpenDatabaseFiles();
            Assert.True(after - before < 20, before + " open database files before 100 requests, " + after + " after");
        }

        [Fact]
        public void ExaminersAreStoredUpdatedListedAndDeleted()
        {
            var surName = Unique("Lehr");
            // storeexaminer without Id inserts; the new id is then found through the unique
            // surname.
            Assert.True((bool)Post("storeexaminer", "PreName=Karl&SurName=" + surName + "&Number=F-17"));
            var examiner = Json(P + "examinerlist").Single(x => (string)x["SurName"] == surName);
            Assert.Equal("F-17", (string)examiner["Number"]);
            var id = (int)examiner["Id"];
            // The count after the insert lets the update below prove it added no row.
            var count = Json(P + "examinerlist").Count();

            // With Id the same job updates that examiner instead of inserting.
            Assert.True((bool)Post("storeexaminer", "Id=" + id + "&PreName=Karla&SurName=" + surName + "&Number=F-18"));
            examiner = Json(P + "examinerlist").Single(x => (int)x["Id"] == id);
            Assert.Equal("Karla", (string)examiner["PreName"]);
            Assert.Equal("F-18", (string)examiner["Number"]);
            Assert.Equal(count, Json(P + "examinerlist").Count());

            Assert.True((bool)Json(P + "deleteexaminer?id=" + id));
            Assert.DoesNotContain(Json(P + "examinerlist"), x => (int)x["Id"] == id);
            // Without id the deletion answers 500 naming the parameter.
            AssertFails(P + "deleteexaminer", "id");
        }

        [Fact]
        public void CurrentExaminerFollowsTheStoredSetting()
        {
            // The current examiner is a setting holding an examiner id; its earlier value is kept
            // so the test can restore it for the other tests sharing the app.
            var before = (string)Json(P + "loadsetting?key=currentexaminer");
            var surName = Unique("Aktuell");
            Post("storeexaminer", "PreName=Eva&SurName=" + surName + "&Number=7");
            var id = (int)Json(P + "examinerlist").Single(x => (string)x["SurName"] == surName)["Id"];

            // The setting value is the examiner's id, and currentexaminer resolves it to the whole
            // examiner.
            Assert.True((bool)Post("storesetting", "key=currentexaminer&value=" + id));
            Assert.Equal(surName, (string)Json(P + "currentexaminer")["SurName"]);
            // An empty setting value means there is no current examiner, answered as JSON null.
            Post("storesetting", "key=currentexaminer&value=");
            Assert.Equal(JTokenType.Null, Json(P + "currentexaminer").Type);
            // a deleted examiner is no longer the current one
            Post("storesetting", "key=currentexaminer&value=" + id);
            // The setting still holds the deleted id, yet currentexaminer answers null.
            Json(P + "deleteexaminer?id=" + id);
            Assert.Equal(JTokenType.Null, Json(P + "currentexaminer").Type);
            // Restores the saved value, escaped as a form value.
            Post("storesetting", "key=currentexaminer&value=" + E(before));
        }

        [Fact]
        public void SettingsAreStoredOverwrittenAndLoaded()
        {
            // A unique key, so no other test's setting is read or overwritten.
            var key = Unique("test.");
            Assert.True((bool)Post("storesetting", "key=" + key + "&value=eins"));
            // The second store overwrites the first; the value holds "=", "&", a space and a
            // non-ASCII letter, escaped so they reach the app as data and come back unchanged.
            Assert.True((bool)Post("storesetting", "key=" + key + "&value=" + E("a=b&c ä")));
            Assert.Equal("a=b&c ä", (string)Json(P + "loadsetting?key=" + key));
            // loadsettings answers all settings as one object keyed by setting name.
            Assert.Equal("a=b&c ä", (string)Json(P + "loadsettings")[key]);
            // An unknown key loads as an empty string.
            Assert.Equal("", (string)Json(P + "loadsetting?key=" + Unique("unknown.")));
            // Storing without key fails with 500 naming the parameter.
            AssertFails(P + "storesetting?value=1", "key");
        }

        [Fact]
        public void CreateElementAddsOwnElementsToTheContent()
        {
            // Frontend content is read for a learner, so one is stored first.
            var learner = StoreCandidate(Unique("Inhalt"));
            var suffix = Unique("");
            // The captions share one suffix; "Aa" and "Zz" check the order of own items, and the
            // bracketed caption must come after both.
            string task = "Zz " + suffix, first = "Aa " + suffix, template = "[Vorlage " + suffix + "]";
            var preparation = Unique("Vorbereitung ");
            var fault = Unique("Fehler ");
            // The task caption is created twice; both calls answer true, yet Assert.Single below
            // finds just one item with that caption.
            foreach (var caption in new[] { template, task, first, task })
            {
                // The Template JSON places each element under sub-task 1 of a driving task; it is
                // escaped because it is sent as a form value.
                Assert.True((bool)Post("createelement", "type=documentation&dataKey=fahraufgabe&Caption=" + E(caption) + "&Template=" + E("{\"Type\":\"SubTaskTask\",\"SubDrivingTaskId\":1}")));
            }
            // examinationClassId=5 ties this preparation to that class, which comes back below as
            // ForClassId 5.
            Assert.True((bool)Post("createelement", "type=documentation&dataKey=fahrtechnischevorbereitung&examinationClassId=5&Caption=" + E(preparation)));
            // A fault element takes DataId, a positive rating and an observation category from the
            // form and its Template; the content reports the latter back below.
            Assert.True((bool)Post("createelement", "type=fault&dataKey=fahraufgabe&DataId=1&positiveRating=1&Caption=" + E(fault) + "&Template=" + E("{\"ObservationCategoryId\":2}")));
            // An empty caption is refused: the job answers false, and the check on all items below
            // finds no captionless item.
            Assert.False((bool)Post("createelement", "type=documentation&dataKey=fahraufgabe&Caption=&Template=" + E("{\"Type\":\"SubTaskTask\",\"SubDrivingTaskId\":1}")));

            var content = Content(learner);
            // Items under the first sub-task of the first driving task, where the template put the
            // new elements.
            var items = content["DrivingTasks"][0]["SubTasks"][0]["SubTasks"];
            var taskItem = Assert.Single(items, x => (string)x["Caption"] == task);
            Assert.True((bool)taskItem["IsUserItem"]);
            Assert.True((bool)taskItem["IsActivated"]);
            // the standard items first, then own ones by caption, templates last
            var captions = items.Select(x => (string)x["Caption"]).ToList();
            Assert.False((bool)items[0]["IsUserItem"]);
            // IndexOf gives -1 for a missing caption, so the Single on the task caption above also
            // guards this order check.
            Assert.True(captions.IndexOf(first) < captions.IndexOf(task) && captions.IndexOf(task) < captions.IndexOf(template));
            var preparationItem = Assert.Single(content["DrivePreparationAreas"].Single(a => (int)a["Id"] == 11)["DrivePreparations"], x => (string)x["Caption"] == preparation);
            Assert.Equal(5, (int)preparationItem["ForClassId"]);
            var faultItem = Assert.Single(content["DrivingTaskAssessment"]["DrivingTasks"][0]["SubTasks"][0]["Faults"], x => (string)x["Caption"] == fault);
            Assert.Equal(5, (int)faultItem["TypeId"]);
            Assert.Equal(2, (int)faultItem["ObservationCategoryId"]);
            // Items collects every object with a Caption anywhere in the content, so this covers
            // every section.
            Assert.DoesNotContain(Items(content), x => (string)x["Caption"] == "");
            // Deletes the elements through the ids the content reports, then reloads the shared
            // cache.
            DeleteElements(content, task, first, template, preparation, fault);
            DeleteCandidates(learner);
        }

        [Fact]
        public void EditElementChangesUnusedElementsAndCopiesUsedOnes()
        {
            // One learner uses an element, while the other shows what a learner without any usage
            // sees.
            var learner = StoreCandidate(Unique("Nutzt"));
            var otherLearner = StoreCandidate(Unique("Anderer"));
            var fault = Unique("Fehler ");
            var used = Unique("Benutzt ");
            // The fault is never stored for a learner, so it stays unused.
            Post("createelement", "type=fault&dataKey=pruefungsvorbereitung&DataId=1&Caption=" + E(fault) + "&Template=" + E("{\"ObservationCategoryId\":4}"));
            Post("createelement", "type=documentation&dataKey=basisausbildungaufgabe&Caption=" + E(used) + "&Template=" + E("{\"TaskId\":1}"));
            var content = Content(learner);
            var faultId = IdOf(content, fault);
            var usedId = IdOf(content, used);
            // Storing "executed" for the documentation element marks it as used by this learner.
            Assert.True((bool)Post("store", "dataField=executed&dataKey=basisausbildungaufgabe&candidateId=" + learner + "&dataId=" + usedId));

            var changedFault = fault + " neu";
            var changedUsed = used + " neu";
            // Both edits answer true, although only the unused fault is changed in place.
            Assert.True((bool)Post("editelement", "type=fault&dataKey=pruefungsvorbereitung&id=" + faultId + "&caption=" + E(changedFault)));
            Assert.True((bool)Post("editelement", "type=documentation&dataKey=basisausbildungaufgabe&id=" + usedId + "&caption=" + E(changedUsed)));

            // an unused element keeps its id, a used one stays for its learner beside a new copy
            content = Content(learner);
            Assert.Equal(faultId, IdOf(content, changedFault));
            Assert.DoesNotContain(Items(content), x => (string)x["Caption"] == fault);
            var subTasks = content["BaseEducationTasks"][0]["SubTasks"].Select(x => (string)x["Caption"]).ToList();
            Assert.Contains(used, subTasks);
            Assert.Contains(changedUsed, subTasks);
            // The new caption belongs to a different CustomElementId, the copy.
            Assert.NotEqual(usedId, IdOf(content, changedUsed));
            // The other learner sees only the new caption: the old element remains visible just to
            // the learner that used it.
            subTasks = Content(otherLearner)["BaseEducationTasks"][0]["SubTasks"].Select(x => (string)x["Caption"]).ToList();
            Assert.DoesNotContain(used, subTasks);
            Assert.Contains(changedUsed, subTasks);

            // The copy's id is read before the learners go so that the copy can be deleted too.
            var copyId = IdOf(content, changedUsed);
            // The learners are deleted first, so the elements are no longer used and deleteelement
            // removes them rather than hiding them.
            DeleteCandidates(learner, otherLearner);
            foreach (var id in new[] { faultId, usedId, copyId })
            {
                Post("deleteelement", "id=" + id);
            }
            ResetContent();
        }

        [Fact]
        public void EditElementWithTheSameCaptionKeepsUsedElements()
        {
            var learner = StoreCandidate(Unique("Nutzt"));
            var otherLearner = StoreCandidate(Unique("Anderer"));
            var fault = Unique("Fehler ");
            var used = Unique("Benutzt ");
            Post("createelement", "type=fault&dataKey=pruefungsvorbereitung&DataId=1&Caption=" + E(fault) + "&Template=" + E("{\"ObservationCategoryId\":4}"));
            Post("createelement", "type=documentation&dataKey=basisausbildungaufgabe&Caption=" + E(used) + "&Template=" + E("{\"TaskId\":1}"));
            var content = Content(learner);
            var faultId = IdOf(content, fault);
            var usedId = IdOf(content, used);
            // Loading first opens a session for class B; then both elements are marked as used,
            // one as executed and the fault through a cell value.
            app.Get(P + "load?candidateId=" + learner + "&examinationClass=B");
            Assert.True((bool)Post("store", "dataField=executed&dataKey=basisausbildungaufgabe&candidateId=" + learner + "&dataId=" + usedId));
            // The cell id is a colon-joined key that includes the fault's element id.
            Assert.True((bool)Post("store", "dataField=cell&dataKey=pruefungsvorbereitung&candidateId=" + learner + "&dataId=1:4:" + faultId + ":1&value=1"));

            // Both edits pass the unchanged caption.
            Assert.True((bool)Post("editelement", "type=fault&dataKey=pruefungsvorbereitung&id=" + faultId + "&caption=" + E(fault)));
            Assert.True((bool)Post("editelement", "type=documentation&dataKey=basisausbildungaufgabe&id=" + usedId + "&caption=" + E(used)));

            // the copies are the elements themselves, so both stay for every learner
            foreach (var id in new[] { learner, otherLearner })
            {
                content = Content(id);
                // The ids are unchanged for both learners, so neither edit made a copy.
                Assert.Equal(faultId, IdOf(content, fault));
                Assert.Equal(usedId, IdOf(content, used));
            }
            DeleteCandidates(learner, otherLearner);
            Post("deleteelement", "id=" + faultId);
            Post("deleteelement", "id=" + usedId);
            ResetContent();
        }

        [Fact]
        public void DeleteElementRemovesUnusedElementsAndHidesUsedOnes()
        {
            var learner = StoreCandidate(Unique("Nutzt"));
            var otherLearner = StoreCandidate(Unique("Anderer"));
            var unused = Unique("Frei ");
            var used = Unique("Benutzt ");
            // Two identical elements under area 1; only the second gets used.
            Post("createelement", "type=documentation&dataKey=grundfahraufgabe&Caption=" + E(unused) + "&Template=" + E("{\"AreaId\":1}"));
            Post("createelement", "type=documentation&dataKey=grundfahraufgabe&Caption=" + E(used) + "&Template=" + E("{\"AreaId\":1}"));
            var content = Content(learner);
            var unusedId = IdOf(content, unused);
            var usedId = IdOf(content, used);
            // Marks the second element as executed for the first learner only.
            Post("store", "dataField=executed&dataKey=grundfahraufgabe&candidateId=" + learner + "&dataId=" + usedId);

            // Both deletions answer true, although only the unused element disappears entirely.
            Assert.True((bool)Post("deleteelement", "id=" + unusedId));
            Assert.True((bool)Post("deleteelement", "id=" + usedId));
            var tasks = Content(learner)["BasicDrivingTaskAreas"][0]["BasicDrivingTasks"].Select(x => (string)x["Caption"]).ToList();
            Assert.DoesNotContain(unused, tasks);
            // The learner that used the element still sees it.
            Assert.Contains(used, tasks);
            tasks = Content(otherLearner)["BasicDrivingTaskAreas"][0]["BasicDrivingTasks"].Select(x => (string)x["Caption"]).ToList();
            Assert.DoesNotContain(unused, tasks);
            // For the other learner the used element is hidden.
            Assert.DoesNotContain(used, tasks);
            AssertFails(P + "deleteelement", "id");

            DeleteCandidates(learner, otherLearner);
            // Once its learner is gone the hidden element is no longer used, so this second
            // deletion removes it.
            Post("deleteelement", "id=" + usedId);
            ResetContent();
        }

        [Fact]
        public void ActivationSwitchesOwnAndBuiltInElements()
        {
            var learner = StoreCandidate(Unique("Aktiv"));
            var own = Unique("Eigene ");
            Post("createelement", "type=documentation&dataKey=ausbildungsfahrt&Caption=" + E(own) + "&Template=" + E("{\"EducationDriveId\":1}"));
            var ownId = IdOf(Content(learner), own);
            // The finally block restores the built-in element's activation and deletes the own
            // element even when an assertion fails, since both change content that later tests
            // read.
            try
            {
                // useritem=1 switches an own element by its element id.
                Assert.True((bool)Post("activation", "useritem=1&activated=0&id=" + ownId));
                // With a dataKey, the same job switches the built-in element with that id in that
                // section.
                Assert.True((bool)Post("activation", "dataKey=fahrtechnischevorbereitung&activated=0&id=1"));
                // An unknown dataKey still answers true.
                Assert.True((bool)Post("activation", "dataKey=nothing&activated=0&id=1"));
                var content = Content(learner);
                var parts = content["EducationDriveAreas"][0]["EducationDrives"][0]["Parts"];
                Assert.False((bool)parts.Single(x => (string)x["Caption"] == own)["IsActivated"]);
                // The IsUserItem filter keeps the built-in part with Id 1 apart from own parts in
                // the same list.
                Assert.True((bool)parts.Single(x => (int)x["Id"] == 1 && !(bool)x["IsUserItem"])["IsActivated"]);
                Assert.False((bool)content["DrivePreparationAreas"].Single(a => (int)a["Id"] == 11)["DrivePreparations"].Single(x => (int)x["Id"] == 1)["IsActivated"]);
                // an unknown data key switches nothing
                Assert.True((bool)content["BasicDrivingTaskAreas"][0]["BasicDrivingTasks"].Single(x => (int)x["Id"] == 1)["IsActivated"]);
                Assert.True((bool)content["DriveFinishes"].Single(x => (int)x["Id"] == 1)["IsActivated"]);

                // Switching the own element back on shows it activated again.
                Post("activation", "useritem=1&activated=1&id=" + ownId);
                Assert.True((bool)Content(learner)["EducationDriveAreas"][0]["EducationDrives"][0]["Parts"].Single(x => (string)x["Caption"] == own)["IsActivated"]);
            }
            finally
            {
                Post("activation", "dataKey=fahrtechnischevorbereitung&activated=1&id=1");
                Post("deleteelement", "id=" + ownId);
                DeleteCandidates(learner);
                ResetContent();
            }
        }

        [Fact]
        public void FrontendDataFollowsTheLearnersClassTheGivenClassAndReload()
        {
            var b197 = StoreCandidate(Unique("Getriebe"), "&Classes=B197");
            var b = StoreCandidate(Unique("Schalt"), "&Classes=B");
            // the gearbox test drive belongs to class B197 only
            Assert.NotEmpty(Content(b197, "")["TestDriveTransmissionAssessment"]["TestDriveTransmissionTasks"]);
            Assert.Empty(Content(b, "")["TestDriveTransmissionAssessment"]["TestDriveTransmissionTasks"]);
            // A given examinationClass overrides the learner's class, in either direction.
            Assert.Empty(Content(b197, "&examinationClass=B")["TestDriveTransmissionAssessment"]["TestDriveTransmissionTasks"]);
            Assert.NotEmpty(Content(b, "&examinationClass=B197")["TestDriveTransmissionAssessment"]["TestDriveTransmissionTasks"]);
            var content = Content(b, "");
            // Exactly these two classes are listed, in this order.
            Assert.Equal(new[] { "B", "B197" }, content["ExaminationClasses"].Select(x => (string)x["Caption"]));
            Assert.Equal(5, content["ObservationCategories"].Count());

            // the content stays cached for the same learner and class until a reload
            var finish = Unique("Neu ");
            // The new element is stored, but the cached content does not show it yet.
            Post("createelement", "type=documentation&dataKey=fahrtechnischerabschluss&Caption=" + E(finish));
            // Without reload this call still answers the content cached for learner b before the
            // element was created.
            Assert.DoesNotContain(Content(b, "")["DriveFinishes"], x => (string)x["Caption"] == finish);
            // The element shows even with reload=false, so passing the reload parameter at all
            // refreshes the content.
            content = Content(b, "&reload=false");
            Assert.Contains(content["DriveFinishes"], x => (string)x["Caption"] == finish);
            // A non-numeric candidateId makes frontenddata answer 500.
            AssertFails("/request/frontenddata?candidateId=abc", "");

            // The element is deleted through the id from the reloaded content.
            DeleteElements(content, finish);
            DeleteCandidates(b197, b);
        }

        private static string Unique(string prefix)
        {
            // Appends eight hex digits of a new GUID: Unique("Aa") gives "Aa" plus something like
            // "3f9c0a12", so the prefix still decides the sort order against other prefixes.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static string E(string value)
        {
            // Percent-encodes a form or query value, so "&", "=", spaces and non-ASCII letters
            // arrive as data; "a=b" becomes "a%3Db".
            return Uri.EscapeDataString(value);
        }

        private JToken Json(string path)
        {
            // Parses whatever the GET answers: an object, an array, null, a string or a boolean.
            return JToken.Parse(app.Get(path));
        }

        private JToken Post(string method, string body)
        {
            // Sends the body as a form to the named persistence job and parses the answer, which
            // is mostly true or false.
            return JToken.Parse(app.Post(P + method, body));
        }

        private void AssertFails(string path, string message)
        {
            // Send hands back the response instead of failing on an error status, so the 500 can
            // be checked.
            var response = app.Send(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The body must contain the message; an empty message passes for any body.
            Assert.Contains(message, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>How many file descriptors of this machine's processes point at the app's database.</summary>
        private int OpenDatabaseFiles()
        {
            // Walks every entry of /proc, not just process directories; an entry whose fd folder
            // cannot be read, such as a vanished or foreign process, counts 0 through the catch.
            return Directory.GetDirectories("/proc").Sum(dir =>
            {
                try
                {
                    // LinkTarget of an fd entry is the file it points to; only exact matches with
                    // the app's database path count, so side files next to it do not.
                    return Directory.GetFiles(Path.Combine(dir, "fd")).Count(fd => new FileInfo(fd).LinkTarget == app.DatabasePath);
                }
                catch (Exception)
                {
                    return 0;
                }
            });
        }

        /// <summary>Stores a new learner and returns its id, found by its (unique) surname.</summary>
        private int StoreCandidate(string surName, string fields = "")
        {
            // fields must start with "&" since it is appended to the form body as it stands.
            Assert.True((bool)Post("storecandidate", "PreName=Test&SurName=" + E(surName) + fields));
            // Single fails unless the surname is unique, which Unique ensures for the callers.
            return (int)Json(P + "candidatelist").Single(c => (string)c["SurName"] == surName)["Id"];
        }

        private void DeleteCandidates(params int[] ids)
        {
            foreach (var id in ids)
            {
                // Each delete must answer true, so a failing cleanup fails the test.
                Assert.True((bool)Json(P + "deletecandidate?id=" + id));
            }
        }

        /// <summary>The frontend content for the learner, by default freshly loaded.</summary>
        private JToken Content(int candidateId, string more = "&reload=1")
        {
            // By default the content is reloaded; callers pass "" to get the cached content or add
            // other query parts.
            return Json("/request/frontenddata?candidateId=" + candidateId + more);
        }

        private static IEnumerable<JObject> Items(JToken content)
        {
            // Descendants walks the whole tree, so nested items of every section are found; only
            // objects with a Caption count.
            return ((JContainer)content).Descendants().OfType<JObject>().Where(o => o["Caption"] != null);
        }

        private static string IdOf(JToken content, string caption)
        {
            // One element can appear in several places of the content, so the ids are made
            // distinct; Single then fails when the caption matches no element or two different
            // ones.
            return Items(content).Where(x => (string)x["Caption"] == caption).Select(x => (string)x["CustomElementId"]).Distinct().Single();
        }

        private void DeleteElements(JToken content, params string[] captions)
        {
            foreach (var caption in captions)
            {
                // Each deletion must answer true; the shared cache is reloaded only after all of
                // them.
                Assert.True((bool)Post("deleteelement", "id=" + IdOf(content, caption)));
            }
            ResetContent();
        }

        /// <summary>Reloads the shared content cache, so no later caller sees these tests' elements.</summary>
        private void ResetContent()
        {
            // A reload without candidateId refreshes the cache that frontenddata serves.
            app.Get("/request/frontenddata?reload=1");
        }
    }

    /// <summary>Own elements of a class that is not the learner's stay hidden; this app is started
    /// alone, since such elements can't be found again to delete them.</summary>
    [Collection("own app")]
    public class PersistanceClassTests
    {
        [Fact]
        public void OwnElementsShowOnlyForTheirClass()
        {
            // A fresh app process of its own, disposed at the end of the test, so the elements
            // left here never reach the shared app.
            using var app = AppProcess.Start();
            // Creates a drive-finish element for the given class id, or with no class id when
            // forClass is empty, checks the raw "true" answer and returns the caption.
            string Create(string forClass)
            {
                var caption = "Abschluss " + forClass;
                Assert.Equal("true", app.Post("/request/persistance/createelement", "type=documentation&dataKey=fahrtechnischerabschluss&Caption=" + Uri.EscapeDataString(caption) + (forClass == "" ? "" : "&examinationClassId=" + forClass)));
                return caption;
            }
            // Elements for no class and for class ids 5, 18 and 7.
            var any = Create("");
            var b = Create("5");
            var b197 = Create("18");
            var other = Create("7");
            foreach (var examinationClass in new[] { "B", "B197" })
            {
                // Each class is loaded with reload and without a learner, so the given
                // examinationClass alone decides.
                var finishes = JToken.Parse(app.Get("/request/frontenddata?reload=1&examinationClass=" + examinationClass))["DriveFinishes"].Select(x => (string)x["Caption"]).ToList();
                // classes B and B197 share their own elements
                Assert.Contains(any, finishes);
                Assert.Contains(b, finishes);
                Assert.Contains(b197, finishes);
                // The element of class id 7 shows for neither class.
                Assert.DoesNotContain(other, finishes);
            }
        }
    }
}

/*
 * Builds a learning-progress view of a candidate for a REST interface and reconciles a candidate's
 * data between a local store and a remote JSON snapshot. LoadEducationLevel reads sessions, stored
 * assessments and content captions through the Db service classes, then groups ratings into named
 * learning fields per area. MergeCandidateData reads both snapshots as table-name to row-list
 * dictionaries. It copies remote sessions that are missing locally, together with the rows timed
 * inside them, and gives them fresh ids from DatabaseServices.GetInsertId. It then unions custom
 * elements, completion marks and, if configured, remarks. The other methods map a comma-separated
 * class list, detect and close sessions without an end time, and diff custom element lists by id;
 * the class holds no fields, so calls share no in-memory state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Util;
using Newtonsoft.Json;

namespace lernverlauf.core.Backend.Interface
{
    public class InterfaceDataServices
    {

        /// <summary>
        /// Result has one Fahrstunden entry per candidate session, one Lernbereiche entry per key
        /// of the area table below, and a single Beurteilungen entry. The persisted data is loaded
        /// for the classId argument, but the four content lists are looked up with the class id
        /// loaded for the candidate, and each of those calls reloads it.
        /// </summary>
        public static RestEducationLevel LoadEducationLevel(int candidateId, int classId)
        {
            var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
            var candidateData = PersistanceDbServices.LoadData(candidateId, classId, true, false);

            // The content lists are loaded up front only to turn an assessment's DataId into a
            // caption; the switch below picks the list by area key.
            var drivingTasks = ContentDbServices.GetDrivingTasks(CandidateDataLoadDbServices.LoadCandidateClassId(candidateId), candidateId);
            var educationDriveAreas = ContentDbServices.GetEducationDriveAreas(CandidateDataLoadDbServices.LoadCandidateClassId(candidateId), candidateId);
            var basicDrivingTaskAreas = ContentDbServices.GetBasicDrivingTaskAreas(CandidateDataLoadDbServices.LoadCandidateClassId(candidateId), candidateId);
            var baseEducationTask = ContentDbServices.GetBaseEducationTasks(CandidateDataLoadDbServices.LoadCandidateClassId(candidateId), candidateId);

            var returnValue = new RestEducationLevel();
            foreach (var session in candidate.Sessions)
            {
                returnValue.Fahrstunden.Add(new RestEducationSession { Start = session.StartTime, Ende = session.EndTime, Klasse = session.ExaminationClass });
            }


            // Keys are section names in the persisted candidate data, values are the display names
            // of the areas. "pruefungsvorbereitung" has no case in the switch below, so its
            // assessments keep an empty field name and all collect under one field with the name
            // "".
            var educationAreas = new Dictionary<string, string> {
                {"pruefungsvorbereitung","Prüfungsvorbereitung" },
                {"ausbildungsfahrt","Besondere Ausbildungsfahrten" },
                {"fahraufgabe","Fahraufgaben" },
                {"basisausbildungaufgabe","Basisausbildung" },
                {"grundfahraufgabe","Grundfahraufgaben" },
            };


            foreach (var item in educationAreas)
            {
                // The cast expects every key to be present and to hold a Dictionary<string,
                // object>; a missing key throws KeyNotFoundException. An area without
                // "dokumentationbewertung" is still added below, with an empty Lernfelder list.
                var educationAreaData = (Dictionary<string, object>)candidateData[item.Key];
                var fields = new Dictionary<string, RestEducationField>();
                if (educationAreaData.ContainsKey("dokumentationbewertung"))
                {
                    var assessments = (List<CandidateDocumentation>)educationAreaData["dokumentationbewertung"];
                    // Completed element ids of this area, matched against each assessment's DataId
                    // to set Abgeschlossen.
                    var completedElems = PersistanceDbServices.GetCompletedElems(candidateId, classId, item.Key, "groupid");
                    // The base-training area also gets two fixed fields built from two separate
                    // sections. Their Abgeschlossen is true as soon as that section has any
                    // completed element at all, not per assessment.
                    if(item.Key  == "basisausbildungaufgabe")
                    {
                        var fahrtechnischeVorbereitung = (Dictionary<string, object>)candidateData["fahrtechnischevorbereitung"];
                        var fahrtechnischerAbschluss = (Dictionary<string, object>)candidateData["fahrtechnischerabschluss"];
                        var myCompletedElemsFahrtechnischeVorbereitung = PersistanceDbServices.GetCompletedElems(candidateId, classId, "fahrtechnischevorbereitung", "groupid");
                        var isFahrtechnischeVorbereitungCompleted = myCompletedElemsFahrtechnischeVorbereitung.Count > 0;
                        var myCompletedElemsFahrtechnischerAbschluss = PersistanceDbServices.GetCompletedElems(candidateId, classId, "fahrtechnischerabschluss", "groupid");
                        var isFahrtechnischerAbschlussCompleted = myCompletedElemsFahrtechnischerAbschluss.Count > 0;

                        // A fixed field is only created when its section has at least one
                        // assessment; each rating is appended to Verlauf in list order.
                        foreach (var fahrtechnischeVorbereitungAssessment in (List<CandidateDocumentation>)fahrtechnischeVorbereitung["dokumentationbewertung"])
                        {
                            var fieldname = "Fahrtechnische Vorbereitung";
                            if (!fields.ContainsKey(fieldname))
                            {
                                fields[fieldname] = new RestEducationField
                                {
                                    Name = fieldname
                                };
                            }
                            fields[fieldname].Verlauf.Add(fahrtechnischeVorbereitungAssessment.Rating);
                            fields[fieldname].Abgeschlossen = isFahrtechnischeVorbereitungCompleted;
                        }
                        foreach (var fahrtechnischerAbschlussAssessment in (List<CandidateDocumentation>)fahrtechnischerAbschluss["dokumentationbewertung"])
                        {
                            var fieldname = "Fahrtechnischer Abschluss";
                            if (!fields.ContainsKey(fieldname))
                            {
                                fields[fieldname] = new RestEducationField
                                {
                                    Name = fieldname
                                };
                            }
                            fields[fieldname].Verlauf.Add(fahrtechnischerAbschlussAssessment.Rating);
                            fields[fieldname].Abgeschlossen = isFahrtechnischerAbschlussCompleted;
                        }

                    }
                    // Fields are keyed by caption, so repeated assessments of one task build up a
                    // history: ratings 2 then 3 for the same task give Verlauf [2, 3].
                    // Abgeschlossen is reassigned on every assessment, so it ends up with the
                    // value of the last assessment under that caption.
                    foreach (var assessment in assessments)
                    {

                        var fieldname = "";
                        switch (item.Key)
                        {
                            case "fahraufgabe":
                                // First throws InvalidOperationException when no content item has
                                // the assessment's DataId.
                                fieldname = drivingTasks.First(x => x.Id == assessment.DataId).Caption;
                                break;
                            case "grundfahraufgabe":
                                fieldname = basicDrivingTaskAreas.First(x => x.Id == assessment.DataId).Caption;
                                break;
                            case "basisausbildungaufgabe":
                                fieldname = baseEducationTask.First(x => x.Id == assessment.DataId).Caption;
                                break;
                            case "ausbildungsfahrt":
                                fieldname = educationDriveAreas.First(x => x.Id == assessment.DataId).Caption;
                                break;
                        }
                        if (!fields.ContainsKey(fieldname))
                        {
                            fields[fieldname] = new RestEducationField
                            {
                                Name = fieldname
                            };
                        }
                        fields[fieldname].Verlauf.Add(assessment.Rating);
                        fields[fieldname].Abgeschlossen = completedElems.Contains(assessment.DataId);
                    }
                }
                // Fields come from the dictionary's values, so each caption appears once per area.
                returnValue.Lernbereiche.Add(new RestEducationArea
                {
                    Name = item.Value,
                    Lernfelder = fields.Values.ToList()
                });
            }
            // The whole candidate data is attached as JSON under the key "data".
            returnValue.Beurteilungen.Add(new RestAssessment { Key = "data", Value = InterfaceDbServices.GetCandidateDataAsJson(candidateId) });

            return returnValue;
        }

        /// <summary>
        /// If one side is null or empty, the other string is returned unchanged without parsing.
        /// Otherwise the result starts as a copy of the local data. Remote rows are added to it
        /// with ids that are new for this merge, and the result is serialized again.
        /// </summary>
        public static string MergeCandidateData(string localCandidateData, string remoteCandidateData)
        {
            if (string.IsNullOrEmpty(localCandidateData))
                return remoteCandidateData;
            if (string.IsNullOrEmpty(remoteCandidateData))
                return localCandidateData;

            var localData = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(localCandidateData);

            var remoteData = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(remoteCandidateData);

            // A third, separate parse of the local JSON is made so that rows added to the result
            // never show up in localData, which stays the reference for "already exists locally"
            // checks.
            var returnValue = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(localCandidateData);

            // Last id handed out per table. The first use asks DatabaseServices.GetInsertId and
            // later uses count up in memory: if it returns 50, the rows get 50, 51, 52 within this
            // merge.
            var nextInsertId = new Dictionary<string, int>();
            // Keyed by a lernstand table name with "schueler_" and "beurteilung_lernstand"
            // removed; holds (old remote id, new id) pairs. The custom-element pass below uses it
            // to repoint rows that referenced a copied lernstand row.
            var conversionEducationRecordElement = new Dictionary<string, List<Tuple<int, int>>>();

            var myOwnElements = new Dictionary<string, bool>();

            // A row's identity is string.Join over its key/value pairs, so only rows with the same
            // keys, values and key order count as duplicates. If the result has this table,
            // localData has it too, since both come from the same JSON.
            if (!returnValue.ContainsKey("eigeneelemente"))
            {
                returnValue["eigeneelemente"] = new List<Dictionary<string, string>>();
            }
            else
            {
                foreach (var entry in localData["eigeneelemente"])
                {
                    myOwnElements[string.Join("|", entry)] = true;
                }
            }
            if (remoteData.ContainsKey("eigeneelemente"))
            {
                foreach (var remoteEigeneElement in remoteData["eigeneelemente"])
                {
                    if (!myOwnElements.ContainsKey(string.Join("|", remoteEigeneElement)))
                    {
                        returnValue["eigeneelemente"].Add(remoteEigeneElement);
                    }
                }
            }

            // A remote session counts as missing when no local session has exactly the same
            // "start" string. Both snapshots must contain "schueler_fahrstunden", or the indexer
            // throws.
            foreach (var remoteSession in remoteData["schueler_fahrstunden"])
            {
                if (localData["schueler_fahrstunden"].Count(x => x["start"] == remoteSession["start"]) == 0)
                {
                    var startTime = remoteSession["start"];
                    var endTime = remoteSession["ende"];
                    if (nextInsertId.ContainsKey("schueler_fahrstunden"))
                        nextInsertId["schueler_fahrstunden"]++;
                    else
                        nextInsertId["schueler_fahrstunden"] = DatabaseServices.GetInsertId("schueler_fahrstunden");
                    var insertId = nextInsertId["schueler_fahrstunden"].ToString();
                    // The remote row objects themselves are changed and added, so remoteData is
                    // modified in place as the merge goes on.
                    remoteSession["id"] = insertId;
                    returnValue["schueler_fahrstunden"].Add(remoteSession);
                    // First pass over the remote tables, except remote custom-element rows, which
                    // are handled after every lernstand mapping for this session exists. Rows with
                    // a "lernstand_id" are skipped here because they move along with their parent
                    // row.
                    foreach (var table in remoteData)
                    {
                        if (table.Key.Equals("schueler_eigeneelemente"))
                            continue;
                        if (!returnValue.ContainsKey(table.Key))
                            returnValue[table.Key] = new List<Dictionary<string, string>>();
                        // "zeit" is compared to the session bounds as strings, inclusive at both
                        // ends. This only matches time order when all values share one
                        // fixed-width, sortable format such as "yyyy-MM-dd HH:mm:ss".
                        var foundElements = table.Value.Where(x => x.ContainsKey("zeit") && !x.ContainsKey("lernstand_id") && x["zeit"].CompareTo(startTime) >= 0 && x["zeit"].CompareTo(endTime) <= 0);
                        foreach (var rowToAdd in foundElements)
                        {
                            // A table ending in "lernstand" holds parent rows. A copied row is
                            // linked to the new session, gets a new id, and takes its child rows
                            // from related tables along with it.
                            if (table.Key.EndsWith("lernstand"))
                            {
                                rowToAdd["fahrstunde_id"] = insertId;
                                // For a table named schueler_x_beurteilung_lernstand this gives
                                // "x_". A custom element's art with "_fehler" removed must produce
                                // the same string for its rows to be repointed in the second pass.
                                var tableBase = table.Key.Replace("schueler_", string.Empty)
                                    .Replace("beurteilung_lernstand", string.Empty);
                                if (nextInsertId.ContainsKey(table.Key))
                                {
                                    nextInsertId[table.Key]++;
                                    // The old id is read before the row's "id" is overwritten at
                                    // the end of this branch. The pair list is created only on the
                                    // table's first copied row, in the else branch.
                                    conversionEducationRecordElement[tableBase].Add(new Tuple<int, int>(Convert.ToInt32(rowToAdd["id"]),
                                        nextInsertId[table.Key]));
                                }
                                else
                                {
                                    nextInsertId[table.Key] = DatabaseServices.GetInsertId(table.Key);
                                    conversionEducationRecordElement[tableBase] = new List<Tuple<int, int>>();
                                    conversionEducationRecordElement[tableBase].Add(new Tuple<int, int>(Convert.ToInt32(rowToAdd["id"]),
                                    nextInsertId[table.Key]));
                                }
                                var nextLessonLearningId = nextInsertId[table.Key].ToString();
                                // For schueler_x_lernstand the prefix is schueler_x, and every
                                // other remote table that starts with it, except lernstand tables,
                                // is treated as a child table.
                                var childTableBase = table.Key.Replace("_lernstand", string.Empty);
                                var children = remoteData.Keys.Where(x => x.StartsWith(childTableBase) && !x.EndsWith("lernstand"));
                                foreach (var child in children)
                                {
                                    // Both ids are compared as strings, so this must run before
                                    // the parent row's "id" is overwritten below. Rows already moved
                                    // to a new parent carry its new id, which may equal this old
                                    // one, so they are left out.
                                    var relevantEntries = remoteData[child].Where(x => x["lernstand_id"] == rowToAdd["id"] && !(returnValue.ContainsKey(child) && returnValue[child].Contains(x)));
                                    foreach (var childentry in relevantEntries)
                                    {
                                        if (nextInsertId.ContainsKey(child))
                                        {
                                            nextInsertId[child]++;
                                        }
                                        else
                                        {
                                            nextInsertId[child] = DatabaseServices.GetInsertId(child);
                                        }
                                        // Child rows draw ids from their own table's counter and
                                        // are pointed at the parent's new id.
                                        childentry["id"] = nextInsertId[child].ToString();
                                        childentry["lernstand_id"] = nextLessonLearningId;
                                        // The child table is made here when the local data has
                                        // none and the loop has not reached it yet.
                                        if (!returnValue.ContainsKey(child))
                                            returnValue[child] = new List<Dictionary<string, string>>();
                                        returnValue[child].Add(childentry);
                                    }
                                }
                                // The parent gets its new id only after all children were matched
                                // on the old one.
                                rowToAdd["id"] = nextLessonLearningId;
                            }
                            else
                            {
                                // Rows of other tables within the session only get a fresh id;
                                // their other fields stay as sent.
                                if (nextInsertId.ContainsKey(table.Key))
                                {
                                    nextInsertId[table.Key]++;
                                }
                                else
                                    nextInsertId[table.Key] = DatabaseServices.GetInsertId(table.Key);
                                rowToAdd["id"] = nextInsertId[table.Key].ToString();
                            }
                            returnValue[table.Key].Add(rowToAdd);
                        }
                    }
                    // Second pass, only for remote custom-element rows. The break ends the loop
                    // once that table has been handled.
                    foreach (var table in remoteData)
                    {
                        if (table.Key.Equals("schueler_eigeneelemente"))
                        {
                            if (!returnValue.ContainsKey(table.Key))
                                returnValue[table.Key] = new List<Dictionary<string, string>>();
                            // Unlike the first pass, rows that carry a "lernstand_id" are included
                            // here.
                            foreach (var rowToAdd in table.Value.Where(x => x.ContainsKey("zeit") && x["zeit"].CompareTo(startTime) >= 0 && x["zeit"].CompareTo(endTime) <= 0))
                            {
                                if (nextInsertId.ContainsKey(table.Key))
                                {
                                    nextInsertId[table.Key]++;
                                }
                                else
                                {
                                    nextInsertId[table.Key] = DatabaseServices.GetInsertId(table.Key);
                                }
                                rowToAdd["id"] = nextInsertId[table.Key].ToString();
                                if (rowToAdd.ContainsKey("lernstand_id") && rowToAdd.ContainsKey("element_id"))
                                {
                                    // get element id
                                    if (rowToAdd["lernstand_id"] != null)
                                    {
                                        // The element definition is looked up by "element_id" in
                                        // the merged list, so remote elements added above are
                                        // found too. It throws if no element has that id or if the
                                        // element has no "art".
                                        var art = returnValue["eigeneelemente"].FirstOrDefault(oE => oE["id"].Equals(rowToAdd["element_id"]))["art"];
                                        if (art != null)
                                        {
                                            // find parent reference
                                            var derivedArt = art.Replace("_fehler", string.Empty);
                                            var oldEducationId = Convert.ToInt32(rowToAdd["lernstand_id"]);
                                            if (conversionEducationRecordElement.ContainsKey(derivedArt))
                                            {
                                                // The mapping holds pairs from every session copied
                                                // so far in this merge; First throws if the old
                                                // lernstand id was not among them. Rows whose art
                                                // maps to no key keep their old "lernstand_id".
                                                var newEducationId = conversionEducationRecordElement[derivedArt].First(i => i.Item1 == oldEducationId).Item2;
                                                rowToAdd["lernstand_id"] = newEducationId.ToString();
                                            }
                                        }
                                    }
                                }
                                returnValue[table.Key].Add(rowToAdd);
                            }
                            break;
                        }
                    }
                }
            }


            // Completion marks are unioned by the same whole-row identity as the custom elements.
            var existingCompletionMarks = new Dictionary<string, bool>();
            if (!returnValue.ContainsKey("schueler_abschlussmarkierungen"))
            {
                returnValue["schueler_abschlussmarkierungen"] = new List<Dictionary<string, string>>();
            }
            else
            {
                foreach (var entry in localData["schueler_abschlussmarkierungen"])
                {
                    existingCompletionMarks[string.Join("|", entry)] = true;
                }
            }
            if (remoteData.ContainsKey("schueler_abschlussmarkierungen"))
            {
                foreach (var remoteAbschlussmarkierung in remoteData["schueler_abschlussmarkierungen"])
                {
                    if (!existingCompletionMarks.ContainsKey(string.Join("|", remoteAbschlussmarkierung)))
                    {
                        returnValue["schueler_abschlussmarkierungen"].Add(remoteAbschlussmarkierung);
                    }
                }
            }

            // finally add Remarks:
            if (ConfigurationServices.GetConfigSetting("syncremarks") == "true")
            {
                // With "syncremarks" set to "true", remarks are rebuilt: all local ones, then the
                // remote ones whose "zeit" no local remark has, so "zeit" alone identifies a
                // remark. With any other value the result keeps the local remarks only.
                var addedRemarks = new Dictionary<string, bool>();
                returnValue["bemerkungen"] = new List<Dictionary<string, string>>();
                if (localData.ContainsKey("bemerkungen"))
                {
                    foreach (var localRemark in localData["bemerkungen"])
                    {
                        returnValue["bemerkungen"].Add(localRemark);
                        addedRemarks[localRemark["zeit"]] = true;
                    }
                }
                if (remoteData.ContainsKey("bemerkungen"))
                {
                    foreach (var remoteRemark in remoteData["bemerkungen"])
                    {
                        if (!addedRemarks.ContainsKey(remoteRemark["zeit"]))
                        {
                            returnValue["bemerkungen"].Add(remoteRemark);
                        }
                    }
                }
            }
            // The output has the same table-to-row-list shape as the inputs.
            return JsonConvert.SerializeObject(returnValue);
        }

        /// <summary>
        /// The candidate passed in is changed and returned. Without a "Classes" entry,
        /// ExaminationClasses is left as it was.
        /// </summary>
        public static Candidate MapCandidateClassesFromString(Candidate candidate)
        {
            // "TR" maps to an empty caption, which the check below drops. Names not listed here
            // pass through trimmed.
            var examinationClassMapping = new Dictionary<string, string>
            {
                { "AU", "A" },
                { "TR", "" },
                { "A_", "A" }
            };

            if (candidate.AdditionalData.ContainsKey("Classes"))
            {
                var classes = candidate.AdditionalData["Classes"].Split(',');
                var examinationClasses = new List<ExaminationClass>();
                foreach (var item in classes)
                {
                    // Example: "AU, A_, B" gives A, A, B. The second A is dropped as an id
                    // duplicate, leaving two classes.
                    var classCaption = examinationClassMapping.ContainsKey(item.Trim()) ? examinationClassMapping[item.Trim()] : item.Trim();
                    // The id is looked up even for an empty caption, but such an entry is never
                    // added.
                    var classId = ContentDbServices.GetExaminationClassIdFromName(classCaption);
                    if (!string.IsNullOrEmpty(classCaption) && examinationClasses.Count(x => x.Id == classId) == 0)
                        examinationClasses.Add(new ExaminationClass { Caption = classCaption, Id = classId });
                }
                candidate.ExaminationClasses = examinationClasses;
            }

            return candidate;
        }

        /// <summary>
        /// checks if we have a candidateSession not having an end / no result in the local database
        /// </summary>
        /// <param name="candidateId"></param>
        /// <returns></returns>
        public static bool HasCandidateOpenedLocalSession(int candidateId)
        {
            // Open means EndTime is null; any one such session makes the result true.
            var candidateSessions = CandidateDataLoadDbServices.LoadCandidateSessions(candidateId).Where(s => s.EndTime == null).ToList();
            if (candidateSessions.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// checks if there is an open local session for an applicant 
        /// and checks if we have hit a remote session that begins after the local session begins (should not happen, but if it happens we have a problem)
        /// </summary>
        /// <param name="candidateId"></param>
        /// <param name="remoteCandidateData"></param>
        public static void CheckAndClosePossiblyOpenedLocalSessionWhenNewerRemoteSessionsAreAvailable(int candidateId, string remoteCandidateData)
        {
            // Nothing is closed unless at least one local session has no end time. The remote JSON
            // is parsed before that check, and it must contain "schueler_fahrstunden".
            var remoteData = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(remoteCandidateData);

            var candidateSessions = CandidateDataLoadDbServices.LoadCandidateSessions(candidateId).Where(s => s.EndTime == null).ToList();
            if (candidateSessions.Count == 0)
                return;

            // While it seems to be unlikely, that the student has two sessions open at the same time on two devices, we will check it anyway
            // We determine the latest session start time in the local database
            var latestLocalSessionStart = new DateTime(1920, 1, 1, 0, 0, 0);
            foreach (var sessionDate in candidateSessions)
            {
                // After this loop the variable holds the latest start among the open sessions. The
                // 1920 start value only survives if every start is earlier than that.
                if (DateTime.Compare(latestLocalSessionStart, sessionDate.StartTime) < 0)
                    latestLocalSessionStart = sessionDate.StartTime;
            }

            // We identify those sessions in the remote data, that have started inside or later than the local latest local session:
            var remoteSessionDatesAfter = new List<string>();
            foreach (var remoteSession in remoteData["schueler_fahrstunden"])
            {
                // The local start is formatted as "yyyy-MM-dd HH:mm:ss" so that it can be compared
                // with the remote strings as text. Remote starts equal to it count as later.
                if (remoteSession["start"].CompareTo(latestLocalSessionStart.ToString("yyyy-MM-dd HH:mm:ss")) >= 0)
                    remoteSessionDatesAfter.Add(remoteSession["start"]);
            }

            // If there are no such sessions (that is the case in 99.99% of the cases) we simply take over the date as reported by the mobile client
            // as that likely displays today
            var endDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // but if there are remote sessions later than end of the open local session we will use it as end date
            // in this case we kind of work with an assumption, because we can not be 100% sure, 
            // if the candidate had opened / closed a different session on another device
            if (remoteSessionDatesAfter.Count > 0)
            {
                // Unparseable start strings are dropped and the rest are sorted by parsed time. If
                // none parse, First throws InvalidOperationException.
                var remoteSessionStartList = remoteSessionDatesAfter
                    .Where((st) => (DateTime.TryParse(st, out _)))
                    .OrderBy((st) => (DateTime.TryParse(st, out var dt) ? dt : DateTime.MinValue)).ToList();

                // take the earliest time, we want to be friendly... 
                endDate = remoteSessionStartList.First();
            }

            // The end time is passed as the formatted string; which open session gets closed is
            // decided inside CloseCandidateSessionWithSpecificEndTime.
            CandidateDataSaveDbServices.CloseCandidateSessionWithSpecificEndTime(candidateId, endDate);
        }

        /// <summary>
        /// As examiners can apply their own custom elements, we need to identify the ones that are in the remote data but NOT in the local data
        /// as we can not locally sync, this will never return the same elements
        /// </summary>
        /// <param name="localCustomElementsJson"></param>
        /// <param name="remoteCustomElementsJson"></param>
        /// <returns></returns>
        public static string FindAdditionalRemoteExaminerCustomElements(string localCustomElementsJson, string remoteCustomElementsJson)
        {
            // When local is empty the whole remote list comes back, not a difference; an empty
            // remote side has no additional elements, so an empty list comes back.
            if (string.IsNullOrEmpty(localCustomElementsJson))
                return remoteCustomElementsJson;
            if (string.IsNullOrEmpty(remoteCustomElementsJson))
                return "[]";

            // we do not expect there to be that many custom elements, so the search can simply be an iterative
            try {

                // Parse failures and null "id" values throw inside the try block. They are logged,
                // and the method then returns an empty string rather than "[]".
                var localElements = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(localCustomElementsJson);

                var remoteElements = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(remoteCustomElementsJson);

                var missingRemoteElements = new List<Dictionary<string, string>>();
                // Remote elements without an "id" are never returned, and local elements without
                // one never match. Ids are compared as exact strings in a nested scan, so each
                // remote element is checked against every local one.
                foreach ( var rElement in remoteElements)
                {
                    if (rElement.ContainsKey("id"))
                    {
                        var found = false;
                        foreach( var lElement in localElements )
                        {
                            if (lElement.ContainsKey("id"))
                            {
                                if (rElement["id"].Equals(lElement["id"]))
                                {
                                    found = true;
                                }
                            }
                        }
                        if (!found)
                        {
                            missingRemoteElements.Add(rElement);
                        }

                    }
                }

                // Returns only the remote elements whose id occurs in no local element, in remote
                // order.
                return JsonConvert.SerializeObject(missingRemoteElements);
            }
            catch (Exception ex) {
                LoggingServices.Log(ex.Message + "\n" + ex.StackTrace);
                return string.Empty;
            }
        }
    }
}

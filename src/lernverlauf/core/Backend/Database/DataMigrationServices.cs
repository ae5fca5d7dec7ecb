/*
 * Copies user-defined fault and documentation items from an older database into the eigeneelemente
 * table of the current one, and moves their per-learner results into schueler_eigeneelemente.
 * MigrateCustomItems reads each item kind from the old connection and serializes each item to
 * JSON. Each item is named by the MD5 hash of that JSON, and its result rows are then copied and
 * cleared; one running id counter spans both item groups.
 * SetCandidatesWithRemarksAsTransferStateToSend gives every learner with a remark transferstatus
 * -1. ReadCandidateClassEducationDocumentRawData gathers one learner's rating history and
 * per-rating document data for a class, and TestPDfEducationCreater passes that data to PDF
 * generation for a fixed list of pairs.
 */
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Util;

using Microsoft.AppCenter.Analytics;

using Newtonsoft.Json;

using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;

namespace lernverlauf.core.Backend.Database
{
    /// <summary>
    /// Holds only static methods and keeps no state between calls; each method works on the
    /// connection it is given or fetches data through other services.
    /// </summary>
    public class DataMigrationServices
    {
        #region Operations

        /// <summary>
        /// Both connections must be open. Every read on the old connection goes through the single
        /// dbCommand and every write on the current one goes through currentCommand, so each reader
        /// is closed before its command runs again. All fault items are collected and handled
        /// first, then all documentation items. For each collected item the current database gets
        /// one eigeneelemente row plus copies of the item's old result rows under its hash id.
        /// </summary>
        public static void MigrateCustomItems(System.Data.Common.DbConnection oldDbConnection, System.Data.Common.DbConnection currentDbConnection)
        {
            List<FaultElement> customFaultElements = new List<FaultElement>();
            List<DocumentationElement> customDocumentationElements = new List<DocumentationElement>();
            // Keys are the result table name joined with the fault id;
            // schueler_fahraufgabebeurteilung_fehler and id 12 give
            // schueler_fahraufgabebeurteilung_fehler12. A key marks a fault whose result rows were
            // already copied and deleted.
            List<string> deletedCustomFaultElements = new List<string>();

            // Shared counter for schueler_eigeneelemente ids across both loops. If three fault
            // result rows are copied they take ids 1, 2 and 3, and the first documentation result
            // row then gets 4.
            int nextId = 1;

            System.Data.Common.DbCommand dbCommand = oldDbConnection.CreateCommand();

            // The left joins give one row per linked sub-task, so a fault used under several
            // sub-tasks is added once for each link. A fault with no link gets NULL ids here,
            // which are read as 0.
            dbCommand.CommandText = $"select fahraufgabenfehler.*, teilfahraufgabe_id, fahraufgabe_id from fahraufgabenfehler left join fahraufgabenbeurteilung_teilfahraufgabe_fehler on fehler_id = fahraufgabenfehler.id left join teilfahraufgaben on teilfahraufgabe_id = teilfahraufgaben.id where fahraufgabenfehler.standard <= 0";
            System.Data.Common.DbDataReader reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                // Only rows with standard 0 or below are selected. A standard of -1 marks the item
                // as deleted, and any other selected value keeps it active.
                customFaultElements.Add(new DrivingTaskFault()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    TypeId = Convert.ToInt32(reader["typ_id"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    ObservationCategoryId = Convert.ToInt32(reader["kompetenzbereich_id"]),
                    DrivingTaskId = reader["fahraufgabe_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["fahraufgabe_id"]),
                    DrivingSubTaskId = reader["teilfahraufgabe_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["teilfahraufgabe_id"])
                });
            }
            reader.Close();

            // The plain join with the learner results collects only base-education faults that
            // appear in at least one result row. Distinct turns each fault and task pair into one
            // item, however many learners recorded it.
            dbCommand.CommandText = $"select distinct basisausbildungfehler.*,basisausbildungaufgabe_id from basisausbildungfehler, schueler_basisausbildungaufgabebeurteilung_fehler where basisausbildungfehler.id = fehler_id and basisausbildungfehler.standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customFaultElements.Add(new BaseEducationFault()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    ObservationCategoryId = Convert.ToInt32(reader["kompetenzbereich_id"]),
                    BaseEducationTaskId = Convert.ToInt32(reader["basisausbildungaufgabe_id"])
                });
            }
            reader.Close();

            // Follows the same pattern as the driving-task faults: one item for each linked drive
            // part, and 0 for both ids when the fault has no link.
            dbCommand.CommandText = $"select ausbildungsfahrtenfehler.*, ausbildungsfahrtenteil_id, ausbildungsfahrt_id from ausbildungsfahrtenfehler left join ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_fehler on fehler_id = ausbildungsfahrtenfehler.id left join ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil on ausbildungsfahrtenteil_id = ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil.id where ausbildungsfahrtenfehler.standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customFaultElements.Add(new EducationDriveFault()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    TypeId = Convert.ToInt32(reader["typ_id"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    ObservationCategoryId = Convert.ToInt32(reader["kompetenzbereich_id"]),
                    EducationDrivePartId = reader["ausbildungsfahrtenteil_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["ausbildungsfahrtenteil_id"]),
                    EducationDriveId = reader["ausbildungsfahrt_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["ausbildungsfahrt_id"])
                });
            }
            reader.Close();

            // Exam-preparation faults are read the same way, each paired with its linked sub-task
            // and parent task, or with 0 for both when unlinked.
            dbCommand.CommandText = $"select pruefungsvorbereitungfehler.*, teilfahraufgabe_id, fahraufgabe_id from pruefungsvorbereitungfehler left join pruefungsvorbereitungteilfahraufgabe_fehler on fehler_id = pruefungsvorbereitungfehler.id left join pruefungsvorbereitungteilfahraufgaben on teilfahraufgabe_id = pruefungsvorbereitungteilfahraufgaben.id where pruefungsvorbereitungfehler.standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customFaultElements.Add(new ExaminationPreparationFault()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    TypeId = Convert.ToInt32(reader["typ_id"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    ObservationCategoryId = Convert.ToInt32(reader["kompetenzbereich_id"]),
                    DrivingSubTaskId = reader["teilfahraufgabe_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["teilfahraufgabe_id"]),
                    DrivingTaskId = reader["fahraufgabe_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["fahraufgabe_id"])
                });
            }
            reader.Close();

            // All writes to the current database go through this one command, whose text is
            // replaced before each execution.
            System.Data.Common.DbCommand currentCommand = currentDbConnection.CreateCommand();

            // The list holds the four fault kinds in query order, so a fault repeated for several
            // links appears several times here in a row.
            foreach (FaultElement faultElement in customFaultElements)
            {
                string resultTable = "";

                // The JSON is built before CustomElementId is assigned, so neither the stored JSON
                // nor the hash input carries the hash itself. Two entries of the same fault that
                // differ in any serialized field, such as the linked sub-task id, therefore get
                // different ids.
                string serializedFaultElement = JsonConvert.SerializeObject(faultElement);
                faultElement.CustomElementId = TransferServices.GetMD5Hash(serializedFaultElement);

                // Single quotes in the JSON are doubled so the text stays inside the SQL string
                // literal; a caption it's is written as it''s. The geloescht column gets 1 for
                // deleted items and 0 for all others.
                currentCommand.CommandText = $"insert into eigeneelemente(id, art, inhalt, geloescht) values('" + faultElement.CustomElementId + "','" + faultElement.Identifier + "','" + serializedFaultElement.Replace("'", "''") + "'," + (faultElement.IsDeleted ? "1" : "0") + ")";
                currentCommand.ExecuteNonQuery();

                // Chooses the old learner-result table that matches the item's Identifier. Each of
                // the four fault kinds has its own table.
                switch (faultElement.Identifier)
                {
                    case "pruefungsvorbereitung_fehler":
                        resultTable = "schueler_pruefungsvorbereitungbeurteilung_fehler";
                        break;
                    case "ausbildungsfahrt_fehler":
                        resultTable = "schueler_ausbildungsfahrtbeurteilung_fehler";
                        break;
                    case "basisausbildungaufgabe_fehler":
                        resultTable = "schueler_basisausbildungaufgabebeurteilung_fehler";
                        break;
                    case "fahraufgabe_fehler":
                        resultTable = "schueler_fahraufgabebeurteilung_fehler";
                        break;

                }

                // Reads come from the old connection, so the rows copied are the old learner
                // results. A fault listed once per linked sub-task has its rows moved with its
                // first entry only; the later entries find it among the deleted ones.
                dbCommand.CommandText = $"select * from " + resultTable + " where fehler_id = " + faultElement.Id.ToString();
                reader = dbCommand.ExecuteReader();
                // The deleted-key check comes before Read, so for a fault that was already handled
                // no row is consumed and the loop ends at once. The reader is still opened and
                // closed.
                while (!deletedCustomFaultElements.Contains(resultTable + faultElement.Id) && reader.Read())
                {
                    // Each copied row takes the next counter value. lernstand_id, schueler_id and
                    // anzahl go in as bare numbers, element_id is the quoted hash, and zeit is
                    // rewritten in the yyyy-MM-dd HH:mm:ss form.
                    currentCommand.CommandText = $"insert into schueler_eigeneelemente(id, lernstand_id, schueler_id, element_id, anzahl, zeit) values(" + (nextId++).ToString() + "," + reader["lernstand_id"]?.ToString() + "," + reader["schueler_id"]?.ToString() + ",'" + faultElement.CustomElementId + "'," + reader["anzahl"]?.ToString() + ",'" + Convert.ToDateTime(reader["zeit"]).ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    currentCommand.ExecuteNonQuery();
                }
                reader.Close();

                // This delete runs on the current connection and removes the fault's rows from the
                // current database's result table. The key is recorded afterwards, so later
                // entries of the same fault skip the copy.
                currentCommand.CommandText = $"delete from " + resultTable + " where fehler_id = " + faultElement.Id.ToString();
                currentCommand.ExecuteNonQuery();
                deletedCustomFaultElements.Add(resultTable + faultElement.Id);
            }

            // Documentation items are collected only after every fault has been processed. Each of
            // these queries reads whole rows of custom entries whose standard is 0 or below.
            dbCommand.CommandText = $"select * from grundfahraufgaben where standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customDocumentationElements.Add(new BasicDrivingTask()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    AreaId = Convert.ToInt32(reader["bereich_id"])
                });
            }
            reader.Close();

            dbCommand.CommandText = $"select * from basisausbildungunteraufgaben where standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customDocumentationElements.Add(new BaseEducationSubTask()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    TaskId = Convert.ToInt32(reader["aufgabe_id"])
                });
            }
            reader.Close();

            dbCommand.CommandText = $"select * from ausbildungsfahrtenteil where standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customDocumentationElements.Add(new EducationDrivePart()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    EducationDriveId = Convert.ToInt32(reader["ausbildungsfahrt_id"])
                });
            }
            reader.Close();

            // Sub-tasks and their tasks both become DrivingSubTaskTask. The Type value SubTask or
            // SubTaskTask tells them apart, and for sub-tasks SubDrivingTaskId is not set.
            dbCommand.CommandText = $"select * from teilfahraufgaben where standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customDocumentationElements.Add(new DrivingSubTaskTask()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    DrivingTaskId = Convert.ToInt32(reader["fahraufgabe_id"]),
                    Type = "SubTask"
                });
            }
            reader.Close();

            // The left join supplies the parent driving task through the task's sub-task, because
            // teilfahraufgabenaufgaben itself only holds teilfahraufgabe_id.
            dbCommand.CommandText = $"select teilfahraufgabenaufgaben.*, fahraufgabe_id from teilfahraufgabenaufgaben left join teilfahraufgaben on teilfahraufgabe_id = teilfahraufgaben.id where teilfahraufgabenaufgaben.standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customDocumentationElements.Add(new DrivingSubTaskTask()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    DrivingTaskId = Convert.ToInt32(reader["fahraufgabe_id"]),
                    SubDrivingTaskId = Convert.ToInt32(reader["teilfahraufgabe_id"]),
                    Type = "SubTaskTask"
                });
            }
            reader.Close();

            dbCommand.CommandText = $"select * from fahrtechnischevorbereitungen where standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                customDocumentationElements.Add(new DrivePreparation()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1),
                    AreaId = Convert.ToInt32(reader["bereich_id"])
                });
            }
            reader.Close();

            dbCommand.CommandText = $"select * from fahrtechnischeabschluesse where standard <= 0";
            reader = dbCommand.ExecuteReader();
            while (reader.Read())
            {
                // Finishing items carry no parent id, only their id, caption and deleted flag.
                customDocumentationElements.Add(new DriveFinish()
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Caption = Convert.ToString(reader["bezeichnung"]),
                    IsDeleted = (Convert.ToInt32(reader["standard"]) == -1)
                });
            }
            reader.Close();

            foreach (DocumentationElement documentationElement in customDocumentationElements)
            {
                string resultTable = "";
                string identField = "";

                // Uses the same hashing as the fault loop, so the id covers every serialized field
                // of the documentation item.
                string serializedDocumentationElement = JsonConvert.SerializeObject(documentationElement);
                documentationElement.CustomElementId = TransferServices.GetMD5Hash(serializedDocumentationElement);

                currentCommand.CommandText = $"insert into eigeneelemente(id, art, inhalt, geloescht) values('" + documentationElement.CustomElementId + "','" + documentationElement.Identifier + "','" + serializedDocumentationElement.Replace("'", "''") + "'," + (documentationElement.IsDeleted ? "1" : "0") + ")";
                currentCommand.ExecuteNonQuery();

                // Maps the item's Identifier to its old result table and to the column in that
                // table that holds the item id.
                switch (documentationElement.Identifier)
                {
                    case "grundfahraufgabe":
                        resultTable = "schueler_grundfahraufgabe_dokumentation";
                        identField = "grundfahraufgabe_id";
                        break;
                    case "ausbildungsfahrt":
                        resultTable = "schueler_ausbildungsfahrt_dokumentation";
                        identField = "ausbildungsfahrtenteil_id";
                        break;
                    case "basisausbildungaufgabe":
                        resultTable = "schueler_basisausbildungaufgabe_dokumentation";
                        identField = "basisausbildungunteraufgabe_id";
                        break;
                    case "fahraufgabe":
                        resultTable = "schueler_fahraufgabe_dokumentation";
                        identField = "teilfahraufgabenaufgabe_id";
                        break;
                    case "fahrtechnischevorbereitung":
                        resultTable = "schueler_fahrtechnischevorbereitung_dokumentation";
                        identField = "fahrtechnischevorbereitung_id";
                        break;
                    case "fahrtechnischerabschluss":
                        resultTable = "schueler_fahrtechnischerabschluss_dokumentation";
                        identField = "fahrtechnischerabschluss_id";
                        break;
                }

                // Unlike the fault loop, this one has no deleted-key check, so every entry reads
                // its own rows. These result rows carry only learner and time, which is why no
                // lernstand_id or anzahl is written below.
                dbCommand.CommandText = $"select * from " + resultTable + " where " + identField + " = " + documentationElement.Id.ToString();
                reader = dbCommand.ExecuteReader();
                while (reader.Read())
                {
                    currentCommand.CommandText = $"insert into schueler_eigeneelemente(id, schueler_id, element_id, zeit) values(" + (nextId++).ToString() + "," + reader["schueler_id"]?.ToString() + ",'" + documentationElement.CustomElementId + "','" + Convert.ToDateTime(reader["zeit"]).ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    currentCommand.ExecuteNonQuery();
                }
                reader.Close();

                // Like the fault delete, this removes the item's rows from the current database's
                // result table, not from the old one.
                currentCommand.CommandText = $"delete from " + resultTable + " where " + identField + " = " + documentationElement.Id.ToString();
                currentCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gives every learner that has at least one row in bemerkungen transferstatus -1, using a
        /// single update. Any failure is logged and swallowed, so the caller gets no sign of it.
        /// </summary>
        public static void SetCandidatesWithRemarksAsTransferStateToSend(DbConnection currentDbConnection)
        {
            // The set removes repeated learner ids. Remarks from learners 3, 7 and 3 give the list
            // 3, 7.
            HashSet<string> candidatesIds = new HashSet<string>();
            try
            {
                System.Data.Common.DbCommand dbcmd = currentDbConnection.CreateCommand();
                dbcmd.CommandText = $"SELECT schueler_id FROM bemerkungen";

                System.Data.Common.DbDataReader reader = dbcmd.ExecuteReader();
                while (reader.Read())
                {
                    candidatesIds.Add(Convert.ToString(reader["schueler_id"]));
                }
                reader.Close();

                // With no remarks there is nothing to update, and an empty in () list would not be
                // a valid statement.
                if (candidatesIds.Count == 0)
                    return;

                // Ids are joined as bare values. The set {3, 7} produces WHERE id in (3, 7).
                string candidatesUpdateSql = "UPDATE schueler SET transferstatus = -1 WHERE id in (" + String.Join(", ", candidatesIds) + ")";
                System.Data.Common.DbCommand dbCommandCandidatesUpdate = currentDbConnection.CreateCommand();
                dbCommandCandidatesUpdate.CommandText = candidatesUpdateSql;
                dbCommandCandidatesUpdate.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                LoggingServices.Log(e.Message + "\n" + e.StackTrace);
            }
        }

        #region PDF Generation

        /// <summary>
        /// Collects everything PDF generation needs for one learner and class. The rating history
        /// is loaded once, and document data is then read for each rating in it.
        /// </summary>
        public static CandidateClassEducationDocumentRawData ReadCandidateClassEducationDocumentRawData(int candidateId, int classId)
        {
            EducationLevelRatingHistoryForCandidateClass educationLevelRatingHistoryForCandidateClass = null;
            List<Document.EducationLevelDocumentData> educationLevelDocumentDatas = new List<Document.EducationLevelDocumentData>();
            List<Document.TestDriveDocumentData> testDriveDocumentDatas = new List<Document.TestDriveDocumentData>();

            // The dictionary keys are education-level table names, and each key maps to that
            // level's ratings for the learner and class.
            Dictionary<string, List<CandidateEducationLevelRating>> educationLevelRatings = PersistanceDbServices.LoadEducationLevelRatingHistory(candidateId, classId);
            educationLevelRatingHistoryForCandidateClass = new EducationLevelRatingHistoryForCandidateClass()
            {
                CandidateId = candidateId,
                ClassId = classId,
                EducationLevelRatings = educationLevelRatings
            };
            foreach (KeyValuePair<string, List<CandidateEducationLevelRating>> educationLevelRating in educationLevelRatings)
            {
                string educationLevelTableName = educationLevelRating.Key;
                List<CandidateEducationLevelRating> candidateEducationLevelRatings = educationLevelRating.Value;

                foreach (CandidateEducationLevelRating candidateEducationLevelRating in candidateEducationLevelRatings)
                {
                    // Ratings under the testfahrtgetriebe key go to the test-drive documents.
                    // Every other key is passed as a table name to the education-level document
                    // reader.
                    if (educationLevelTableName == "testfahrtgetriebe")
                    {
                        testDriveDocumentDatas.Add(Document.TestDriveDocument.GetData(candidateId, candidateEducationLevelRating.Id));
                    }
                    else
                    {
                        educationLevelDocumentDatas.Add(Document.EducationLevelDocument.GetData(educationLevelTableName, candidateId, candidateEducationLevelRating.Id));
                    }
                }
            }

            // The history object is returned next to the per-rating lists, so the PDF generator
            // gets both the overview data and the details.
            return new CandidateClassEducationDocumentRawData()
            {
                CandidateId = candidateId,
                ClassId = classId,
                EducationLevelRatingHistoryForCandidateClasses = educationLevelRatingHistoryForCandidateClass,
                EducationLevelDocumentDatas = educationLevelDocumentDatas,
                TestDriveDocumentDatas = testDriveDocumentDatas
            };
        }

        /// <summary>
        /// Builds education PDFs for a fixed set of learner and class pairs and writes them to
        /// files.
        /// </summary>
        public static void TestPDfEducationCreater()
        {
            // which candidates do you want to create education documents for? List<Tuple<candidateId, classId>>
            List<Tuple<int, int>> candidates = new List<Tuple<int, int>>();

            candidates.Add(new Tuple<int, int>(3, 5));
            candidates.Add(new Tuple<int, int>(4, 18));
            candidates.Add(new Tuple<int, int>(4, 1));
            candidates.Add(new Tuple<int, int>(5, 18));
            candidates.Add(new Tuple<int, int>(1, 5));
            candidates.Add(new Tuple<int, int>(2, 5));

            // All raw data is read before any document is generated.
            List<CandidateClassEducationDocumentRawData> candidateClassEducationDocumentRawDatas = new List<CandidateClassEducationDocumentRawData>();
            foreach (Tuple<int, int> candidate in candidates)
            {
                candidateClassEducationDocumentRawDatas.Add(ReadCandidateClassEducationDocumentRawData(candidate.Item1, candidate.Item2));
            }


            foreach (CandidateClassEducationDocumentRawData candidateClassEducationDocumentRawData in candidateClassEducationDocumentRawDatas)
            {
                byte[] educationDocument = null;
                educationDocument = Document.DocumentServices.GenerateCompleteEducationLevelRating(candidateClassEducationDocumentRawData.CandidateId, candidateClassEducationDocumentRawData.ClassId, candidateClassEducationDocumentRawData.EducationLevelRatingHistoryForCandidateClasses, candidateClassEducationDocumentRawData.EducationLevelDocumentDatas, candidateClassEducationDocumentRawData.TestDriveDocumentDatas);
                // A null or empty result writes no file for that pair.
                if (educationDocument != null && educationDocument.Length > 0)
                {
                    // The path is relative, so the file lands in the current working directory;
                    // the pair (3, 5) gives __test_education_doc_3_5.pdf.
                    System.IO.File.WriteAllBytes("__test_education_doc_" + candidateClassEducationDocumentRawData.CandidateId.ToString() + "_" + candidateClassEducationDocumentRawData.ClassId.ToString() + ".pdf", educationDocument);
                }

            }
        }

        #endregion

        #endregion
    }
}

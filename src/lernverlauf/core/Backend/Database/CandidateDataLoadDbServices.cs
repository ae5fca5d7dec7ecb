/*
 * Reads candidate records and the data recorded against them out of the SQLite database and turns
 * each row into a data object. Each method gets a command from the connection returned by
 * DatabaseServices.GetDbConnection, builds its SQL text, reads rows into objects and closes the
 * reader before it returns. Many methods take a dataKey string that is put into table names of the
 * form schueler_<dataKey>..., and a switch on that key picks the columns that hold its ids. Many
 * loaders keep only rows of the current schueler_fahrstunden row, the one whose ende is null,
 * unless loadHistory is true. The documentation and fault loaders also add entries from
 * schueler_eigeneelemente, whose inhalt column holds JSON that is turned into typed elements.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using lernverlauf.core.Backend.Data;
using protokoll.backend.Backend.Util;
using Newtonsoft.Json;
using SkiaSharp;

namespace lernverlauf.core.Backend.Database
{
    /// <summary>
    /// Has no fields. The methods share only the connection that DatabaseServices.GetDbConnection
    /// hands out. Within a method, one command object is often reused: its reader is closed, the
    /// command gets new text and is executed again.
    /// </summary>
    internal class CandidateDataLoadDbServices
    {
        /// <summary>
        /// Works in two passes over one command. The first pass groups every schueler_klassen row
        /// by schueler_id. The second pass reads the schueler rows ordered by nachname and attaches
        /// each candidate's group from the first pass. With loadDetails true, every candidate then
        /// costs two more queries: one for sessions and one for additional data.
        /// </summary>
        public static List<Candidate> LoadCandidateList(bool loadDetails = true)
        {
            List<Candidate> candidateList = new List<Candidate>();

            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // Maps each schueler_id to all of its class rows. For example, rows (schueler_id 7,
            // klasse_id 2) and (7, 3) give key 7 a list of two ExaminationClass entries. A
            // candidate with no rows here gets no key.
            var examinationClasses =
                new Dictionary<int, List<ExaminationClass>>();
            
            // The left join keeps a schueler_klassen row even when klassen has no matching id. In
            // that case klasse is null and the Caption becomes an empty string through
            // Convert.ToString. klasse_id itself is converted with no null check.
            dbCommand.CommandText =
                "select schueler_klassen.*, klassen.bezeichnung as klasse from schueler_klassen left join klassen on klassen.id = klasse_id";

            // This reader must be closed before the same dbCommand gets its second query below.
            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // The first row seen for a schueler_id creates its list, and later rows for that
                // id append to it. The schueler_id value is converted again on each use instead of
                // being kept in a local.
                if (!examinationClasses.ContainsKey(Convert.ToInt32(reader["schueler_id"])))
                {
                    examinationClasses.Add(Convert.ToInt32(reader["schueler_id"]),
                        new List<ExaminationClass>());
                }

                examinationClasses[Convert.ToInt32(reader["schueler_id"])].Add(new ExaminationClass
                {
                    Id = Convert.ToInt32(reader["klasse_id"]),
                    Caption = Convert.ToString(reader["klasse"])
                });
            }
            
            reader.Close();
            
            
            // The left join keeps candidates that have no klasse_id or whose klasse_id has no
            // klassen row. The mapping below fills defaults for those candidates.
            dbCommand.CommandText =
                "select schueler.*, klassen.bezeichnung as klasse from schueler left join klassen on klasse_id = klassen.id order by nachname";

            reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // Null-safe fields get fixed defaults. Birthday becomes null, SyncState 0,
                // ExaminationClassId -1 and ExaminationClass "B". IsFinished is true only when
                // abgeschlossen equals 1, so 0, 2 or null all give false. ExaminationClasses is
                // null, not an empty list, for a candidate with no schueler_klassen rows.
                // fahrlehrer_id is converted with no null check.
                candidateList.Add(new Candidate
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Identifier = Convert.ToString(reader["identifier"]),
                    Birthday = reader["geburtsdatum"] != DBNull.Value
                        ? (DateTime?)Convert.ToDateTime(reader["geburtsdatum"])
                        : null,
                    PreName = Convert.ToString(reader["vorname"]),
                    SurName = Convert.ToString(reader["nachname"]),
                    ExaminerId = Convert.ToInt32(reader["fahrlehrer_id"]),
                    IsFinished = reader["abgeschlossen"] != DBNull.Value && Convert.ToInt32(reader["abgeschlossen"]) == 1,
                    SyncState = reader["transferstatus"] != DBNull.Value ? Convert.ToInt32(reader["transferstatus"]) : 0,
                    ExaminationClassId = reader["klasse_id"] != DBNull.Value ? Convert.ToInt32(reader["klasse_id"]) : -1,
                    ExaminationClass = reader["klasse"] != DBNull.Value ? Convert.ToString(reader["klasse"]) : "B",
                    ExaminationClasses = examinationClasses.ContainsKey(Convert.ToInt32(reader["id"]))
                        ? examinationClasses[Convert.ToInt32(reader["id"])]
                        : null
                });
            }

            reader.Close();

            // Both ForEach calls run only after the second reader is closed, so each per-candidate
            // query can use the shared connection. With 40 candidates this step runs 80 more
            // queries.
            if (loadDetails)
            {
                candidateList.ForEach(x => x.Sessions = LoadCandidateSessions(x.Id));
                candidateList.ForEach(x => x.AdditionalData = LoadAdditionalData(x.Id));
            }
            

            return candidateList;
        }

        /// <summary>
        /// Builds one candidate with the same column mapping as LoadCandidateList, but for a single
        /// id. The class rows are read first into a plain list. Unlike the list loader, a candidate
        /// with no class rows gets an empty ExaminationClasses list instead of null. Returns null
        /// when no schueler row has this id.
        /// </summary>
        public static Candidate LoadCandidate(int id)
        {
            Candidate candidate = null;
            var examinationClasses = new List<ExaminationClass>();
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // Only this candidate's schueler_klassen rows are read, so no grouping dictionary is
            // needed. The id is written into the SQL text as decimal digits.
            dbCommand.CommandText =
                "select schueler_klassen.*, klassen.bezeichnung as klasse from schueler_klassen left join klassen on klassen.id = klasse_id where schueler_id = " + id;

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                examinationClasses.Add(new ExaminationClass
                {
                    Id = Convert.ToInt32(reader["klasse_id"]),
                    Caption = Convert.ToString(reader["klasse"])
                });
            }

            reader.Close();
            
            // Reuses the same command after the class reader has been closed.
            dbCommand.CommandText =
                "select schueler.*, klassen.bezeichnung as klasse from schueler left join klassen on klasse_id = klassen.id where schueler.id = " + id;

            reader = dbCommand.ExecuteReader();

            // Only the first row the query returns is mapped. The where clause is on schueler.id,
            // and the left join to klassen keeps the candidate even without a class.
            if (reader.Read())
            {
                candidate = new Candidate
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Identifier = Convert.ToString(reader["identifier"]),
                    Birthday = reader["geburtsdatum"] != DBNull.Value
                        ? (DateTime?)Convert.ToDateTime(reader["geburtsdatum"])
                        : null,
                    PreName = Convert.ToString(reader["vorname"]),
                    SurName = Convert.ToString(reader["nachname"]),
                    ExaminerId = Convert.ToInt32(reader["fahrlehrer_id"]),
                    IsFinished = reader["abgeschlossen"] != DBNull.Value && Convert.ToInt32(reader["abgeschlossen"]) == 1,
                    SyncState = reader["transferstatus"] != DBNull.Value ? Convert.ToInt32(reader["transferstatus"]) : 0,
                    ExaminationClassId = reader["klasse_id"] != DBNull.Value ? Convert.ToInt32(reader["klasse_id"]) : -1,
                    ExaminationClass = reader["klasse"] != DBNull.Value ? Convert.ToString(reader["klasse"]) : "B",
                    ExaminationClasses = examinationClasses
                };
                
            }
            
            reader.Close();

            // Sessions and additional data are loaded only when a row was found. Callers must
            // handle the null return for an unknown id.
            if (candidate != null)
            {
                candidate.Sessions = LoadCandidateSessions(id);
                candidate.AdditionalData = LoadAdditionalData(id);
            }

            return candidate;
        }

        /// <summary>
        /// Returns the candidate's klasse_id, or 5 when there is no schueler row or the column is
        /// null. A caller cannot tell those two cases apart from a stored class 5.
        /// </summary>
        public static int LoadCandidateClassId(int candidateId)
        {
            var classId = 5;
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "select klasse_id from schueler where id = " + candidateId;
            var reader = dbCommand.ExecuteReader();
            // The && stops before the column is read when Read finds no row, so a missing
            // candidate never reaches the indexer.
            if(reader.Read() && reader["klasse_id"] != DBNull.Value)
            {
                classId = Convert.ToInt32(reader["klasse_id"]);
            }
            reader.Close();
            return classId;
        }

        /// <summary>
        /// Looks up typ_id of the schueler_fahrstunden row that is still open (ende is null) for
        /// this candidate and class. Returns 0 when there is no such row or its typ_id is null. The
        /// query has no order by, so if several open rows match, only the first one SQLite returns
        /// is used.
        /// </summary>
        public static int GetCurrentSessionType(int candidateId, int classId)
        {
            var typeId = 0;
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText =
                "select typ_id from schueler_fahrstunden where ende is null and schueler_id = " + candidateId +
                " and klasse_id = " + classId;
            var reader = dbCommand.ExecuteReader();
            if(reader.Read() && reader["typ_id"] != DBNull.Value)
            {
                typeId = Convert.ToInt32(reader["typ_id"]);
            }
            reader.Close();

            return typeId;
        }

        /// <summary>
        /// Like GetCurrentSessionType, but it returns the klasse_id of an open schueler_fahrstunden
        /// row in any class. The fallback is 5 when no open row exists or its klasse_id is null.
        /// </summary>
        public static int GetCurrentSessionExaminationClass(int candidateId)
        {
            var classId = 5;
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText =
                "select klasse_id from schueler_fahrstunden where ende is null and schueler_id = " + candidateId;
            var reader = dbCommand.ExecuteReader();
            if(reader.Read() && reader["klasse_id"] != DBNull.Value)
            {
                classId = Convert.ToInt32(reader["klasse_id"]);
            }
            reader.Close();
            return classId;
        }

        /// <summary>
        /// Reads every fahrlehrer row. There is no order by, so the list comes in the order SQLite
        /// returns the rows. Null name or number columns become empty strings through
        /// Convert.ToString.
        /// </summary>
        public static List<Examiner> LoadExaminerList()
        {
            List<Examiner> examinerList = new List<Examiner>();

            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "select * from fahrlehrer";

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                examinerList.Add(new Examiner
                {
                    Id = Convert.ToInt32(reader["id"]),
                    PreName = Convert.ToString(reader["vorname"]),
                    SurName = Convert.ToString(reader["nachname"]),
                    Number = Convert.ToString(reader["fahrlehrernummer"]),
                });
            }

            reader.Close();

            return examinerList;
        }
        
        /// <summary>
        /// driveId is matched against the id of schueler_&lt;dataKey&gt;beurteilung_lernstand. That
        /// row's fahrstunde_id leads to schueler_fahrstunden, whose fahrlehrer_id leads to
        /// fahrlehrer. When the chain breaks at any join, the returned examiner keeps Id -1 and
        /// empty strings.
        /// </summary>
        public static Examiner LoadExaminerOverRatingInfos(int driveId, string dataKey)
        {
            var examiner = new Examiner
            {
                Id = -1,
                SurName = String.Empty,
                PreName = String.Empty,
                Number = String.Empty
            };
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // dataKey goes straight in front of "beurteilung" with no separator. For example,
            // "fahraufgabe" reads schueler_fahraufgabebeurteilung_lernstand.
            dbCommand.CommandText = "select c.id, c.vorname, c.nachname, c.fahrlehrernummer from schueler_" + dataKey + "beurteilung_lernstand a";
            dbCommand.CommandText += " inner join schueler_fahrstunden b ON a.fahrstunde_id = b.id";
            dbCommand.CommandText += " inner join fahrlehrer c ON b.fahrlehrer_id = c.id";
            dbCommand.CommandText += " where a.id = " + driveId;

            var reader = dbCommand.ExecuteReader();

            // A loop instead of a single Read: if several rows came back, each one would overwrite
            // the fields and the last one would win.
            while (reader.Read())
            {
                examiner.Id = Convert.ToInt32(reader["id"]);
                examiner.PreName = Convert.ToString(reader["vorname"]);
                examiner.SurName = Convert.ToString(reader["nachname"]);
                examiner.Number = Convert.ToString(reader["fahrlehrernummer"]);
            }

            reader.Close();

            return examiner;
        }
        
        /// <summary>
        /// Finds the fahrlehrer of one schueler_fahrstunden row through a scalar subquery on its
        /// fahrlehrer_id. If no such row exists, the subquery yields null, the outer where matches
        /// nothing, and the placeholder with Id -1 is returned.
        /// </summary>
        public static Examiner LoadExaminerOverCandidateSessionId(int candidateSessionId)
        {
            var examiner = new Examiner
            {
                Id = -1,
                SurName = String.Empty,
                PreName = String.Empty,
                Number = String.Empty
            };
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "select a.id, a.vorname, a.nachname, a.fahrlehrernummer from fahrlehrer a";
            dbCommand.CommandText += " where a.id = (select fahrlehrer_id from schueler_fahrstunden b where b.id = " + candidateSessionId + ")";

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                examiner.Id = Convert.ToInt32(reader["id"]);
                examiner.PreName = Convert.ToString(reader["vorname"]);
                examiner.SurName = Convert.ToString(reader["nachname"]);
                examiner.Number = Convert.ToString(reader["fahrlehrernummer"]);
            }

            reader.Close();

            return examiner;
        }
        
        /// <summary>
        /// Returns typ_id of the schueler_fahrstunden row referenced by the lernstand row with id
        /// educationLevelId. Returns -1 when nothing matches. For a missing lernstand id, MAX gives
        /// null, and "a.id = null" matches no row.
        /// </summary>
        public static int LoadCurrentDriveTypeFromEducationLevel(string dataKey, int educationLevelId)
        {
            var driveType = -1;
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // MAX turns the subquery into a single value even if the where clause matched more
            // than one row.
            dbCommand.CommandText = "SELECT a.typ_id FROM schueler_fahrstunden a WHERE a.id = ";
            dbCommand.CommandText += "(SELECT MAX(b.fahrstunde_id) FROM schueler_" + dataKey + "beurteilung_lernstand b WHERE b.id = " +
                                     educationLevelId + ")";

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // typ_id is converted with no null check. If the matched row has a null typ_id,
                // this conversion throws instead of returning -1.
                driveType = Convert.ToInt32(reader["typ_id"]);
            }

            reader.Close();

            return driveType;
        }

        /// <summary>
        /// Reads every schueler_fahrstunden row of the candidate in id order and joins klassen for
        /// the class caption. Each row is mapped separately so that one bad row does not stop the
        /// rest.
        /// </summary>
        public static List<CandidateSession> LoadCandidateSessions(int candidateId)
        {
            var candidateSessions = new List<CandidateSession>();

            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "";
            dbCommand.CommandText += "select ";
            dbCommand.CommandText += "schueler_fahrstunden.id, ";
            dbCommand.CommandText += "schueler_fahrstunden.schueler_id, ";
            dbCommand.CommandText += "schueler_fahrstunden.klasse_id, ";
            dbCommand.CommandText += "schueler_fahrstunden.fahrlehrer_id, ";
            dbCommand.CommandText += "schueler_fahrstunden.typ_id, ";
            // Rewrites the stored ende and start text before it is converted. SQLite's substr
            // counts from 1, so substr(x, 0, 11) yields the first 10 characters. substr(x, 11, 9)
            // yields characters 11 to 19, in which dashes become colons. For a value laid out as
            // "yyyy-MM-dd HH-mm-ss", the result is "yyyy-MM-dd HH:mm:ss", and only the time part's
            // dashes are changed.
            dbCommand.CommandText += "SUBSTR(schueler_fahrstunden.ende, 0, 11) || REPLACE(SUBSTR(schueler_fahrstunden.ende, 11, 9), '-', ':') AS ende, ";
            dbCommand.CommandText += "SUBSTR(schueler_fahrstunden.start, 0, 11) || REPLACE(SUBSTR(schueler_fahrstunden.start, 11, 9), '-', ':') AS start, ";
            dbCommand.CommandText += "schueler_fahrstunden.erinnerung, ";
            dbCommand.CommandText += "schueler_fahrstunden.datum, ";
            dbCommand.CommandText += "schueler_fahrstunden.uebungzeitbis, ";
            dbCommand.CommandText += "schueler_fahrstunden.uebungzeitvon, ";
            dbCommand.CommandText += "schueler_fahrstunden.autobahnzeitbis, ";
            dbCommand.CommandText += "schueler_fahrstunden.autobahnzeitvon, ";
            dbCommand.CommandText += "schueler_fahrstunden.nachtzeitbis, ";
            dbCommand.CommandText += "schueler_fahrstunden.nachtzeitvon, ";
            dbCommand.CommandText += "schueler_fahrstunden.ueberlandzeitbis, ";
            dbCommand.CommandText += "schueler_fahrstunden.ueberlandzeitvon, ";
            dbCommand.CommandText += "schueler_fahrstunden.uebung, ";
            dbCommand.CommandText += "schueler_fahrstunden.autobahn, ";
            dbCommand.CommandText += "schueler_fahrstunden.nacht, ";
            dbCommand.CommandText += "schueler_fahrstunden.ueberland, ";
            dbCommand.CommandText += "schueler_fahrstunden.uebungdauer, ";
            dbCommand.CommandText += "schueler_fahrstunden.autobahndauer, ";
            dbCommand.CommandText += "schueler_fahrstunden.nachtdauer, ";
            dbCommand.CommandText += "schueler_fahrstunden.ueberlanddauer,";
            dbCommand.CommandText += "schueler_fahrstunden.uebunggfa,";
            dbCommand.CommandText += "schueler_fahrstunden.autobahngfa, ";
            dbCommand.CommandText += "schueler_fahrstunden.nachtgfa, ";
            dbCommand.CommandText += "schueler_fahrstunden.ueberlandgfa,";
            dbCommand.CommandText += "schueler_fahrstunden.unterschriftschueler, ";
            dbCommand.CommandText += "schueler_fahrstunden.unterschriftfahrlehrer, ";
            dbCommand.CommandText += "klassen.bezeichnung as klasse from schueler_fahrstunden ";
            // Filters on schueler_id only, so sessions of all classes are returned. Ordering by id
            // keeps them in insertion order when ids are assigned in ascending order.
            dbCommand.CommandText += "left join klassen on klassen.id = klasse_id where schueler_id = "+ candidateId + " order by schueler_fahrstunden.id";

            var reader = dbCommand.ExecuteReader();

            // A row whose conversion throws, for example one with a null start or klasse_id, is
            // logged and left out. The loop then moves on to the next row.
            while (reader.Read())
            {
                try
                {
                    candidateSessions.Add(new CandidateSession
                    {
                        Id = Convert.ToInt32(reader["id"]),
                        ExaminationClassId = Convert.ToInt32(reader["klasse_id"]),
                        ExaminationClass = Convert.ToString(reader["klasse"]),
                        EndTime = reader["ende"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(reader["ende"]) : null,
                        StartTime = Convert.ToDateTime(reader["start"]),
                        // The day report's header shows the lesson's hours: the time of day of its
                        // start and end (empty while it is open), the window its entries come from.
                        CustomStartTime = Convert.ToDateTime(reader["start"]).ToString("HH:mm"),
                        CustomEndTime = reader["ende"] != DBNull.Value ? Convert.ToDateTime(reader["ende"]).ToString("HH:mm") : "",
                        Reminder = Convert.ToString(reader["erinnerung"]),
                        Date = reader["datum"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(reader["datum"]) : null,
                        CustomEndTimeExhibition = reader["uebungzeitbis"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["uebungzeitbis"]),
                        CustomStartTimeExhibition = reader["uebungzeitvon"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["uebungzeitvon"]),
                        CustomEndTimeFreeway = reader["autobahnzeitbis"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["autobahnzeitbis"]),
                        CustomStartTimeFreeway = reader["autobahnzeitvon"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["autobahnzeitvon"]),
                        CustomEndTimeNightDrive = reader["nachtzeitbis"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["nachtzeitbis"]),
                        CustomStartTimeNightDrive = reader["nachtzeitvon"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["nachtzeitvon"]),
                        CustomEndTimeOverland = reader["ueberlandzeitbis"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["ueberlandzeitbis"]),
                        CustomStartTimeOverland = reader["ueberlandzeitvon"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["ueberlandzeitvon"]),
                        IsExhibition = reader["uebung"] != DBNull.Value && Convert.ToInt32(reader["uebung"]) == 1,
                        IsFreeway = reader["autobahn"] != DBNull.Value && Convert.ToInt32(reader["autobahn"]) == 1,
                        IsNightDrive = reader["nacht"] != DBNull.Value && Convert.ToInt32(reader["nacht"]) == 1,
                        IsOverland = reader["ueberland"] != DBNull.Value && Convert.ToInt32(reader["ueberland"]) == 1,
                        DurationExhibition = reader["uebungdauer"] != DBNull.Value
                            ? Convert.ToInt32(reader["uebungdauer"])
                            : 0,
                        DurationFreeway = reader["autobahndauer"] != DBNull.Value
                            ? Convert.ToInt32(reader["autobahndauer"])
                            : 0,
                        DurationNightDrive = reader["nachtdauer"] != DBNull.Value
                            ? Convert.ToInt32(reader["nachtdauer"])
                            : 0,
                        DurationOverland = reader["ueberlanddauer"] != DBNull.Value
                            ? Convert.ToInt32(reader["ueberlanddauer"])
                            : 0,

                        IsExhibitionBasicDrivingTask = reader["uebunggfa"] != DBNull.Value &&
                                                       Convert.ToInt32(reader["uebunggfa"]) == 1,
                        IsFreewayBasicDrivingTask = reader["autobahngfa"] != DBNull.Value &&
                                                    Convert.ToInt32(reader["autobahngfa"]) == 1,
                        IsNightDriveBasicDrivingTask = reader["nachtgfa"] != DBNull.Value &&
                                                       Convert.ToInt32(reader["nachtgfa"]) == 1,
                        IsOverlandBasicDrivingTask = reader["ueberlandgfa"] != DBNull.Value &&
                                                     Convert.ToInt32(reader["ueberlandgfa"]) == 1,
                        SignatureCandidate = reader["unterschriftschueler"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["unterschriftschueler"]),
                        SignatureExaminer = reader["unterschriftfahrlehrer"] == DBNull.Value
                            ? ""
                            : Convert.ToString(reader["unterschriftfahrlehrer"]),
                        SessionType = reader["typ_id"] != DBNull.Value ? Convert.ToInt32(reader["typ_id"]) : 0
                    });
                }
                catch (Exception e)
                {
                    // The log entry carries the candidate id, the exception message and the stack
                    // trace, at Critical level. The failed session is not added to the list.
                    LoggingServices.Log("error getting candidate sessions " + candidateId + " - " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Critical);
                }
                
            }

            reader.Close();

            return candidateSessions;
        }

        /// <summary>
        /// Builds a map from feld to wert for one candidate. The indexer is used instead of Add, so
        /// when two rows share a feld the later row replaces the earlier one instead of throwing.
        /// Null values become empty strings.
        /// </summary>
        public static Dictionary<string, string > LoadAdditionalData(int candidateId)
        {
            var additionalData = new Dictionary<string, string>();

            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "select * from schueler_zusatzinfos where schueler_id = " + candidateId;

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                additionalData[Convert.ToString(reader["feld"])] = Convert.ToString(reader["wert"]);
            }
            reader.Close();
            return additionalData;
        }

        /// <summary>
        /// Collects documentation entries from two sources. The first is rows of
        /// schueler_&lt;dataKey&gt;_dokumentation, which has an underscore before "dokumentation",
        /// for this candidate and class. The second is custom elements from schueler_eigeneelemente
        /// whose art equals dataKey. With loadCaption true, the first query also joins the caption
        /// table chosen by the switch.
        /// </summary>
        public static List<CandidateDocumentation> LoadDocumentation(int candidateId, int classId, string dataKey, bool loadCaption = false)
        {
            var docs = new List<CandidateDocumentation>();

            // These defaults hold for any dataKey the switch does not list. groupIdField stays
            // null, which makes GroupId 0 for every row.
            var dataIdField = "";
            string groupIdField = null;
            string subGroupIdField = null;

            var useTime = false;
            var loadType = true;
            
            var sqlRating = "";
            var sqlJoin = "";
            // Without a group join, a literal empty column named captiongroup is selected. This
            // lets the reader index "captiongroup" whenever loadCaption is true.
            var sqlCaptionGroup = "'' as captiongroup";
            var sqlJoinHelp = "";

            switch (dataKey)
            {
                // fahraufgabe entries are grouped by fahraufgabe_id. Each entry is a
                // teilfahraufgabenaufgabe_id, and its caption comes from teilfahraufgabenaufgaben.
                case "fahraufgabe":
                    groupIdField = "fahraufgabe_id";
                    dataIdField = "teilfahraufgabenaufgabe_id";
                    sqlRating = "teilfahraufgabenaufgaben.bezeichnung as caption";
                    sqlJoin = "left join teilfahraufgabenaufgaben on teilfahraufgabenaufgaben.id = teilfahraufgabenaufgabe_id";
                    break;
                // ausbildungsfahrt is the only key with a group caption. It comes from the extra
                // join to ausbildungsfahrtbereiche on the documentation table's
                // ausbildungsfahrt_id.
                case "ausbildungsfahrt":
                    groupIdField = "ausbildungsfahrt_id";
                    dataIdField = "ausbildungsfahrtenteil_id";
                    sqlRating = "ausbildungsfahrtenteil.bezeichnung as caption";
                    sqlJoin = "left join ausbildungsfahrtenteil on ausbildungsfahrtenteil.id = ausbildungsfahrtenteil_id";
                    sqlCaptionGroup = "ausbildungsfahrtbereiche.bezeichnung as captiongroup";
                    sqlJoinHelp = "left join ausbildungsfahrtbereiche on schueler_ausbildungsfahrt_dokumentation.ausbildungsfahrt_id = ausbildungsfahrtbereiche.id";
                    break;
                // pruefungsvorbereitung has no group column, so its GroupId is 0.
                case "pruefungsvorbereitung":
                    dataIdField = "teilfahraufgabe_id";
                    sqlRating = "pruefungsvorbereitungteilfahraufgaben.bezeichnung as caption";
                    sqlJoin = "left join pruefungsvorbereitungteilfahraufgaben on " + 
                              "pruefungsvorbereitungteilfahraufgaben.id = teilfahraufgabe_id";
                    break;
                case "grundfahraufgabe":
                    groupIdField = "grundfahraufgabebereich_id";
                    dataIdField = "grundfahraufgabe_id";
                    sqlRating = "grundfahraufgaben.bezeichnung as caption";
                    sqlJoin = "left join grundfahraufgaben on grundfahraufgaben.id = grundfahraufgabe_id";
                    break;
                case "basisausbildungaufgabe":
                    groupIdField = "basisausbildungaufgabe_id";
                    dataIdField = "basisausbildungunteraufgabe_id";
                    sqlRating = "basisausbildungunteraufgaben.bezeichnung as caption";
                    sqlJoin = "left join basisausbildungunteraufgaben on basisausbildungunteraufgaben.id = basisausbildungunteraufgabe_id";
                    break;
                // For the two fahrtechnisch keys the id column is the key plus "_id", for example
                // fahrtechnischerabschluss_id. They set no group column.
                case "fahrtechnischerabschluss":
                    dataIdField = dataKey + "_id";
                    useTime = true;
                    loadType = false;
                    sqlRating = "fahrtechnischeabschluesse.bezeichnung as caption";
                    sqlJoin = "left join fahrtechnischeabschluesse on fahrtechnischeabschluesse.id = fahrtechnischerabschluss_id";
                    break;
                case "fahrtechnischevorbereitung":
                    dataIdField = dataKey + "_id";
                    useTime = true;
                    loadType = false;
                    sqlRating = "fahrtechnischevorbereitungen.bezeichnung as caption";
                    sqlJoin = "left join fahrtechnischevorbereitungen on fahrtechnischevorbereitungen.id = fahrtechnischevorbereitung_id";
                    break;
            }
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // Worked example for dataKey "fahraufgabe", candidate 3, class 5 and loadCaption true:
            // "select *,teilfahraufgabenaufgaben.bezeichnung as caption,'' as captiongroup from
            // schueler_fahraufgabe_dokumentation left join teilfahraufgabenaufgaben on ... where
            // schueler_id = 3 and klasse_id = 5". With loadCaption false, both the extra columns
            // and the joins are left out.
            dbCommand.CommandText =
                "select *" + ( loadCaption ? "," + sqlRating + "," + sqlCaptionGroup : "" ) + " from schueler_" + dataKey + "_dokumentation " +
                (loadCaption ? sqlJoin + " " + sqlJoinHelp : "") +
                " where schueler_id = " + candidateId + " and klasse_id = " + classId;

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // A null typ_id gives TypeId 0. schueler_id, id, zeit and the key's id column are
                // converted with no null check. Caption and CaptionGroup stay empty unless
                // loadCaption is true.
                docs.Add(new CandidateDocumentation
                {
                    CandidateId = Convert.ToInt32(reader["schueler_id"]),
                    DataId = Convert.ToInt32(reader[dataIdField]),
                    Id = Convert.ToInt32(reader["id"]),
                    Time = Convert.ToDateTime(reader["zeit"]),
                    TypeId = reader["typ_id"] != DBNull.Value ? Convert.ToInt32(reader["typ_id"]) : 0,
                    GroupId = groupIdField == null ? 0 : Convert.ToInt32(reader[groupIdField]),
                    SubGroupId = subGroupIdField == null ? 0 : Convert.ToInt32(reader[subGroupIdField]),
                    Caption = loadCaption ? Convert.ToString(reader["caption"]) : "",
                    CaptionGroup = loadCaption ? Convert.ToString(reader["captiongroup"]) : ""
                });
            }
            
            reader.Close();

            // Custom elements are matched on art equal to the bare dataKey. LoadFaults uses
            // dataKey plus "_fehler" for the same table. The left join supplies inhalt, the JSON
            // body of the element.
            dbCommand.CommandText =
                "select schueler_eigeneelemente.*, inhalt from schueler_eigeneelemente left join eigeneelemente on element_id = eigeneelemente.id " +
                " where schueler_id = " + candidateId + " and art = '" + dataKey + "' and klasse_id = " + classId;

            reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // Any failure in a row is swallowed without logging, and that row is left out.
                // Failures include a null typ_id, bad JSON, or JSON that is null.
                try
                {
                    DocumentationElement documentationElement = null;
                    var doc = new CandidateDocumentation
                    {
                        CandidateId = Convert.ToInt32(reader["schueler_id"]),
                        Id = Convert.ToInt32(reader["id"]),
                        TypeId = Convert.ToInt32(reader["typ_id"]),
                        Time = Convert.ToDateTime(reader["zeit"]),
                        CustomElementId = Convert.ToString(reader["element_id"]),
                        CaptionGroup = ""
                    };
                    
                    // Each key's JSON is read into its own element type. Where that type carries a
                    // parent id, it becomes GroupId. pruefungsvorbereitung has no case, so its
                    // custom elements stay null and are never added.
                    switch (dataKey)
                    {
                        case "grundfahraufgabe":
                            var elementGrundfahraufgabe =
                                JsonConvert.DeserializeObject<BasicDrivingTask>(Convert.ToString(reader["inhalt"]));
                            documentationElement = elementGrundfahraufgabe;
                            doc.GroupId = elementGrundfahraufgabe.AreaId;
                            break;
                        case "fahraufgabe":
                            var elementFahraufgabe =
                                JsonConvert.DeserializeObject<DrivingSubTaskTask>(
                                    Convert.ToString(reader["inhalt"]));
                            documentationElement = elementFahraufgabe;
                            doc.GroupId = elementFahraufgabe.DrivingTaskId;
                            break;
                        case "basisausbildungaufgabe":
                            var elementBasisausbildungaufgabe =
                                JsonConvert.DeserializeObject<BaseEducationSubTask>(
                                    Convert.ToString(reader["inhalt"]));
                            documentationElement = elementBasisausbildungaufgabe;
                            doc.GroupId = elementBasisausbildungaufgabe.TaskId;
                            break;
                        case "ausbildungsfahrt":
                            var elementAusbildungsfahrt =
                                JsonConvert.DeserializeObject<EducationDrivePart>(
                                    Convert.ToString(reader["inhalt"]));
                            documentationElement = elementAusbildungsfahrt;
                            // Custom ausbildungsfahrt entries get a fixed group caption instead of
                            // the caption that the first query joins from
                            // ausbildungsfahrtbereiche.
                            doc.CaptionGroup = "Ausbildungsfahrt";
                            doc.GroupId = elementAusbildungsfahrt.EducationDriveId;
                            break;
                        case "fahrtechnischevorbereitung":
                            var elementFahrtechnischevorbereitung =
                                JsonConvert.DeserializeObject<DrivePreparation>(
                                    Convert.ToString(reader["inhalt"]));
                            documentationElement = elementFahrtechnischevorbereitung;
                            break;
                        case "fahrtechnischerabschluss":
                            var elementFahrtechnischerabschluss =
                                JsonConvert.DeserializeObject<DriveFinish>(
                                    Convert.ToString(reader["inhalt"]));
                            documentationElement = elementFahrtechnischerabschluss;
                            break;
                    }

                    // Caption comes from the element's JSON whatever loadCaption is set to. Only
                    // rows whose key matched a case reach the list.
                    if (documentationElement != null)
                    {
                        doc.Caption = documentationElement.Caption;
                        docs.Add(doc);
                    }
                }
                catch (Exception)
                {
                    
                }
            }
            
            reader.Close();
            
            return docs;
        }

        /// <summary>
        /// Reads rows of schueler_&lt;dataKey&gt;_dokumentationbewertung for the candidate and
        /// class. The switch only picks which column becomes DataId; keys without a case get DataId
        /// 0. The whole query is inside a try, so any failure ends the read and returns whatever
        /// rows were already added, possibly none.
        /// </summary>
        public static List<CandidateDocumentation> LoadDocumentationRating(int candidateId, int classId, string dataKey)
        {
            var docs = new List<CandidateDocumentation>();

            var dataIdField = "";

            switch (dataKey)
            {
                case "fahraufgabe":
                    dataIdField = "fahraufgabe_id";
                    break;
                case "ausbildungsfahrt":
                    dataIdField = "ausbildungsfahrt_id";
                    break;
                // Here pruefungsvorbereitung reads fahraufgabe_id, whereas LoadDocumentation reads
                // teilfahraufgabe_id for the same key.
                case "pruefungsvorbereitung":
                    dataIdField = "fahraufgabe_id";
                    break;
                case "grundfahraufgabe":
                    dataIdField = "grundfahraufgabebereich_id";
                    break;
                case "basisausbildungaufgabe":
                    dataIdField = "basisausbildungaufgabe_id";
                    break;
            }

            try
            {
                var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
                dbCommand.CommandText =
                    "select * from schueler_" + dataKey + "_dokumentationbewertung where schueler_id = " + candidateId +
                    " and klasse_id = " + classId;

                var reader = dbCommand.ExecuteReader();

                while (reader.Read())
                {
                    // bewertung, typ_id and zeit are converted with no null check. A null in any
                    // of them throws, and the catch below then ends the whole read.
                    docs.Add(new CandidateDocumentation
                    {
                        CandidateId = Convert.ToInt32(reader["schueler_id"]),
                        DataId = String.IsNullOrEmpty(dataIdField) ? 0 : Convert.ToInt32(reader[dataIdField]),
                        Id = Convert.ToInt32(reader["id"]),
                        Time = Convert.ToDateTime(reader["zeit"]),
                        Rating = Convert.ToInt32(reader["bewertung"]),
                        TypeId = Convert.ToInt32(reader["typ_id"]),
                    });
                }

                reader.Close();
            }
            catch (Exception)
            {
            }

            return docs;
        }

        /// <summary>
        /// Reads schueler_&lt;dataKey&gt;beurteilung_bewertung. When loadObservationRating is true,
        /// kompetenzbereich_id is used both as the not-null filter and as DataId. Otherwise the
        /// key's item column from the switch is used for both.
        /// </summary>
        public static List<CandidateSummaryRating> LoadSummaryRatings(int candidateId, int classId, string dataKey, bool loadObservationRating, bool loadHistory = false)
        {
            var summaryRatings = new List<CandidateSummaryRating>();

            var dataIdField = "";
            string ratingDataIdField = null;
            // ratingDataIdField is set only for keys whose rows carry a parent id.
            // pruefungsvorbereitung and testfahrtgetriebe leave it null, so their RatingDataId is
            // 0.
            switch (dataKey)
            {
                case "pruefungsvorbereitung":
                    dataIdField = "teilfahraufgabe_id";
                    break;
                case "ausbildungsfahrt":
                    ratingDataIdField = "ausbildungsfahrt_id";
                    dataIdField = "ausbildungsfahrtenteil_id";
                    break;
                case "fahraufgabe":
                    ratingDataIdField = "teilfahraufgabe_id";
                    dataIdField = "teilfahraufgabenaufgabe_id";
                    break;
                case "grundfahraufgabe":
                    ratingDataIdField = "grundfahraufgabebereich_id";
                    dataIdField = "grundfahraufgabe_id";
                    break;
                case "basisausbildungaufgabe":
                    ratingDataIdField = "basisausbildungaufgabe_id";
                    dataIdField = "basisausbildungunteraufgabe_id";
                    break;
                case "testfahrtgetriebe":
                    dataIdField = "teilfahraufgabe_id";
                    break;
            }
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // Without history, rows must belong to a lernstand with abgeschlossen null whose
            // fahrstunde_id is the open schueler_fahrstunden row of this candidate and class. If
            // no row is open, the scalar subquery gives null, "fahrstunde_id = null" matches
            // nothing, and the list is empty. If several rows are open, SQLite uses the first one
            // the subquery returns.
            dbCommand.CommandText =
                "select * from schueler_" + dataKey + "beurteilung_bewertung where schueler_id = " + candidateId +
                " and klasse_id = " + classId + " and " + (loadObservationRating ? "kompetenzbereich_id" : dataIdField) +
                " is not null" +
                (loadHistory ? "" : 
                    " and lernstand_id in (select id from schueler_" + dataKey + "beurteilung_lernstand" +
                    " where abgeschlossen is null and fahrstunde_id = " +
                    "(select id from schueler_fahrstunden where ende is null and schueler_id = " + candidateId +
                    " and klasse_id = " + classId + "))");

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // CandidateId is taken from the argument, not from the row. wertung_id becomes
                // Rating with no null check. RatingDataId falls back to 0 when the key has no such
                // column or the column is null.
                summaryRatings.Add(new CandidateSummaryRating
                {
                    CandidateId = candidateId,
                    EducationLevelId = Convert.ToInt32(reader["lernstand_id"]),
                    DataId = Convert.ToInt32(reader[loadObservationRating ? "kompetenzbereich_id" : dataIdField]),
                    RatingDataId = ratingDataIdField == null || reader[ratingDataIdField] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(reader[ratingDataIdField]),
                    Id = Convert.ToInt32(reader["id"]),
                    TypeId = Convert.ToInt32(reader["typ_id"]),
                    Time = Convert.ToDateTime(reader["zeit"]),
                    Rating = Convert.ToInt32(reader["wertung_id"])
                });
            }

            reader.Close();

            return summaryRatings;
        }

        /// <summary>
        /// Collects faults from two sources. The first is rows of
        /// schueler_&lt;dataKey&gt;beurteilung_fehler, joined to the key's fault table when it has
        /// one. The second is custom faults in schueler_eigeneelemente whose art is dataKey plus
        /// "_fehler". For custom faults, ColumnId and TypeId come from the element's JSON.
        /// </summary>
        public static List<CandidateFault> LoadFaults(int candidateId, int classId, string dataKey, bool loadHistory = false)
        {
            var faults = new List<CandidateFault>();

            var dataIdField = "";
            string subDataIdField = null;
            string ratingDataIdField = null;

            // An empty faultTable means the first query has no join. typeField is added to the
            // select list and supplies the typ_id that the mapping reads.
            var faultTable = "";
            var typeField = "typ_id";
            switch (dataKey)
            {
                case "pruefungsvorbereitung":
                    dataIdField = "fahraufgabe_id";
                    subDataIdField = "teilfahraufgabe_id";
                    faultTable = "pruefungsvorbereitungfehler";
                    break;
                case "testfahrtgetriebe":
                    dataIdField = "fahraufgabe_id";
                    subDataIdField = "teilfahraufgabe_id";
                    faultTable = "testfahrtgetriebefehler";
                    break;
                // ausbildungsfahrt is the only key whose faults carry a RatingDataId, taken from
                // ausbildungsfahrtbereich_id.
                case "ausbildungsfahrt":
                    ratingDataIdField = "ausbildungsfahrtbereich_id";
                    dataIdField = "ausbildungsfahrt_id";
                    subDataIdField = "ausbildungsfahrtenteil_id";
                    faultTable = "ausbildungsfahrtenfehler";
                    break;
                case "fahraufgabe":
                    subDataIdField = "teilfahraufgabe_id";
                    dataIdField = "teilfahraufgabenaufgabe_id";
                    faultTable = "fahraufgabenfehler";
                    break;
                case "grundfahraufgabe":
                    dataIdField = "grundfahraufgabe_id";
                    // No fault catalogue to join, so TypeId is 0 here as well.
                    typeField = "0 as typ_id";
                    break;
                case "basisausbildungaufgabe":
                    dataIdField = "basisausbildungunteraufgabe_id";
                    subDataIdField = "basisausbildungaufgabe_id";
                    faultTable = "basisausbildungfehler";
                    // Unlike grundfahraufgabe, this key still joins basisausbildungfehler. The
                    // literal column is selected instead of the catalogue's typ_id.
                    typeField = "0 as typ_id";
                    break;
            }

            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // Each row of the student's beurteilung_fehler table is joined to its catalogue entry
            // by fehler_id, where the key has a catalogue. The left join keeps rows whose fault is
            // missing from the catalogue.
            dbCommand.CommandText =
                "select schueler_" + dataKey + "beurteilung_fehler.*, " + typeField + " from schueler_" + dataKey +
                "beurteilung_fehler" + (faultTable == "" ? "" : " left join " + faultTable + " on " + faultTable +
                ".id = fehler_id") + " where schueler_id = " + candidateId + " and klasse_id = " + classId +
                (loadHistory ? "" :
                    " and lernstand_id in (select id from schueler_" + dataKey + "beurteilung_lernstand" +
                    " where abgeschlossen is null and fahrstunde_id = " +
                    "(select id from schueler_fahrstunden where ende is null and schueler_id = " + candidateId + 
                    " and klasse_id = " + classId + "))");

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // Nullable columns fall back to 0: kompetenzbereich_id for ColumnId, fehler_id for
                // FaultId, and the sub-id for DataSubId. id, lernstand_id, anzahl, zeit and the
                // key's data column are converted with no null check.
                faults.Add(new CandidateFault
                {
                    Id = Convert.ToInt32(reader["id"]),
                    EducationLevelId = Convert.ToInt32(reader["lernstand_id"]),
                    Count = Convert.ToInt32(reader["anzahl"]),
                    DataId = Convert.ToInt32(reader[dataIdField]),
                    RatingDataId = ratingDataIdField == null || reader[ratingDataIdField] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(reader[ratingDataIdField]),
                    CandidateId = candidateId,
                    Time = Convert.ToDateTime(reader["zeit"]),
                    ColumnId = reader["kompetenzbereich_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["kompetenzbereich_id"]),
                    FaultId = reader["fehler_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["fehler_id"]),
                    DataSubId = subDataIdField == null || reader[subDataIdField] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(reader[subDataIdField]),
                    TypeId = reader["typ_id"] != DBNull.Value ? Convert.ToInt32(reader["typ_id"]) : 0
                });
            }

            reader.Close();

            // Picks the query for custom faults. For a key in neither group, the command text is
            // left as the first query. The loop below then adds nothing for that key, because no
            // case in its switch matches.
            switch (dataKey)
            {
                case "fahraufgabe":
                case "grundfahraufgabe":
                case "basisausbildungaufgabe":
                case "pruefungsvorbereitung":
                case "testfahrtgetriebe":
                    // Custom faults are filtered on art equal to dataKey plus "_fehler" and on the
                    // same open-lernstand condition as the first query, unless loadHistory is
                    // true.
                    dbCommand.CommandText =
                        "select schueler_eigeneelemente.*, inhalt from schueler_eigeneelemente left join eigeneelemente on element_id = eigeneelemente.id " +
                        " where schueler_id = " + candidateId + " and klasse_id = " + classId + " and art = '" + dataKey + "_fehler'" + 
                        (loadHistory ? "" :
                            " and lernstand_id in (select id from schueler_" + dataKey + "beurteilung_lernstand" +
                            " where abgeschlossen is null and fahrstunde_id = " +
                            "(select id from schueler_fahrstunden where ende is null and schueler_id = " + candidateId +
                            " and klasse_id = " + classId + "))");
                    break;
                // The grouped subquery lists each distinct (lernstand_id,
                // ausbildungsfahrtbereich_id) pair from the fault table and supplies the bereich
                // id for custom faults. If one lernstand has faults in two bereiche, a custom
                // element row comes back once per bereich.
                case "ausbildungsfahrt":
                    dbCommand.CommandText =
                        "select a.*, b.inhalt, c.ausbildungsfahrtbereich_id from schueler_eigeneelemente a ";
                    dbCommand.CommandText +=
                        "left join eigeneelemente b on a.element_id = b.id ";
                    dbCommand.CommandText +=
                        "left join (select aa.lernstand_id, aa.ausbildungsfahrtbereich_id from schueler_ausbildungsfahrtbeurteilung_fehler aa ";
                    dbCommand.CommandText +=
                        "group by aa.lernstand_id, aa.ausbildungsfahrtbereich_id) AS c on a.lernstand_id = c.lernstand_id ";
                    // Here the art filter is on b, the eigeneelemente row, not on
                    // schueler_eigeneelemente. That row only exists when the left join found a
                    // match, so custom faults without an eigeneelemente row drop out.
                    dbCommand.CommandText += "where a.schueler_id = " + candidateId + " and a.klasse_id = " + classId +
                                             " and b.art = '" + dataKey + "_fehler'" +
                                             (loadHistory ? "" :
                                                 " and a.lernstand_id in (select id from schueler_" + dataKey +
                                                 "beurteilung_lernstand" +
                                                 " where abgeschlossen is null and fahrstunde_id = " +
                                                 "(select id from schueler_fahrstunden where ende is null and schueler_id = " +
                                                 candidateId +
                                                 " and klasse_id = " + classId + "))");
                    break;
            }

            reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // A row that fails to convert or to deserialize is dropped without logging, and
                // the loop goes on.
                try
                {
                    FaultElement faultElement = null;
                    var fault = new CandidateFault
                    {
                        CandidateId = Convert.ToInt32(reader["schueler_id"]),
                        Id = Convert.ToInt32(reader["id"]),
                        Time = Convert.ToDateTime(reader["zeit"]),
                        EducationLevelId = Convert.ToInt32(reader["lernstand_id"]),
                        Count = Convert.ToInt32(reader["anzahl"]),
                        CustomElementId = Convert.ToString(reader["element_id"]),
                        RatingDataId = ratingDataIdField == null || reader[ratingDataIdField] == DBNull.Value
                            ? 0
                            : Convert.ToInt32(reader[ratingDataIdField]),
                    };

                    // DataId and DataSubId come from the element's JSON, not from columns.
                    // grundfahraufgabe is queried above but has no case here, so its custom faults
                    // are never added.
                    switch (dataKey)
                    {
                        case "fahraufgabe":
                            var elementFahraufgabenfehler =
                                JsonConvert.DeserializeObject<DrivingTaskFault>(
                                    Convert.ToString(reader["inhalt"]));
                            fault.DataId = elementFahraufgabenfehler.DrivingTaskId;
                            fault.DataSubId = elementFahraufgabenfehler.DrivingSubTaskId;
                            faultElement = elementFahraufgabenfehler;
                            break;
                        case "basisausbildungaufgabe":
                            var elementBasisausbildungaufgabefehler =
                                JsonConvert.DeserializeObject<BaseEducationFault>(
                                    Convert.ToString(reader["inhalt"]));
                            fault.DataId = elementBasisausbildungaufgabefehler.BaseEducationTaskId;
                            fault.DataSubId = elementBasisausbildungaufgabefehler.BaseEducationTaskId;
                            faultElement = elementBasisausbildungaufgabefehler;
                            break;
                        case "ausbildungsfahrt":
                            var elementAusbildungsfahrtfehler =
                                JsonConvert.DeserializeObject<EducationDriveFault>(
                                    Convert.ToString(reader["inhalt"]));
                            fault.DataId = elementAusbildungsfahrtfehler.EducationDriveId;
                            fault.DataSubId = elementAusbildungsfahrtfehler.EducationDrivePartId;
                            faultElement = elementAusbildungsfahrtfehler;
                            break;
                        case "pruefungsvorbereitung":
                            var elementPruefungsvorbereitungfehler =
                                JsonConvert.DeserializeObject<ExaminationPreparationFault>(
                                    Convert.ToString(reader["inhalt"]));
                            fault.DataId = elementPruefungsvorbereitungfehler.DrivingTaskId;
                            fault.DataSubId = elementPruefungsvorbereitungfehler.DrivingSubTaskId;
                            faultElement = elementPruefungsvorbereitungfehler;
                            break;
                        case "testfahrtgetriebe":
                            var elementTestfahrfehler =
                                JsonConvert.DeserializeObject<TestDriveTransmissionFault>(
                                    Convert.ToString(reader["inhalt"]));
                            fault.DataId = elementTestfahrfehler.DrivingTaskId;
                            fault.DataSubId = elementTestfahrfehler.DrivingSubTaskId;
                            faultElement = elementTestfahrfehler;
                            break;
                    }

                    // The fault is kept only when a case matched. Its column and type are then
                    // copied from the deserialized element.
                    if (faultElement != null)
                    {
                        fault.CustomElementId = Convert.ToString(reader["element_id"]);
                        fault.ColumnId = faultElement.ObservationCategoryId;
                        fault.TypeId = faultElement.TypeId;
                        faults.Add(fault);
                    }
                }
                catch (Exception)
                {
                }
            }

            reader.Close();
            
            return faults;
        }

        /// <summary>
        /// Reads schueler_&lt;dataKey&gt;beurteilung_abschluss. testfahrtgetriebe rows become
        /// CandidateTestDriveEndRating objects, and all other keys become CandidateEndRating
        /// objects in the same list. loadCaption adds the caption chosen by the switch, and
        /// loadHistory drops the open-lernstand filter.
        /// </summary>
        public static List<CandidateEndRating> LoadEndRatings(int candidateId, int classId, string dataKey, bool loadHistory = false, bool loadCaption = false)
        {
            var endRatings = new List<CandidateEndRating>();

            var table = "schueler_" + dataKey + "beurteilung_abschluss";
            
            string dataIdField = null;
            string groupIdField = null;
            string ratingDataIdField = null;
            
            var sqlRating = "";
            var sqlJoin = "";
            var sqlCaptionGroup = "'' as captiongroup";
            var sqlJoinHelp = "";
            
            var isTestDrive = false;
            
            // Most keys get a fixed caption literal. ausbildungsfahrt instead takes its caption
            // from ausbildungsfahrtbereiche through a join on the abschluss table's
            // ausbildungsfahrt_id.
            switch (dataKey)
            {
                case "fahraufgabe":
                    sqlRating = "'Fahraufgaben und Grundfahraufgaben' as caption";
                    break;
                case "ausbildungsfahrt":
                    groupIdField = "ausbildungsfahrt_id";
                    dataIdField = "ausbildungsfahrt_id";
                    ratingDataIdField = "ausbildungsfahrt_id";
                    sqlRating = "ausbildungsfahrtbereiche.bezeichnung as caption";
                    sqlJoin = "left join ausbildungsfahrtbereiche on " + table + ".ausbildungsfahrt_id = ausbildungsfahrtbereiche.id";
                    break;
                case "basisausbildungaufgabe":
                    sqlRating = "'Basisausbildung' as caption";
                    break;
                case "pruefungsvorbereitung":
                    sqlRating = "'Prüfungsvorbereitung' as caption";
                    break;
                case "testfahrtgetriebe":
                    sqlRating = "'Testfahrt Schaltgetriebe' as caption";
                    isTestDrive = true;
                    break;
            }
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            // The open-lernstand filter matches the one in LoadSummaryRatings. When no
            // schueler_fahrstunden row is open and loadHistory is false, the result is empty.
            dbCommand.CommandText =
                "select *" + ( loadCaption ? "," + sqlRating + "," + sqlCaptionGroup : "" ) + " from " + table + " " +
                (loadCaption ? sqlJoin + " " + sqlJoinHelp : "") +
                " where schueler_id = " + candidateId + " and klasse_id = " + classId +
                (loadHistory
                    ? ""
                    : " and lernstand_id in (select id from schueler_" + dataKey + "beurteilung_lernstand" +
                      " where abgeschlossen is null and fahrstunde_id = " +
                      "(select id from schueler_fahrstunden where ende is null and schueler_id = " +
                      candidateId + " and klasse_id = " + classId + "))");

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                
                // Test-drive rows have their own columns. A null einschaetzung_id gives RatingId
                // -1. gueltig equal to 0 marks the rating as canceled. A null datum becomes
                // DateTime.Now, the time of loading. zeitvon and zeitbis stay as text. The igo,
                // ago and bab flags are true only for the value 1.
                if (dataKey == "testfahrtgetriebe")
                {
                    endRatings.Add(new CandidateTestDriveEndRating()
                    {
                        Id = Convert.ToInt32(reader["id"]),
                        EducationLevelId = Convert.ToInt32(reader["lernstand_id"]),
                        CandidateId = Convert.ToInt32(reader["schueler_id"]),
                        Time = Convert.ToDateTime(reader["zeit"]),
                        RatingId = reader["einschaetzung_id"] == DBNull.Value
                            ? -1
                            : Convert.ToInt32(reader["einschaetzung_id"]),
                        Caption =  loadCaption ? Convert.ToString(reader["caption"]) : "",
                        IsCanceled = Convert.ToInt32(reader["gueltig"]) == 0,
                        Date = reader["datum"] == DBNull.Value? DateTime.Now : Convert.ToDateTime(reader["datum"]),
                        StartTime = reader["zeitvon"] != DBNull.Value ? Convert.ToString(reader["zeitvon"]) : "",
                        EndTime = reader["zeitbis"] != DBNull.Value ? Convert.ToString(reader["zeitbis"]) : "",
                        IsIgo = reader["igo"]  != DBNull.Value && Convert.ToInt32(reader["igo"]) == 1,
                        IsAgo = reader["ago"]  != DBNull.Value && Convert.ToInt32(reader["ago"]) == 1,
                        IsBab = reader["bab"]  != DBNull.Value && Convert.ToInt32(reader["bab"]) == 1,
                        SignatureCandidate = reader["unterschriftschueler"]  != DBNull.Value ? Convert.ToString(reader["unterschriftschueler"]) : "",
                        SignatureExaminer = reader["unterschriftfahrlehrer"]  != DBNull.Value ? Convert.ToString(reader["unterschriftfahrlehrer"]) : "",
                    });
                }
                else
                {
                    // For ausbildungsfahrt, GroupId, DataId and RatingDataId are all read from
                    // ausbildungsfahrt_id. Every other key gets 0 for all three. A null
                    // einschaetzung_schueler_id or einschaetzung_lehrer_id gives -1. gueltig is
                    // converted with no null check, and 0 means canceled.
                    endRatings.Add(new CandidateEndRating
                    {
                        Id = Convert.ToInt32(reader["id"]),
                        EducationLevelId = Convert.ToInt32(reader["lernstand_id"]),
                        GroupId = groupIdField == null || reader[groupIdField] == DBNull.Value
                            ? 0
                            : Convert.ToInt32(reader[groupIdField]),
                        DataId = dataIdField == null || reader[dataIdField] == DBNull.Value
                            ? 0
                            : Convert.ToInt32(reader[dataIdField]),
                        RatingDataId = ratingDataIdField == null || reader[ratingDataIdField] == DBNull.Value
                            ? 0
                            : Convert.ToInt32(reader[ratingDataIdField]),
                        CandidateId = Convert.ToInt32(reader["schueler_id"]),
                        Time = Convert.ToDateTime(reader["zeit"]),
                        CandidateRatingId =
                            isTestDrive || reader["einschaetzung_schueler_id"] == DBNull.Value
                                ? -1
                                : Convert.ToInt32(reader["einschaetzung_schueler_id"]),
                        ExaminerRatingId =
                            isTestDrive || reader["einschaetzung_lehrer_id"] == DBNull.Value
                                ? -1
                                : Convert.ToInt32(reader["einschaetzung_lehrer_id"]),
                        RatingId =
                            !isTestDrive || reader["einschaetzung_id"] == DBNull.Value
                                ? -1
                                : Convert.ToInt32(reader["einschaetzung_id"]),
                        Caption = loadCaption ? Convert.ToString(reader["caption"]) : "" ,
                        CaptionGroup = loadCaption ? Convert.ToString(reader["captiongroup"]) : "",
                        IsCanceled = Convert.ToInt32(reader["gueltig"]) == 0
                    });
                }
            }

            reader.Close();

            return endRatings;
        }

        /// <summary>
        /// Reads every bemerkungen row of the candidate. Rows are sorted first by their datakey's
        /// position in orderList, then by bereich, then by zeit.
        /// </summary>
        public static List<CandidateRemarks> LoadRemarks(int candidateId)
        {
            var remarks = new List<CandidateRemarks>();

            var orderList = new List<String>
            {
                "basisausbildungaufgabe", "fahrtechnischevorbereitung", 
                "fahrtechnischerabschluss", "fahraufgabe", "grundfahraufgabe", 
                "ausbildungsfahrt", "pruefungsvorbereitung"
            };
                
            // Builds a CASE expression from orderList. It reads "case datakey when
            // 'basisausbildungaufgabe' then 0 when 'fahrtechnischevorbereitung' then 1 ... when
            // 'pruefungsvorbereitung' then 6 else '' end as datakeyorder".
            var orderBy = "case datakey ";

            for(int i = 0; i < orderList.Count; i++)
            {
                orderBy += "when '" + orderList[i] + "' then " + i + " ";
            }

            // Unlisted datakeys get the text '' instead of a number. SQLite sorts every number
            // before any text, so those rows come after all listed keys.
            orderBy += "else '' end as datakeyorder";
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "select *," + orderBy +
                                    " from bemerkungen where schueler_id = " + candidateId +
                                    " order by datakeyorder, bereich, zeit, bereich";

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // Convert.ToString turns a null bemerkung, bemerkungskizze or bereich into an
                // empty string. id, schueler_id and zeit must not be null.
                remarks.Add(new CandidateRemarks
                {
                    Id = Convert.ToInt32(reader["id"]),
                    CandidateId = Convert.ToInt32(reader["schueler_id"]),
                    Time = Convert.ToDateTime(reader["zeit"]),
                    Remarks = Convert.ToString(reader["bemerkung"]),
                    RemarksGraphics = Convert.ToString(reader["bemerkungskizze"]),
                    PageTitle = Convert.ToString(reader["bereich"])
                });
            }

            reader.Close();

            return remarks;
        }

        /// <summary>
        /// Returns klasse_id of the lernstand row with the given id in the key's
        /// beurteilung_lernstand table. The fallback is 5, the same as in LoadCandidateClassId.
        /// </summary>
        public static int GetClassIdFromEducationLevelRatingId(int educationLevelId, string dataKey)
        {
            var classId = 5;
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText =
                "select klasse_id from schueler_" + dataKey + "beurteilung_lernstand where id = " + educationLevelId;

            var reader = dbCommand.ExecuteReader();

            if (reader.Read() && reader["klasse_id"] != DBNull.Value)
            {
                classId = Convert.ToInt32(reader["klasse_id"]);
            }

            reader.Close();
            
            return classId;
        }
        
        /// <summary>
        /// Returns only finished lernstand rows (abgeschlossen = 1) that belong to any
        /// schueler_fahrstunden row of this candidate and class, open or not. Only ausbildungsfahrt
        /// fills RatingDataId. A null zeit becomes DateTime.Now.
        /// </summary>
        public static List<CandidateEducationLevelRating> LoadEducationLevelRatings(int candidateId, int classId, string dataKey)
        {
            var educationLevelRatings = new List<CandidateEducationLevelRating>();

            string ratingDataIdField = null;
            switch (dataKey)
            {
                case "ausbildungsfahrt":
                    ratingDataIdField = "ausbildungsfahrt_id";
                    break;
            }
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText =
                "select * from schueler_" + dataKey + "beurteilung_lernstand where fahrstunde_id in " +
                "(select id from schueler_fahrstunden where schueler_id = " + candidateId + " and klasse_id = " +
                classId + ") and abgeschlossen = 1";

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                educationLevelRatings.Add(new CandidateEducationLevelRating
                {
                    Id = Convert.ToInt32(reader["id"]),
                    RatingDataId = ratingDataIdField == null || reader[ratingDataIdField] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(reader[ratingDataIdField]),
                    Time = reader["zeit"] == DBNull.Value? DateTime.Now : Convert.ToDateTime(reader["zeit"]),
                });
            }

            reader.Close();

            return educationLevelRatings;
        }

        /// <summary>
        /// Reads two fixed rating tables for one dataKey. For "fahraufgabe" these are
        /// schueler_fahraufgabebeurteilung_fahrtechnischerabschluss and
        /// schueler_fahraufgabebeurteilung_fahrtechnischevorbereitung. The rows are returned under
        /// the sub-table name.
        /// </summary>
        public static Dictionary<string, List<CandidateRating>> LoadRatings(int candidateId, int classId, string dataKey, bool loadHistory = false)
        {
            var ratings = new Dictionary<string, List<CandidateRating>>();

            var ratingTableKeys = new List<string>
            {
                "fahrtechnischerabschluss",
                "fahrtechnischevorbereitung"
            };
            
            foreach (var key in ratingTableKeys)
            {
                // The list is created before the query runs. A sub-table with no matching rows
                // therefore still shows up as an empty list, not as a missing key.
                ratings[key] = new List<CandidateRating>();
        
                var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
                // Each sub-table uses the open-lernstand filter unless loadHistory is true. DataId
                // is read from the column named after the sub-table, for example
                // fahrtechnischerabschluss_id.
                dbCommand.CommandText = "select * from schueler_" + dataKey + "beurteilung_" + key + " where schueler_id = " +
                                        candidateId + " and klasse_id = " + classId +
                                        (loadHistory ? "" :
                                            " and lernstand_id in (select id from schueler_" + dataKey + "beurteilung_lernstand" +
                                            " where abgeschlossen is null and fahrstunde_id = " +
                                            "(select id from schueler_fahrstunden where ende is null and schueler_id = " + candidateId + 
                                            " and klasse_id = " + classId + "))");

                var reader = dbCommand.ExecuteReader();

                while (reader.Read())
                {
                    ratings[key].Add(new CandidateRating
                    {
                        Id = Convert.ToInt32(reader["id"]),
                        DataId = Convert.ToInt32(reader[key + "_id"]),
                        Value = Convert.ToInt32(reader["bewertung"]),
                        EducationLevelId = Convert.ToInt32(reader["lernstand_id"]),
                        Time = Convert.ToDateTime(reader["zeit"])
                    });
                }
        
                reader.Close();
            }

            return ratings;
        }

        /// <summary>
        /// Reads schueler_&lt;dataKey&gt;_loesungen and groups the rows by their data id. Only
        /// fahraufgabe and ausbildungsfahrt name a data id column.
        /// </summary>
        public static Dictionary<int, List<CandidateSolution>> LoadSolutions(int candidateId, int classId, string dataKey)
        {
            var dataIdField = "";
            var tableName = "schueler_" + dataKey + "_loesungen";
            switch (dataKey)
            {
                case "fahraufgabe":
                    dataIdField = "fahraufgabe_id";
                    break;
                case "ausbildungsfahrt":
                    dataIdField = "ausbildungsfahrt_id";
                    break;
            }
            
            var solutions = new Dictionary<int, List<CandidateSolution>>();
        
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "select * from " + tableName + " where schueler_id = " +
                                    candidateId + " and klasse_id = " + classId;

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                var solution = new CandidateSolution
                {
                    DataId  = Convert.ToInt32(reader[dataIdField]),
                    SolutionId = Convert.ToInt32(reader["loesung_id"]),
                    Time = Convert.ToDateTime(reader["zeit"])
                };

                // Rows (data id 4, loesung 1), (4, 2) and (9, 1) give {4: [1, 2], 9: [1]}. Within
                // each list, entries keep the order the reader returned them in.
                if (!solutions.ContainsKey(solution.DataId))
                {
                    solutions[solution.DataId] = new List<CandidateSolution>();
                }
                
                solutions[solution.DataId].Add(solution);
            }
                        
            reader.Close();
            
            return solutions;
        }

        /// <summary>
        /// Reads schueler_&lt;dataKey&gt;beurteilung_deaktivierung for the candidate and class.
        /// pruefungsvorbereitung and testfahrtgetriebe share the teilfahraufgabe_id column.
        /// </summary>
        public static List<CandidateRatingDeactivation> LoadRatingDeactivations(int candidateId, int classId, string dataKey)
        {
            var deactivations = new List<CandidateRatingDeactivation>();

            string dataIdField = null;
            var tableName = "schueler_" + dataKey + "beurteilung_deaktivierung";
        
            switch (dataKey)
            {
                case "fahraufgabe":
                    dataIdField = "fahraufgabe_id";
                    break;
                case "ausbildungsfahrt":
                    dataIdField = "ausbildungsfahrt_id";
                    break;
                case "basisausbildungaufgabe":
                    dataIdField = "basisausbildungaufgabe_id";
                    break;
                case "pruefungsvorbereitung":
                case "testfahrtgetriebe":
                    dataIdField = "teilfahraufgabe_id";
                    break;
                // Any other key returns the empty list at once, without running a query or opening
                // a command.
                default:
                    return deactivations;
            }
            
            var dbCommand = DatabaseServices.GetDbConnection().CreateCommand();
            dbCommand.CommandText = "select * from " + tableName + " where schueler_id = " +
                                    candidateId + " and klasse_id = " + classId;

            var reader = dbCommand.ExecuteReader();

            while (reader.Read())
            {
                // id, the key's data column, lernstand_id and zeit are all converted with no null
                // check.
                deactivations.Add(new CandidateRatingDeactivation
                {
                    Id  = Convert.ToInt32(reader["id"]),
                    DataId = Convert.ToInt32(reader[dataIdField]),
                    EducationLevelId = Convert.ToInt32(reader["lernstand_id"]),
                    Time = Convert.ToDateTime(reader["zeit"])
                });
            }

            reader.Close();

            return deactivations;
        }
    }
}

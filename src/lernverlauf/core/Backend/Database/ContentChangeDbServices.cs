/*
 * Manages user-defined template elements, stored as JSON in the eigeneelemente table, together
 * with the activation flags of the built-in tables. Create and copy paths turn a request into a
 * concrete element type chosen by type and dataKey, serialize it, and use the MD5 hash of that
 * JSON as the row id, so identical content always maps to the same id. Edit and delete first ask
 * IsUserItemInUse whether schueler_eigeneelemente references the id. A referenced row is only
 * flagged geloescht = 1, and an edit then inserts a copy under a new hash id. An unreferenced row
 * is updated in place or removed. Every statement goes through SetCommandText, which binds
 * positional @p parameters on a command taken from DatabaseServices.GetDbConnection.
 */
using protokoll.backend.Backend.Webservice;
using lernverlauf.core.Backend.Data;
using System;
using System.Data.Common;
using Newtonsoft.Json;
using lernverlauf.core.Backend.Util;

namespace lernverlauf.core.Backend.Database
{
    /// <summary>
    /// Datenbank-Dienste um Inhalte zu aendern
    /// </summary>
    class ContentChangeDbServices
    {

        /// <summary>
        /// Erstellen eines Elementes
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool CreateElement(DecodedRequestData data)
        {
            // A null or empty caption stops creation before any database work. This is the only
            // path in the class that reports false; every other public method returns true whether
            // or not a row was written.
            if (string.IsNullOrEmpty(data.RequestParameter["Caption"]))
                return false;


            // Only the exact value "fault" selects the fault-template path. Any other value,
            // including an unknown one, falls through to documentation elements.
            switch (data.RequestParameter["type"])
            {
                case "fault":
                    return CreateFaultElement(data);
                default:
                    return CreateDocumentationElement(data);
            }
        }

        /// <summary>
        /// Bearbeiten eines Elementes
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool EditElement(DecodedRequestData data)
        {
            // Uses the same type split as CreateElement, so a request without type "fault" is
            // always edited as a documentation element.
            switch (data.RequestParameter["type"])
            {
                case "fault":
                    return EditFaultElement(data);
                default:
                    return EditDocumentationElement(data);
            }
        }

        /// <summary>
        /// Loeschen Elementes
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool DeleteElement(DecodedRequestData data)
        {
            // Delegates to DeleteUserItem, which removes an unreferenced row and only flags a
            // referenced one.
            return DeleteUserItem(data);
        }

        /// <summary>
        /// Erstellen eines Muster-Fehler-Eintrages
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool CreateFaultElement(DecodedRequestData data)
        {
            var db = DatabaseServices.GetDbConnection();
            var cmd = db.CreateCommand();

            // A positiveRating of exactly "1" gives type 5. A missing key or any other value, such
            // as "0" or "true", gives 4.
            int typeId = data.RequestParameter.ContainsKey("positiveRating") &&
                         data.RequestParameter["positiveRating"] == "1"
                             ? 5
                             : 4;

            FaultElement newElement = null;
            // The dataKey picks both the concrete fault class and the property that receives
            // DataId. An unknown dataKey leaves newElement null, so nothing is written, yet the
            // method still returns true.
            switch (data.RequestParameter["dataKey"])
            {
                case "fahraufgabe":
                    var newFaultDrivingTask =
                        JsonConvert.DeserializeObject<DrivingTaskFault>(data.RequestParameter["Template"]);
                    // Convert.ToInt32 throws FormatException for a non-numeric DataId, and the
                    // exception reaches the caller before any SQL has run.
                    newFaultDrivingTask.DrivingSubTaskId = Convert.ToInt32(data.RequestParameter["DataId"]);
                    newElement = newFaultDrivingTask;
                    break;
                case "basisausbildungaufgabe":
                    var newFaultBaseEducationTask =
                        JsonConvert.DeserializeObject<BaseEducationFault>(data.RequestParameter["Template"]);
                    newFaultBaseEducationTask.BaseEducationTaskId = Convert.ToInt32(data.RequestParameter["DataId"]);
                    newElement = newFaultBaseEducationTask;
                    break;
                case "ausbildungsfahrt":
                    var newFaultEducationDrive =
                        JsonConvert.DeserializeObject<EducationDriveFault>(data.RequestParameter["Template"]);
                    newFaultEducationDrive.EducationDrivePartId = Convert.ToInt32(data.RequestParameter["DataId"]);
                    newElement = newFaultEducationDrive;
                    break;
                case "pruefungsvorbereitung":
                    var newFaultExaminationPreparation =
                        JsonConvert.DeserializeObject<ExaminationPreparationFault>(data.RequestParameter["Template"]);
                    // The exam-preparation fault links through DrivingSubTaskId, just like the
                    // driving-task and transmission-test faults.
                    newFaultExaminationPreparation.DrivingSubTaskId = Convert.ToInt32(data.RequestParameter["DataId"]);
                    newElement = newFaultExaminationPreparation;
                    break;
                case "testfahrtgetriebe":
                    var newFaultTestDriveTransmission =
                        JsonConvert.DeserializeObject<TestDriveTransmissionFault>(data.RequestParameter["Template"]);
                    newFaultTestDriveTransmission.DrivingSubTaskId = Convert.ToInt32(data.RequestParameter["DataId"]);
                    newElement = newFaultTestDriveTransmission;
                    break;
            }

            if (newElement != null)
            {
                // Caption, type and class are set on top of the deserialized template, so request
                // values win over any same-named values in the Template JSON.
                newElement.Caption = data.RequestParameter["Caption"];
                newElement.TypeId = typeId;
                if (data.RequestParameter.ContainsKey("examinationClassId"))
                {
                    newElement.ForClassId = Convert.ToInt32(data.RequestParameter["examinationClassId"]);
                }

                // The JSON is serialized before CustomElementId is assigned. The stored inhalt is
                // this same string, so it does not carry the new id, and the hash covers only the
                // content as it was before the id was set.
                var content = JsonConvert.SerializeObject(newElement);
                // Because the id is a content hash, creating the same template twice with the same
                // caption, rating and class produces the same id. The following existence check
                // then replaces that row instead of adding a duplicate.
                newElement.CustomElementId = TransferServices.GetMD5Hash(content);

                //falls bereits ein unveraenderter Datensatz mit gleicher ID vorliegt, wird dieser ueberschrieben
                if (GetUserItemContent(newElement.CustomElementId) != null)
                {
                    // GetUserItemContent does not filter on geloescht, so a row that was only
                    // flagged is also found here and is deleted before the insert.
                    SetCommandText(cmd, "delete from eigeneelemente where id = @p0", newElement.CustomElementId);
                    cmd.ExecuteNonQuery();
                }

                // The art column is the dataKey with "_fehler" appended, for example "fahraufgabe"
                // becomes "fahraufgabe_fehler". CopyUserItem builds art the same way, so copies
                // keep the category of the original.
                SetCommandText(cmd,
                    "insert into eigeneelemente(id, art, inhalt) values(@p0, @p1, @p2)",
                    newElement.CustomElementId, data.RequestParameter["dataKey"] + "_fehler", content);
                cmd.ExecuteNonQuery();
            }

            return true;
        }

        /// <summary>
        /// Erstellen eines Muster-Ausbildungsteils
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool CreateDocumentationElement(DecodedRequestData data)
        {
            // Each create call takes its own command and reuses it for the optional delete and the
            // insert. SetCommandText clears the parameters between the two statements.
            var db = DatabaseServices.GetDbConnection();
            var cmd = db.CreateCommand();

            DocumentationElement newElement = null;

            // The keys here differ partly from the fault path. grundfahraufgabe and the two
            // fahrtechnische keys exist only here, and pruefungsvorbereitung and testfahrtgetriebe
            // exist only for faults.
            switch (data.RequestParameter["dataKey"])
            {
                case "grundfahraufgabe":
                    newElement = JsonConvert.DeserializeObject<BasicDrivingTask>(data.RequestParameter["Template"]);
                    break;
                case "basisausbildungaufgabe":
                    newElement = JsonConvert.DeserializeObject<BaseEducationSubTask>(data.RequestParameter["Template"]);
                    break;
                case "ausbildungsfahrt":
                    newElement = JsonConvert.DeserializeObject<EducationDrivePart>(data.RequestParameter["Template"]);
                    break;
                case "fahraufgabe":
                    newElement = JsonConvert.DeserializeObject<DrivingSubTaskTask>(data.RequestParameter["Template"]);
                    break;
                case "fahrtechnischevorbereitung":
                    // For this key the Template parameter is ignored. A fresh object is built with
                    // AreaId fixed to 11, so only the caption and class make one such element
                    // differ from another.
                    newElement = new DrivePreparation() { AreaId = 11 };
                    break;
                case "fahrtechnischerabschluss":
                    // Like the preparation case, this case ignores Template, so the element's
                    // content comes only from the request caption and class.
                    newElement = new DriveFinish();
                    break;

            }

            if (newElement != null)
            {
                newElement.Caption = data.RequestParameter["Caption"];
                if (data.RequestParameter.ContainsKey("examinationClassId"))
                {
                    newElement.ForClassId = Convert.ToInt32(data.RequestParameter["examinationClassId"]);
                }

                var content = JsonConvert.SerializeObject(newElement);
                newElement.CustomElementId = TransferServices.GetMD5Hash(content);

                //falls bereits ein unveraenderter Datensatz mit gleicher ID vorliegt, wird dieser ueberschrieben
                if (GetUserItemContent(newElement.CustomElementId) != null)
                {
                    SetCommandText(cmd, "delete from eigeneelemente where id = @p0", newElement.CustomElementId);
                    cmd.ExecuteNonQuery();
                }

                SetCommandText(cmd,
                    "insert into eigeneelemente(id, art, inhalt) values(@p0, @p1, @p2)",
                    newElement.CustomElementId, newElement.Identifier, content);
                cmd.ExecuteNonQuery();
            }

            return true;
        }

        /// <summary>
        /// Edits a documentation template. A referenced template is replaced by a new copy under a
        /// new id, and an unreferenced one is rewritten in place under its old id. Both branches
        /// read the caption from the lowercase "caption" key, while creation reads "Caption".
        /// </summary>
        public static bool EditDocumentationElement(DecodedRequestData data)
        {
            if (IsUserItemInUse(data.RequestParameter["id"]))
            {
                //nutzerdefiniertes Element in Benutzung -> Neues Element wird mit neuer ID erstellt, alter Datensatz wird auf deleted = 1 gesetzt
                // DeleteUserItem re-checks usage and, since the item is in use, sets geloescht = 1
                // rather than removing the row. It runs before the copy, so a copy that gets the
                // same id (unchanged content) replaces the flagged row and stays in the list.
                DeleteUserItem(data);
                // The flagged row still holds its content, so CopyUserItem can load it by the old
                // id. The copy is then stored with the new caption under the hash of its new JSON.
                CopyUserItem(data.RequestParameter["dataKey"], data.RequestParameter["id"], data.RequestParameter["caption"], false);
            } else
            {
                var db = DatabaseServices.GetDbConnection();
                var cmd = db.CreateCommand();

                DocumentationElement element = null;
                switch (data.RequestParameter["dataKey"])
                {
                    case "grundfahraufgabe":
                        // The current JSON is loaded by id and deserialized into the class for the
                        // dataKey. An unknown dataKey leaves element null and nothing is updated.
                        element = JsonConvert.DeserializeObject<BasicDrivingTask>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "fahraufgabe":
                        element = JsonConvert.DeserializeObject<DrivingSubTaskTask>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "basisausbildungaufgabe":
                        element = JsonConvert.DeserializeObject<BaseEducationSubTask>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "ausbildungsfahrt":
                        element = JsonConvert.DeserializeObject<EducationDrivePart>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "fahrtechnischevorbereitung":
                        element = JsonConvert.DeserializeObject<DrivePreparation>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "fahrtechnischerabschluss":
                        element = JsonConvert.DeserializeObject<DriveFinish>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                }
                if (element != null) //nutzerdefinierten Datensatz ersetzen
                {
                    element.Caption = data.RequestParameter["caption"];
                    // The in-place update keeps the old id even though the content changes, so
                    // after an edit the id no longer equals the hash of the stored inhalt.
                    SetCommandText(cmd,
                        "update eigeneelemente set inhalt = @p0 where id = @p1",
                        JsonConvert.SerializeObject(element), data.RequestParameter["id"]);
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        /// <summary>
        /// Fault counterpart of EditDocumentationElement. It uses the fault classes and dataKeys,
        /// and the copy branch passes isFault true.
        /// </summary>
        public static bool EditFaultElement(DecodedRequestData data)
        {
            // Same flag-then-copy rule as for documentation items, so records already using the
            // fault template keep the old wording.
            if (IsUserItemInUse(data.RequestParameter["id"]))
            {
                //nutzerdefiniertes Element in Benutzung -> Neues Element wird mit neuer ID erstellt, alter Datensatz wird auf deleted = 1 gesetzt
                DeleteUserItem(data);
                // With isFault true, the copy is stored with art set to dataKey + "_fehler",
                // matching CreateFaultElement.
                CopyUserItem(data.RequestParameter["dataKey"], data.RequestParameter["id"], data.RequestParameter["caption"], true);
            }
            else
            {
                var db = DatabaseServices.GetDbConnection();
                var cmd = db.CreateCommand();

                FaultElement element = null;
                switch (data.RequestParameter["dataKey"])
                {
                    case "fahraufgabe":
                        element = JsonConvert.DeserializeObject<DrivingTaskFault>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "basisausbildungaufgabe":
                        element = JsonConvert.DeserializeObject<BaseEducationFault>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "ausbildungsfahrt":
                        element = JsonConvert.DeserializeObject<EducationDriveFault>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "pruefungsvorbereitung":
                        element = JsonConvert.DeserializeObject<ExaminationPreparationFault>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                    case "testfahrtgetriebe":
                        element = JsonConvert.DeserializeObject<TestDriveTransmissionFault>(GetUserItemContent(data.RequestParameter["id"]));
                        break;
                }
                if (element != null) //nutzerdefinierten Datensatz ersetzen
                {
                    element.Caption = data.RequestParameter["caption"];
                    SetCommandText(cmd,
                        "update eigeneelemente set inhalt = @p0 where id = @p1",
                        JsonConvert.SerializeObject(element), data.RequestParameter["id"]);
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as one row in schueler_eigeneelemente references the id; the other
        /// columns are not read. The reader is closed before returning, so the connection can run
        /// the next command.
        /// </summary>
        public static bool IsUserItemInUse(string id)
        {
            var db = DatabaseServices.GetDbConnection();
            var cmd = db.CreateCommand();
            SetCommandText(cmd, "select * from schueler_eigeneelemente where element_id = @p0", id);
            DbDataReader reader = cmd.ExecuteReader();
            var returnValue = reader.Read();
            reader.Close();
            return returnValue;
        }

        /// <summary>
        /// Returns null both when no row has this id and when its inhalt is NULL, so callers that
        /// use a non-null result as an existence test treat a NULL-content row as absent. Rows
        /// flagged geloescht are still returned.
        /// </summary>
        public static string GetUserItemContent(string id)
        {
            var db = DatabaseServices.GetDbConnection();
            var cmd = db.CreateCommand();
            SetCommandText(cmd, "select * from eigeneelemente where id = @p0", id);
            string returnValue = null;
            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                returnValue = reader["inhalt"] == DBNull.Value ? null : reader["inhalt"].ToString();
            }
            reader.Close();
            return returnValue;
        }

        /// <summary>
        /// Builds a new template from the stored one under the given id, with only the caption
        /// replaced, and inserts it under the MD5 hash of its new JSON. It is called after
        /// DeleteUserItem, so the source row must still exist, which holds because a referenced row
        /// is only flagged.
        /// </summary>
        public static void CopyUserItem(string dataKey, string id, string caption, bool isFault)
        {
            // The flag picks which set of dataKeys and classes is used. A dataKey from the other
            // set leaves element null, and nothing is inserted.
            if (isFault) //Vorlagen für bebobachtete Fehler
            {
                var db = DatabaseServices.GetDbConnection();
                var cmd = db.CreateCommand();

                FaultElement element = null;
                switch (dataKey)
                {
                    case "fahraufgabe":
                        element = JsonConvert.DeserializeObject<DrivingTaskFault>(GetUserItemContent(id));
                        break;
                    case "basisausbildungaufgabe":
                        element = JsonConvert.DeserializeObject<BaseEducationFault>(GetUserItemContent(id));
                        break;
                    case "ausbildungsfahrt":
                        element = JsonConvert.DeserializeObject<EducationDriveFault>(GetUserItemContent(id));
                        break;
                    case "pruefungsvorbereitung":
                        element = JsonConvert.DeserializeObject<ExaminationPreparationFault>(GetUserItemContent(id));
                        break;
                    case "testfahrtgetriebe":
                        element = JsonConvert.DeserializeObject<TestDriveTransmissionFault>(GetUserItemContent(id));
                        break;
                }

                if (element != null)
                {
                    element.Caption = caption;

                    var content = JsonConvert.SerializeObject(element);
                    // If the new caption equals the old one, the JSON and so the hash can match
                    // the source id. The existence check below then deletes the flagged source
                    // row, and the insert puts an unflagged row back under the same id.
                    element.CustomElementId = TransferServices.GetMD5Hash(content);

                    //falls bereits ein unveraenderter Datensatz mit gleicher ID vorliegt, wird dieser ueberschrieben
                    if (GetUserItemContent(element.CustomElementId) != null)
                    {
                        SetCommandText(cmd, "delete from eigeneelemente where id = @p0", element.CustomElementId);
                        cmd.ExecuteNonQuery();
                    }

                    SetCommandText(cmd,
                        "insert into eigeneelemente(id, art, inhalt) values(@p0, @p1, @p2)",
                        element.CustomElementId, dataKey + "_fehler", content);
                    cmd.ExecuteNonQuery();
                }
            }
            else //Vorlagen für durchgeführte Aktivitäten
            {
                var db = DatabaseServices.GetDbConnection();
                var cmd = db.CreateCommand();

                DocumentationElement element = null;
                switch (dataKey)
                {
                    case "grundfahraufgabe":
                        element = JsonConvert.DeserializeObject<BasicDrivingTask>(GetUserItemContent(id));
                        break;
                    case "fahraufgabe":
                        element = JsonConvert.DeserializeObject<DrivingSubTaskTask>(GetUserItemContent(id));
                        break;
                    case "basisausbildungaufgabe":
                        element = JsonConvert.DeserializeObject<BaseEducationSubTask>(GetUserItemContent(id));
                        break;
                    case "ausbildungsfahrt":
                        element = JsonConvert.DeserializeObject<EducationDrivePart>(GetUserItemContent(id));
                        break;
                    case "fahrtechnischevorbereitung":
                        element = JsonConvert.DeserializeObject<DrivePreparation>(GetUserItemContent(id));
                        break;
                    case "fahrtechnischerabschluss":
                        element = JsonConvert.DeserializeObject<DriveFinish>(GetUserItemContent(id));
                        break;
                }

                if (element != null)
                {
                    element.Caption = caption;

                    var content = JsonConvert.SerializeObject(element);
                    element.CustomElementId = TransferServices.GetMD5Hash(content);

                    //falls bereits ein unveraenderter Datensatz mit gleicher ID vorliegt, wird dieser ueberschrieben
                    if (GetUserItemContent(element.CustomElementId) != null)
                    {
                        SetCommandText(cmd, "delete from eigeneelemente where id = @p0", element.CustomElementId);
                        cmd.ExecuteNonQuery();
                    }

                    SetCommandText(cmd,
                        "insert into eigeneelemente(id, art, inhalt) values(@p0, @p1, @p2)",
                        element.CustomElementId, element.Identifier, content);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Löschen eines eigenen Elementes
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool DeleteUserItem(DecodedRequestData data)
        {
            // Deletion depends on use. A referenced id is only marked geloescht = 1, so rows in
            // schueler_eigeneelemente still point at an existing row. An unreferenced id is
            // removed outright.
            var db = DatabaseServices.GetDbConnection();
            var cmd = db.CreateCommand();

            // IsUserItemInUse runs its own command and closes its reader before this command is
            // built, so the two statements do not overlap.
            if (IsUserItemInUse(data.RequestParameter["id"]))
                SetCommandText(cmd, "update eigeneelemente set geloescht = 1 where id = @p0", data.RequestParameter["id"]);
            else
                SetCommandText(cmd, "delete from eigeneelemente where id = @p0", data.RequestParameter["id"]);

            cmd.ExecuteNonQuery();
            return true;
        }

        /// <summary>
        /// Setzt einen Aktivierungs-Status
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool SetActivation(DecodedRequestData data)
        {
            // Built-in and user-defined elements keep the same aktiviert column in different
            // tables. The useritem flag and the dataKey decide which table is updated.
            var db = DatabaseServices.GetDbConnection();
            var cmd = db.CreateCommand();

            // Only useritem exactly "1" targets eigeneelemente. A missing key or any other value
            // falls through to the built-in tables.
            if (data.RequestParameter.ContainsKey("useritem") && data.RequestParameter["useritem"] == "1")
            {
                //nutzer-definiertes Element
                SetCommandText(cmd,
                    "update eigeneelemente set aktiviert = @p0 where id = @p1",
                    data.RequestParameter["activated"], data.RequestParameter["id"]);
                cmd.ExecuteNonQuery();
            }
            else
            {
                // Each known dataKey maps to one built-in table. Fault keys such as
                // pruefungsvorbereitung have no case, so for them and for any unknown key nothing
                // is updated, yet the method returns true.
                switch (data.RequestParameter["dataKey"])
                {
                    case "grundfahraufgabe":
                        SetCommandText(cmd,
                            "update grundfahraufgaben set aktiviert = @p0 where id = @p1",
                            data.RequestParameter["activated"], data.RequestParameter["id"]);
                        cmd.ExecuteNonQuery();
                        break;
                    case "fahraufgabe":
                        SetCommandText(cmd,
                            "update teilfahraufgabenaufgaben set aktiviert = @p0 where id = @p1",
                            data.RequestParameter["activated"], data.RequestParameter["id"]);
                        cmd.ExecuteNonQuery();
                        break;
                    case "basisausbildungaufgabe":
                        SetCommandText(cmd,
                            "update basisausbildungunteraufgaben set aktiviert = @p0 where id = @p1",
                            data.RequestParameter["activated"], data.RequestParameter["id"]);
                        cmd.ExecuteNonQuery();
                        break;
                    case "ausbildungsfahrt":
                        SetCommandText(cmd,
                            "update ausbildungsfahrten set aktiviert = @p0 where id = @p1",
                            data.RequestParameter["activated"], data.RequestParameter["id"]);
                        cmd.ExecuteNonQuery();
                        break;
                    case "fahrtechnischevorbereitung":
                        SetCommandText(cmd,
                            "update fahrtechnischevorbereitungen set aktiviert = @p0 where id = @p1",
                            data.RequestParameter["activated"], data.RequestParameter["id"]);
                        cmd.ExecuteNonQuery();
                        break;
                    case "fahrtechnischerabschluss":
                        SetCommandText(cmd,
                            "update fahrtechnischeabschluesse set aktiviert = @p0 where id = @p1",
                            data.RequestParameter["activated"], data.RequestParameter["id"]);
                        cmd.ExecuteNonQuery();
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Setzt den Befehlstext und die Parameter @p0, @p1, ... eines Befehls
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="commandText"></param>
        /// <param name="values"></param>
        private static void SetCommandText(DbCommand cmd, string commandText, params object[] values)
        {
            // Clearing is needed because create and copy reuse one command for a delete and then
            // an insert. Without it, the insert would also carry the delete's old @p0.
            cmd.Parameters.Clear();
            cmd.CommandText = commandText;
            for (int i = 0; i < values.Length; i++)
            {
                var parameter = cmd.CreateParameter();
                // Names are positional. values[0] becomes @p0, values[1] becomes @p1, and so on,
                // so the argument order must match the placeholders in the SQL text.
                parameter.ParameterName = "@p" + i;
                // ADO.NET represents SQL NULL as DBNull.Value, so a null argument, such as a
                // missing caption, is sent as NULL.
                parameter.Value = values[i] ?? DBNull.Value;
                cmd.Parameters.Add(parameter);
            }
        }
    }
}

/*
 * Builds a PDF report with iTextSharp of one candidate's learning-progress rating for a single
 * education level. GetData collects the candidate, the selected rating record with its end rating,
 * the frontend content catalogue and the observation categories from the database services into an
 * EducationLevelDocumentData. GenerateDocument then renders that data into an in-memory A4
 * document and returns its bytes. The dataKey string picks one of four content areas, and it
 * decides both the heading text and how each task object is cast and read. The page is a stack of
 * tables: candidate header, rating heading, task table with nested fault tables, per-category
 * assessment table and final rating table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text;

using lernverlauf.core.Backend.Database;
using lernverlauf.core.Backend.Data;


namespace lernverlauf.core.Backend.Document
{
    /// <summary>
    /// Has no instance state; both entry points are static, and the only shared pieces are the data
    /// object passed between GetData and GenerateDocument and the private helper that centres a
    /// rating image.
    /// </summary>
    class EducationLevelDocument
    {


        /// <summary>
        /// Loads everything GenerateDocument needs, so rendering itself makes no database calls
        /// except for image assets.
        /// </summary>
        public static EducationLevelDocumentData GetData(string dataKey, int candidateId, int educationLevelId)
        {


            // This class id comes from the candidate and later decides the image suffix; the
            // rating history below is looked up with a class id derived from the rating id
            // instead.
            int classId = CandidateDataLoadDbServices.LoadCandidateClassId(candidateId);
            Candidate candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
            // The history is a dictionary keyed by dataKey, so a key with no entry throws
            // KeyNotFoundException, and First throws InvalidOperationException when no rating in
            // that list has Id equal to educationLevelId.
            CandidateEducationLevelRating educationLevelRatingData = PersistanceDbServices.LoadEducationLevelRatingHistory(candidateId, CandidateDataLoadDbServices.GetClassIdFromEducationLevelRatingId(educationLevelId, dataKey))[dataKey].First(x => x.Id == educationLevelId);
            // EndRating can be null, and GenerateDocument then returns an empty array instead of a
            // PDF.
            CandidateEndRating endRating = educationLevelRatingData.EndRating;
            
            FrontendContentData contentData = ContentDbServices.GetFrontendContentData(false, classId, candidateId);
            List<ObservationCategory> observationCategories = ContentDbServices.GetObservationCategories();
            // Read per education level; later 1 adds an automatic-gearbox note and 2 a
            // manual-gearbox note to the heading, and any other value adds nothing.
            int currentDriveType = CandidateDataLoadDbServices.LoadCurrentDriveTypeFromEducationLevel(dataKey, educationLevelId);

            // Carries the loaded values one to one, so GenerateDocument can also be called with
            // data built elsewhere.
            return new EducationLevelDocumentData()
            {

                DataKey = dataKey,
                CandidateId = candidateId,
                EducationLevelId = educationLevelId,
                ClassId = classId,
                Candidate = candidate,
                EducationLevelRatingData = educationLevelRatingData,
                EndRating = endRating,
                ContentData = contentData,
                ObservationCategories = observationCategories,
                CurrentDriveType = currentDriveType
            };
        }


        /// <summary>
        /// Convenience overload that loads the data and renders it in one call; it has the same
        /// empty-array result when there is no end rating.
        /// </summary>
        public static byte[] GenerateDocument(string dataKey, int candidateId, int educationLevelId)
        {

            return GenerateDocument(GetData(dataKey, candidateId, educationLevelId));
        }

        /// <summary>
        /// Unpacks the data into locals and writes the PDF table by table; the order of doc.Add
        /// calls is the vertical order on the page.
        /// </summary>
        public static byte[] GenerateDocument(EducationLevelDocumentData data)
        {

            string dataKey = data.DataKey;
            int candidateId = data.CandidateId;
            int educationLevelId = data.EducationLevelId;
            int classId = data.ClassId;
            Candidate candidate = data.Candidate;
            CandidateEducationLevelRating educationLevelRatingData = data.EducationLevelRatingData;
            CandidateEndRating endRating = data.EndRating;
            FrontendContentData contentData = data.ContentData;
            List<ObservationCategory> observationCategories = data.ObservationCategories;
            int currentDriveType = data.CurrentDriveType;

            // The start entry is written even when the method returns early below, but the
            // matching finish entry is only written on the full rendering path.
            protokoll.backend.Backend.Util.LoggingServices.Log("generate educationlevel document for " + candidateId.ToString() + " - " + educationLevelId.ToString());

            // Without an end rating the final rating table has nothing to show, so no document is
            // opened at all; callers have to treat a zero-length result as "no document".
            if (endRating == null)
            {

                return new byte[0];
            }

            // Collects the PDF bytes; the document below uses A4 with margins of 40 points left,
            // right and bottom and 80 points on top, leaving room for whatever the page events
            // draw.
            MemoryStream ms = new MemoryStream();

            // document
            iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 40, 40, 80, 40);
            // Binds the document to the stream; from here on everything added to doc is written
            // into ms.
            iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, ms);
            writer.SetPdfVersion(PdfWriter.PdfVersion15);

            // Set before Open so the handler is already in place when the first page starts.
            writer.PageEvent = new DocumentPageEvents();

            doc.Open();
            doc.NewPage();


            // document fonts
            BaseFont bfHelveticaCp1252Embedded = iTextSharp.text.pdf.BaseFont.CreateFont(iTextSharp.text.pdf.BaseFont.HELVETICA, iTextSharp.text.pdf.BaseFont.CP1252, iTextSharp.text.pdf.BaseFont.EMBEDDED);

            // One slate-blue colour shared by the header cell backgrounds, the H1 and H2 text and
            // the bottom borders of the assessment table.
            iTextSharp.text.BaseColor baseColorHeaderBackground = new iTextSharp.text.BaseColor(87, 98, 142);
            // White bold text meant to sit on the blue header background.
            iTextSharp.text.Font fontColumnHeader = new iTextSharp.text.Font(bfHelveticaCp1252Embedded, 10, iTextSharp.text.Font.BOLD, new iTextSharp.text.BaseColor(255, 255, 255));
            iTextSharp.text.Font fontColumnHeaderSmall = new iTextSharp.text.Font(bfHelveticaCp1252Embedded, 8, iTextSharp.text.Font.BOLD, new iTextSharp.text.BaseColor(255, 255, 255));
            iTextSharp.text.Font documentFontH3B = new iTextSharp.text.Font(bfHelveticaCp1252Embedded, 10, iTextSharp.text.Font.BOLD);
            iTextSharp.text.Font documentFontSmall = new iTextSharp.text.Font(bfHelveticaCp1252Embedded, 10, iTextSharp.text.Font.NORMAL);
            iTextSharp.text.Font documentFontSmallB = new iTextSharp.text.Font(bfHelveticaCp1252Embedded, 10, iTextSharp.text.Font.BOLD);
            iTextSharp.text.Font documentFontH1 = new iTextSharp.text.Font(bfHelveticaCp1252Embedded, 14, iTextSharp.text.Font.BOLD, baseColorHeaderBackground);
            iTextSharp.text.Font documentFontH2 = new iTextSharp.text.Font(bfHelveticaCp1252Embedded, 11.5F, iTextSharp.text.Font.BOLD, baseColorHeaderBackground);


            // document images
            iTextSharp.text.Image imageCandidate = iTextSharp.text.Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/schueler.png"));
            // These two icon images are created once and reused for every fault and positive entry
            // row.
            iTextSharp.text.Image imageOptionFaultTask = iTextSharp.text.Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/matrix/warnung.png"));
            iTextSharp.text.Image imageOptionPositiveTask = iTextSharp.text.Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/matrix/positivleistung.png"));



            #region document header
            // Filled by the switch on dataKey; when dataKey matches none of the four cases
            // taskList stays null and imageUrl stays null, and the rendering below depends on
            // both.
            string imageUrl = null;
            List<object> taskList = null;
            List<DriveFinish> driveFinishes = new List<DriveFinish>();
            List<DrivePreparation> drivePreparations = new List<DrivePreparation>();
            String ratingHeading = string.Empty;

            // Maps a rating id to display text; -1 and 0 both show "-", 1 and 2 show the two
            // outcomes.
            Dictionary<int, string> dictRatings = new Dictionary<int, string>();
            dictRatings.Add(-1, "-");
            dictRatings.Add(0, "-");
            dictRatings.Add(1, "Aufgaben werden beherrscht");
            dictRatings.Add(2, "Aufgaben wiederholen");
            // Refers to the same dictionary object, not a copy; the exam-preparation case later
            // points it at a new dictionary instead.
            Dictionary<int, string> dictAssessment = dictRatings;

            // Column heading per observation category id 1 to 5; the explicit CR/LF forces a line
            // break inside the fifth header cell.
            Dictionary<int, string> dictColumnHeadings = new Dictionary<int, string>();
            dictColumnHeadings.Add(1, "Verkehrs-beobachtung");
            dictColumnHeadings.Add(2, "Fahrzeug-positionierung");
            dictColumnHeadings.Add(3, "Geschwindigkeits-anpassung");
            dictColumnHeadings.Add(4, "Kommunikation");
            dictColumnHeadings.Add(5, "Fahrzeugbedienung /\r\numweltbewusste Fahrweise");
            Dictionary<int, string> columnHeadings = dictColumnHeadings;

            // For example, classId 3 gives "A" and the fahraufgabe image becomes
            // Frontend/pics/buttons/fahraufgaben/A/fahraufgaben_beurteilung.png, while classId 5
            // gives "" and the "A/" folder is left out.
            string currentDriveTypeSuffix = (classId <= 4) ? "A" : "";
            
            // Each case sets the heading, the picture used in the final table, the task list, and
            // the finish and preparation lists whose captions are later looked up by id.
            switch (dataKey)
            {
                case "fahraufgabe":
                    
                    // The rating time is printed as day.month.four-digit year.
                    ratingHeading = "Fahraufgaben und Grundfahraufgaben: Lernstandsbeurteilung vom " + educationLevelRatingData.Time.ToString("dd.MM.yyyy");
                    imageUrl = "Frontend/pics/buttons/fahraufgaben/" + (currentDriveTypeSuffix == "" ? "" : currentDriveTypeSuffix + "/") + "fahraufgaben_beurteilung.png";
                    // Tasks are boxed as object so all four cases can share one list; the loop
                    // further down casts them back by the same dataKey.
                    taskList = contentData.DrivingTaskAssessment.DrivingTasks.Select(x => x as object).ToList();
                    driveFinishes = contentData.DrivingTaskAssessment.DriveFinishes;
                    // Preparations are grouped into areas in the content; flattening them lets a
                    // rating's DataId be matched with a single FirstOrDefault.
                    drivePreparations = contentData.DrivingTaskAssessment.DrivePreparationAreas.SelectMany(x => x.DrivePreparations).ToList();
                    break;

                case "basisausbildungaufgabe":

                    ratingHeading = "Basisausbildung: Lernstandsbeurteilung vom " + educationLevelRatingData.Time.ToString("dd.MM.yyyy");
                    imageUrl = "Frontend/pics/buttons/basisausbildung/" + (currentDriveTypeSuffix == "" ? "" : currentDriveTypeSuffix + "/") + "beurteilung.png";
                    taskList = contentData.BaseEducationAssessment.SubTasks.Select(x => x as object).ToList();
                    driveFinishes = contentData.BaseEducationAssessment.DriveFinishes;
                    drivePreparations = contentData.BaseEducationAssessment.DrivePreparationAreas.SelectMany(x => x.DrivePreparations).ToList();
                    break;

                case "ausbildungsfahrt":

                    // GroupId is 1-based: with three drive areas, GroupId 2 picks index 1, while
                    // GroupId 0, negative or above 3 adds no area caption.
                    bool educationDriveAreaValid = (endRating.GroupId > 0) ? endRating.GroupId <= contentData.EducationDriveAreas.Count : false;

                    // Without braces only the next assignment depends on this check, so the date
                    // text below is always appended.
                    if (educationDriveAreaValid)

                        ratingHeading = contentData.EducationDriveAreas[endRating.GroupId - 1].Caption + ": ";

                    // With no valid area the heading starts directly with "Lernstandsbeurteilung
                    // vom"; with one it reads "<area caption>: Lernstandsbeurteilung vom …".
                    ratingHeading += "Lernstandsbeurteilung vom " + educationLevelRatingData.Time.ToString("dd.MM.yyyy");
                    // The picture name includes the rating's RatingDataId; for example
                    // RatingDataId 7 and classId 2 give
                    // Frontend/pics/buttons/sonderfahrten/A/7_beurteilung.png.
                    imageUrl = "Frontend/pics/buttons/sonderfahrten/" + (currentDriveTypeSuffix == "" ? "" : currentDriveTypeSuffix + "/") + educationLevelRatingData.RatingDataId.ToString() + "_beurteilung.png";
                    // First throws InvalidOperationException if the assessment dictionary has no
                    // entry for this RatingDataId; the same lookup is repeated on the next two
                    // lines.
                    taskList = contentData.EducationDriveAssessment.First(x => x.Key == educationLevelRatingData.RatingDataId).Value.EducationDrives.Select(x => x as object).ToList();
                    driveFinishes = contentData.EducationDriveAssessment.First(x => x.Key == educationLevelRatingData.RatingDataId).Value.DriveFinishes;
                    drivePreparations = contentData.EducationDriveAssessment.First(x => x.Key == educationLevelRatingData.RatingDataId).Value.DrivePreparationAreas.SelectMany(x => x.DrivePreparations).ToList();

                    break;

                case "pruefungsvorbereitung":

                    ratingHeading = "Prüfungsreifefeststellung vom " + educationLevelRatingData.Time.ToString("dd.MM.yyyy");
                    // Unlike the other cases the suffix is joined with an underscore into the file
                    // name, giving pruefungsvorbereitung_A.png for classId 4 or below.
                    imageUrl = "Frontend/pics/buttons/pruefungsvorbereitung" + (currentDriveTypeSuffix == "" ? "" : "_" + currentDriveTypeSuffix) + ".png";
                    taskList = contentData.ExaminationPreparationAssessment.ExaminationPreparationTasks.Select(x => x as object).ToList();
                    driveFinishes = contentData.ExaminationPreparationAssessment.DriveFinishes;
                    drivePreparations = contentData.ExaminationPreparationAssessment.DrivePreparationAreas.SelectMany(x => x.DrivePreparations).ToList();

                    // A new dictionary, so the default one built above is left unchanged and only
                    // this case shows the exam-readiness texts.
                    dictRatings = new Dictionary<int, string>();
                    dictRatings.Add(-1, "-");
                    dictRatings.Add(0, "-");
                    dictRatings.Add(1, "Prüfungsreife vorhanden");
                    dictRatings.Add(2, "Prüfungsreife nicht vorhanden");
                    dictAssessment = dictRatings;

                    break;
            }
            #endregion



            #region write header

            // Three relative column widths 25/60/15; the candidate image sits in the left column
            // across several rows and name and birthday go in the middle.
            iTextSharp.text.pdf.PdfPTable headerTable = new iTextSharp.text.pdf.PdfPTable(3);
            headerTable.SpacingBefore = 5;
            headerTable.SpacingAfter = 10;
            headerTable.WidthPercentage = 100;
            headerTable.SetWidths(new int[] { 25, 60, 15 });
            headerTable.DefaultCell.Border = 0;
            headerTable.DefaultCell.BorderWidth = 0;
            headerTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
            headerTable.DefaultCell.Padding = 10;


            // The true argument scales the image to fit the cell width.
            PdfPCell cell = new PdfPCell(imageCandidate, true);
            cell.Rowspan = 4;
            cell.BorderWidth = 0;
            headerTable.AddCell(cell);
            // Middle cell of the first row; the empty string after it fills the right column so
            // the next text moves to the second row.
            headerTable.AddCell(new iTextSharp.text.Paragraph(candidate.PreName + " " + candidate.SurName, documentFontH1));
            headerTable.AddCell("");
            // With no birthday a null text is passed, so the cell shows nothing.
            headerTable.AddCell(new iTextSharp.text.Paragraph((candidate.Birthday != null) ? candidate.Birthday.Value.ToString("dd.MM.yyyy") : null, documentFontSmall));
            headerTable.AddCell("");

            doc.Add(headerTable);

            // Two columns are declared, but the single heading cell spans both, so the heading
            // takes the full width.
            PdfPTable ratingHeadingTable = new PdfPTable(2);
            ratingHeadingTable.SpacingBefore = 5;
            ratingHeadingTable.SpacingAfter = 5;
            ratingHeadingTable.WidthPercentage = 100;
            ratingHeadingTable.SetWidths(new int[] { 30, 70 });
            ratingHeadingTable.DefaultCell.BorderWidth = 0;
            ratingHeadingTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
            ratingHeadingTable.DefaultCell.Padding = 4;

            // The gearbox note is added only here, after the switch, so it follows the date in
            // every case.
            if (currentDriveType == 1)
                ratingHeading += " (Automatikgetriebe)";
            if (currentDriveType == 2)
                ratingHeading += " (Schaltgetriebe)";

            cell = new PdfPCell(new iTextSharp.text.Paragraph(ratingHeading, documentFontH2));
            cell.Colspan = 2;
            cell.BorderWidth = 0;
            cell.PaddingBottom = 5;
            ratingHeadingTable.AddCell(cell);

            doc.Add(ratingHeadingTable);

            // Each row of this table is a caption cell on the left and a nested table on the
            // right; every block below adds exactly two cells to keep that pairing.
            iTextSharp.text.pdf.PdfPTable TaskTable = new iTextSharp.text.pdf.PdfPTable(2);
            TaskTable.SpacingBefore = 5;
            TaskTable.SpacingAfter = 5;
            TaskTable.WidthPercentage = 100;
            TaskTable.SetWidths(new int[] { 50, 50 });
            // Cast to float because the widths are float values; the table gets half-point
            // borders.
            TaskTable.DefaultCell.BorderWidth = (float).5;
            TaskTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
            TaskTable.DefaultCell.Padding = 4;
            // Header row: performed tasks on the left, results on the right, in white on the blue
            // background.
            TaskTable.AddCell(new PdfPCell(new iTextSharp.text.Paragraph("Durchgeführte Aufgaben", fontColumnHeader)) { BackgroundColor = baseColorHeaderBackground, Padding = 4 });
            TaskTable.AddCell(new PdfPCell(new iTextSharp.text.Paragraph("Leistungen", fontColumnHeader)) { BackgroundColor = baseColorHeaderBackground, Padding = 4 });


            // The preparation row appears only when the rating has at least one preparation entry.
            if (educationLevelRatingData.DrivePreparationRatings.Count > 0)
            {

                TaskTable.AddCell(new iTextSharp.text.Paragraph("Fahrtechnische Vorbereitung", documentFontSmall));

                // Nested two-column table: a narrow icon column (7 of 100) and a caption column.
                PdfPTable optionTable = new PdfPTable(2);
                optionTable.SpacingBefore = 0;
                optionTable.SpacingAfter = 12;
                optionTable.WidthPercentage = 100;
                optionTable.SetWidths(new int[] { 7, 93 });
                optionTable.DefaultCell.BorderWidth = 0;
                optionTable.DefaultCell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                optionTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
                optionTable.DefaultCell.Padding = 4;

                foreach (var drivePreparationRating in educationLevelRatingData.DrivePreparationRatings)
                {

                    // A value of 2 shows wertung_1.png and any other value shows wertung_4.png;
                    // the image is fetched again for each entry.
                    optionTable.AddCell(new PdfPCell(iTextSharp.text.Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/buttons/wertung_" + ((drivePreparationRating.Value == 2) ? 1 : 4).ToString() + ".png")), true) { BorderWidth = 0 });

                    // Captions come from the content list chosen in the switch, matched by the
                    // rating's DataId.
                    DrivePreparation drivePreparation = drivePreparations.FirstOrDefault(x => x.Id == drivePreparationRating.DataId);
                    if (drivePreparation != null)
                    {
                        optionTable.AddCell(new iTextSharp.text.Paragraph(drivePreparation.Caption, documentFontSmall));
                    }

                    else
                    {
                        // An empty caption cell keeps each icon paired with its own row when no
                        // matching preparation exists.
                        optionTable.AddCell(new iTextSharp.text.Paragraph("", documentFontSmall));
                    }
                }

                // The whole nested table becomes the right-hand cell next to the row label.
                TaskTable.AddCell(optionTable);
            }


            // Same layout as the preparation block, for the finish ratings and captions.
            if (educationLevelRatingData.DriveFinishRatings.Count > 0)
            {

                TaskTable.AddCell(new iTextSharp.text.Paragraph("Fahrtechnischer Abschluss", documentFontSmall));

                PdfPTable optionTable = new PdfPTable(2);
                optionTable.SpacingBefore = 0;
                optionTable.SpacingAfter = 12;
                optionTable.WidthPercentage = 100;
                optionTable.SetWidths(new int[] { 7, 93 });
                optionTable.DefaultCell.BorderWidth = 0;
                optionTable.DefaultCell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                optionTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
                optionTable.DefaultCell.Padding = 4;

                foreach (var driveFinishRating in educationLevelRatingData.DriveFinishRatings)
                {

                    // Same mapping as above: value 2 gives wertung_1.png, everything else
                    // wertung_4.png.
                    optionTable.AddCell(new PdfPCell(iTextSharp.text.Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/buttons/wertung_" + ((driveFinishRating.Value == 2) ? 1 : 4).ToString() + ".png")), true) { BorderWidth = 0 });

                    // No match leaves the caption cell empty, so the icon column still lines up.
                    DriveFinish driveFinish = driveFinishes.FirstOrDefault(x => x.Id == driveFinishRating.DataId);
                    if (driveFinish != null)
                    {
                        optionTable.AddCell(new iTextSharp.text.Paragraph(driveFinish.Caption, documentFontSmall));
                    }

                    else
                    {
                        optionTable.AddCell(new iTextSharp.text.Paragraph("", documentFontSmall));
                    }
                }

                TaskTable.AddCell(optionTable);
            }


            // taskList comes from the first switch; when dataKey matched none of its cases it is
            // null, and enumerating it throws.
            foreach (object task in taskList)
            {

                // These locals are reset for each task and filled from the concrete task type.
                int taskId = 0;
                var taskFaults = new List<FaultElement>();
                string taskCaption = "";
                bool hasMultipleSubtasks = false;
                IList<Tuple<int, string>> taskSubTasks = new List<Tuple<int, string>>();

                switch (dataKey)
                {
                    case "fahraufgabe":

                        // The cast matches because taskList for this key was built from
                        // DrivingTasks.
                        DrivingTask drivingTask = (DrivingTask)task;
                        taskId = drivingTask.Id;
                        taskCaption = drivingTask.Caption;

                        // Faults from all subtasks are pooled so an entry can be resolved by
                        // FaultId without knowing its subtask first.
                        taskFaults.AddRange(drivingTask.SubTasks.SelectMany(x => x.Faults));

                        // Subtask names are collected only when there are at least two; with a
                        // single subtask the entry lines carry no subtask prefix.
                        if (drivingTask.SubTasks.Count > 1)
                        {
                            hasMultipleSubtasks = true;
                            foreach (var sub in drivingTask.SubTasks)
                            {
                                taskSubTasks.Add(new Tuple<int, string>(sub.Id, sub.Caption));
                            }
                        }
                        break;
                    case "basisausbildungaufgabe":

                        // Base-education tasks have their faults directly and no subtasks, so
                        // hasMultipleSubtasks stays false.
                        BaseEducationTask basisTask = (BaseEducationTask)task;
                        taskId = basisTask.Id;
                        taskCaption = basisTask.Caption;

                        taskFaults.AddRange(basisTask.Faults);

                        break;
                    case "ausbildungsfahrt":

                        EducationDrive eduDrive = (EducationDrive)task;
                        taskId = eduDrive.Id;
                        taskCaption = eduDrive.Caption;

                        // Drive parts play the role of subtasks here; their faults are pooled the
                        // same way.
                        taskFaults.AddRange(eduDrive.Parts.SelectMany(x => x.Faults));

                        if (eduDrive.Parts.Count > 1)
                        {
                            hasMultipleSubtasks = true;
                            foreach (var sub in eduDrive.Parts)
                            {
                                taskSubTasks.Add(new Tuple<int, string>(sub.Id, sub.Caption));
                            }
                        }

                        break;

                    case "pruefungsvorbereitung":

                        ExaminationPreparationTask preTask = (ExaminationPreparationTask)task;
                        taskId = preTask.Id;
                        taskCaption = preTask.Caption;

                        // Same pooling and subtask handling as for driving tasks.
                        taskFaults.AddRange(preTask.SubTasks.SelectMany(x => x.Faults));

                        if (preTask.SubTasks.Count > 1)
                        {
                            hasMultipleSubtasks = true;
                            foreach (var sub in preTask.SubTasks)
                            {
                                taskSubTasks.Add(new Tuple<int, string>(sub.Id, sub.Caption));
                            }
                        }
                        break;
                }


                // A task with any deactivation entry for its id is left out completely, with no
                // caption and no fault table.
                if (educationLevelRatingData.Deactivations.Count(x => x.DataId == taskId) == 0)
                {
                    TaskTable.AddCell(new iTextSharp.text.Paragraph(taskCaption, documentFontSmall));


                    // Icon column and text column with relative widths 6 and 91.
                    iTextSharp.text.pdf.PdfPTable taskFaultTable = new iTextSharp.text.pdf.PdfPTable(2);
                    taskFaultTable.SpacingBefore = 0;
                    taskFaultTable.SpacingAfter = 0;
                    taskFaultTable.WidthPercentage = 100;
                    taskFaultTable.SetWidths(new int[] { 6, 91 });
                    taskFaultTable.DefaultCell.BorderWidth = 0;
                    taskFaultTable.DefaultCell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                    taskFaultTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
                    taskFaultTable.DefaultCell.Padding = 2;


                    // Entries with TypeId 5 are drawn first with the positive-task icon; entries
                    // with TypeId below 5 follow with the warning icon, and any other TypeId shows
                    // in neither block.
                    if (educationLevelRatingData.Faults.Count(x => x.DataId == taskId && x.TypeId == 5) > 0)
                    {
                        // Only entries whose DataId equals this task's id appear under the task.
                        foreach (var faultElem in educationLevelRatingData.Faults.Where(x => x.DataId == taskId && x.TypeId == 5))
                        {

                            taskFaultTable.AddCell(new PdfPCell(imageOptionPositiveTask, true) { BorderWidth = 0 });

                            // For example Count 3 adds " (3x)", while a Count of 1 or less adds
                            // nothing.
                            string countText = faultElem.Count > 1 ? " (" + faultElem.Count.ToString() + "x)" : string.Empty;

                            var taskParagraph = new iTextSharp.text.Paragraph();
                            if (hasMultipleSubtasks)
                            {
                                // The subtask name is matched on DataSubId; if no subtask has that
                                // id the prefix is left out.
                                var subTask = taskSubTasks.FirstOrDefault(st => st.Item1 == faultElem.DataSubId);
                                if (subTask != null)
                                {
                                    taskParagraph.Add(new Chunk(subTask.Item2 + " ", documentFontSmallB));
                                }
                            }

                            // First throws when no category has this ColumnId, and in this
                            // positive block nothing catches it, so the whole document fails.
                            taskParagraph.Add(new Chunk(observationCategories.First(x => x.Id == faultElem.ColumnId).Caption + ": ", documentFontSmallB));

                            // Entries without a custom element id resolve by FaultId; others
                            // resolve by CustomElementId against the same pooled faults.
                            if (faultElem.CustomElementId == null)
                            {
                                var element = taskFaults.FirstOrDefault(x => x.Id == faultElem.FaultId);
                                if (element != null)
                                {
                                    // If no fault matches, only the subtask and category parts
                                    // appear in the line.
                                    taskParagraph.Add(new Chunk(" " + element.Caption + countText, documentFontSmall));
                                }
                            }

                            else
                            {
                                var element = taskFaults.FirstOrDefault(f => f.CustomElementId == faultElem.CustomElementId);
                                if (element != null)
                                {
                                    taskParagraph.Add(new Chunk(element.Caption + countText, documentFontSmall));
                                }
                            }

                            // Each entry adds one icon cell and one text cell, one full row of the
                            // two-column fault table.
                            taskFaultTable.AddCell(taskParagraph);
                        }
                    }



                    // The fault block is built like the positive block except that its lookups sit
                    // inside the try below.
                    if (educationLevelRatingData.Faults.Count(x => x.DataId == taskId && x.TypeId < 5) > 0)
                    {
                        foreach (var faultElem in educationLevelRatingData.Faults.Where(x => x.DataId == taskId && x.TypeId < 5))
                        {

                            taskFaultTable.AddCell(new PdfPCell(imageOptionFaultTask, true) { BorderWidth = 0 });

                            // Same count suffix as the positive entries, for example " (2x)".
                            string countText = faultElem.Count > 1 ? " (" + faultElem.Count.ToString() + "x)" : string.Empty;

                            var taskParagraph = new iTextSharp.text.Paragraph();
                            if (hasMultipleSubtasks)
                            {
                                var subTask = taskSubTasks.FirstOrDefault(st => st.Item1 == faultElem.DataSubId);
                                if (subTask != null)
                                {
                                    taskParagraph.Add(new Chunk(subTask.Item2 + " ", documentFontSmallB));
                                }
                            }

                            // In the fault block a failed lookup is swallowed, and the paragraph is
                            // added as far as it got, as the icon cell before it has already been
                            // added and the row must stay whole.
                            try
                            {
                                taskParagraph.Add(new Chunk(observationCategories.First(x => x.Id == faultElem.ColumnId).Caption + ": ", documentFontSmallB));

                                if (faultElem.CustomElementId == null)
                                {
                                    var element = taskFaults.FirstOrDefault(x => x.Id == faultElem.FaultId);
                                    if (element != null)
                                    {
                                        taskParagraph.Add(new Chunk(" " + element.Caption + countText, documentFontSmall));
                                    }
                                }

                                else
                                {
                                    var element = taskFaults.FirstOrDefault(f => f.CustomElementId == faultElem.CustomElementId);
                                    if (element != null)
                                    {
                                        taskParagraph.Add(new Chunk(element.Caption + countText, documentFontSmall));
                                    }
                                }
                                taskFaultTable.AddCell(taskParagraph);
                            }
                            catch
                            {
                                // The paragraph added here holds whatever chunks were added before
                                // the exception, so the row still gets its text cell.
                                taskFaultTable.AddCell(taskParagraph);
                            }
                        }
                    }

                    // A task with no entries still gets a nested table, which has no cells.
                    TaskTable.AddCell(taskFaultTable);
                }
            }

            // The task table is added only after every task row is complete.
            doc.Add(TaskTable);


            // One label column of width 20 plus five of 16, so the columns match up when there are
            // five observation categories.
            iTextSharp.text.pdf.PdfPTable AssessmentTable = new iTextSharp.text.pdf.PdfPTable(6);
            AssessmentTable.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
            AssessmentTable.SpacingBefore = 5;
            AssessmentTable.SpacingAfter = 5;
            AssessmentTable.WidthPercentage = 100;
            AssessmentTable.SetWidths(new int[] { 20, 16, 16, 16, 16, 16 });
            AssessmentTable.DefaultCell.BorderWidth = 0;
            AssessmentTable.DefaultCell.BorderWidthBottom = 2;
            AssessmentTable.DefaultCell.BorderColorBottom = baseColorHeaderBackground;
            AssessmentTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
            AssessmentTable.DefaultCell.Padding = 4;
            // KeepTogether makes iText move the table to a new page instead of splitting it, when
            // it fits on one page.
            AssessmentTable.KeepTogether = true;
            // Empty top-left header cell above the row labels.
            AssessmentTable.AddCell(new PdfPCell(new iTextSharp.text.Paragraph("", fontColumnHeaderSmall)) { BackgroundColor = baseColorHeaderBackground, Padding = 4 });

            foreach (var item in observationCategories)
            {
                // columnHeadings only has ids 1 to 5, so a category with another id throws
                // KeyNotFoundException.
                AssessmentTable.AddCell(new PdfPCell(new iTextSharp.text.Paragraph(columnHeadings[item.Id], fontColumnHeaderSmall)) { BackgroundColor = baseColorHeaderBackground, Padding = 3.2f });
            }


            // The candidate's self-assessment row (TypeId 1) appears only when at least one such
            // rating exists; the instructor row below is always written.
            if (educationLevelRatingData.SummaryColumnRatings.Count(x => x.TypeId == 1) > 0)
            {

                AssessmentTable.AddCell(new iTextSharp.text.Paragraph("Bewertung durch Fahrschüler", documentFontSmall));

                foreach (var observationCategory in observationCategories)
                {
                    if (educationLevelRatingData.SummaryColumnRatings.Count(x => x.DataId == observationCategory.Id && x.TypeId == 1) > 0)
                    {
                        // If several ratings match, the first one is used; its value picks the
                        // image, for example Rating 3 gives wertung_3.png.
                        int summaryColumnRating = educationLevelRatingData.SummaryColumnRatings.First(x => x.DataId == observationCategory.Id && x.TypeId == 1).Rating;
                        // The nested centring table is wrapped in a cell that keeps the blue
                        // bottom border of the default cell.
                        AssessmentTable.AddCell(new PdfPCell(GetRatingImageCell("Frontend/pics/buttons/wertung_" + summaryColumnRating.ToString() + ".png")) { BorderWidthLeft = 0, BorderWidthRight = 0, BorderWidthTop = 0, BorderWidthBottom = 2, BorderColorBottom = baseColorHeaderBackground, Padding = 4 });
                    }
                    else
                    {
                        // An empty cell keeps the following categories in their own columns.
                        AssessmentTable.AddCell("");
                    }
                }

            }

            // Instructor row (TypeId 2); categories without a rating show an empty cell.
            AssessmentTable.AddCell(new iTextSharp.text.Paragraph("Bewertung durch Fahrlehrer", documentFontSmall));
            foreach (var observationCategory in observationCategories)
            {
                if (educationLevelRatingData.SummaryColumnRatings.Count(x => x.DataId == observationCategory.Id && x.TypeId == 2) > 0)
                {
                    int columnSummaryRating = educationLevelRatingData.SummaryColumnRatings.First(x => x.DataId == observationCategory.Id && x.TypeId == 2).Rating;
                    AssessmentTable.AddCell(new PdfPCell(GetRatingImageCell("Frontend/pics/buttons/wertung_" + columnSummaryRating.ToString() + ".png")) { BorderWidthLeft = 0, BorderWidthRight = 0, BorderWidthTop = 0, BorderWidthBottom = 2, BorderColorBottom = baseColorHeaderBackground, Padding = 4 });
                }
                else
                {
                    AssessmentTable.AddCell("");
                }
            }

            doc.Add(AssessmentTable);

            // Relative widths 40/40/20: label, rating text, and a picture in the right column that
            // spans both rows.
            iTextSharp.text.pdf.PdfPTable FinishTable = new iTextSharp.text.pdf.PdfPTable(3);
            FinishTable.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
            FinishTable.SpacingBefore = 5;
            FinishTable.SpacingAfter = 5;
            FinishTable.WidthPercentage = 100;
            FinishTable.SetWidths(new int[] { 40, 40, 20 });
            FinishTable.DefaultCell.BorderWidth = 0;
            FinishTable.DefaultCell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
            FinishTable.DefaultCell.Padding = 4;
            FinishTable.KeepTogether = true;


            FinishTable.AddCell(new iTextSharp.text.Paragraph("Abschlussbewertung Fahrschüler:", documentFontSmall));
            // CandidateRatingId must be -1, 0, 1 or 2, otherwise the dictionary lookup throws
            // KeyNotFoundException; -1 and 0 both show "-".
            FinishTable.AddCell(new iTextSharp.text.Paragraph(dictAssessment[endRating.CandidateRatingId], documentFontSmallB));

            // The area picture from the switch is combined by DocumentServices; the boolean passed
            // is true only when the instructor rating is 1.
            cell = new PdfPCell(iTextSharp.text.Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset(imageUrl), 0, endRating.ExaminerRatingId == 1, 1)), true);
            cell.BorderWidth = 0;
            // Spanning two rows, the picture sits beside both the candidate and the instructor
            // line.
            cell.Rowspan = 2;
            FinishTable.AddCell(cell);

            FinishTable.AddCell(new iTextSharp.text.Paragraph("Abschlussbewertung Fahrlehrer:", documentFontSmall));
            // Same lookup rule as the candidate line: ids outside -1 to 2 throw.
            FinishTable.AddCell(new iTextSharp.text.Paragraph(dictAssessment[endRating.ExaminerRatingId], documentFontSmallB));

            doc.Add(FinishTable);

            #endregion write header



            // Close writes the remaining PDF content into the memory stream.
            doc.Close();
            writer.Flush();

            protokoll.backend.Backend.Util.LoggingServices.Log("finished generate educationlevel document for " + candidateId.ToString() + " - " + educationLevelId.ToString());
            // MemoryStream.ToArray still returns the written bytes when the stream has been
            // closed, so reading it after Close works.
            return ms.ToArray();

        }

        /// <summary>
        /// Centres a rating image in a cell: a three-column table with empty side cells (25/50/25)
        /// puts the image in the middle half.
        /// </summary>
        private static PdfPTable GetRatingImageCell(string ratingImage)
        {
            PdfPTable optionTable = new PdfPTable(3);
            optionTable.HorizontalAlignment = PdfPCell.ALIGN_CENTER;
            optionTable.SetWidths(new int[] { 25, 50, 25 });

            optionTable.AddCell(new PdfPCell(new iTextSharp.text.Paragraph()) { BorderWidth = 0, Padding = 4 });
            // The true argument scales the image to the middle column's width; the asset path
            // comes from the caller, for example wertung_2.png.
            optionTable.AddCell(new PdfPCell(iTextSharp.text.Image.GetInstance(DocumentServices.GetAsset(ratingImage)), true) { BorderWidth = 0, Padding = 4 });
            optionTable.AddCell(new PdfPCell(new iTextSharp.text.Paragraph()) { BorderWidth = 0, Padding = 4 });

            return optionTable;
        }

    }
}

/*
 * Builds a one-page-style PDF day report for a driving student's lesson session and returns it as
 * a byte array. GenerateDocument loads the candidate, picks a session, loads the examiner and
 * class caption, then writes four blocks into an iTextSharp document on an in-memory stream: a
 * header with photo, name, birthday, class and a calendar image, the kinds of drive taken, one
 * section per training category, and a signature table. Documentation entries and end ratings are
 * loaded per category and filtered to the session's time window before rendering.
 * GetImageTextTable is the shared helper that stacks a rating image above its caption.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Util;

namespace lernverlauf.core.Backend.Document
{
    public class ImprovedDayReportDocument
    {
        /// <summary>
        /// Resolves the session, gathers all data, renders the PDF into a MemoryStream and returns
        /// its bytes; a sessionId of -1 means the candidate's last session in the list.
        /// </summary>
        public static byte[] GenerateDocument(int candidateId, int sessionId)
        {
            LoggingServices.Log("generate dayreport for " + candidateId + " - " + sessionId);
            var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
            // With -1 the last list element is taken, so an empty Sessions list throws; for any
            // other id, First throws when no session has that Id.
            var session = sessionId == -1 ? candidate.Sessions[candidate.Sessions.Count - 1] : candidate.Sessions.First(x => x.Id == sessionId);
            var classId = session.ExaminationClassId;
            var examiner = CandidateDataLoadDbServices.LoadExaminerOverCandidateSessionId(session.Id);
            var examinationClass = ContentDbServices.LoadClassCaptionFromClassId(classId);
            // Classes with id 4 or lower get the "A" suffix, which later selects the "A" variants
            // of the rating button images; every other class uses the plain paths.
            var suffixForSpecialExamination = (classId <= 4 ? "A" : "");

            MemoryStream stream = new MemoryStream();
            // A4 with margins left 40, right 40, top 80, bottom 40, so the top keeps more free
            // space than the other sides.
            iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 40, 40, 80, 40);
            PdfWriter writer = PdfWriter.GetInstance(doc, stream);
            // The page event handler is attached before doc.Open() so it also receives the events
            // of the first page.
            writer.PageEvent = new DocumentPageEvents();
            doc.Open();
            doc.NewPage();

            // CP1252 with embedding covers the German characters (ü, ß, ä) used in the fixed
            // captions and in names.
            BaseFont baseFont = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, true);

            BaseColor headlineColor = new BaseColor(87, 98, 142);
            Font defaultFontMedium = new Font(baseFont, 12, Font.BOLD);
            Font defaultFontSmallBold = new Font(baseFont, 10, Font.BOLD);
            Font defaultFontSmall = new Font(baseFont, 10, Font.NORMAL);
            Font defaultFontSmallHeadline = new Font(baseFont, 10, Font.BOLD);
            Font defaultFontMediumBold = new Font(baseFont, 14, Font.BOLD, headlineColor);
            Font defaultFontMediumBoldSmaller = new Font(baseFont, 12, Font.BOLD, headlineColor);

            var defaultImage = Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/schueler.png"));
            var imageByteData = DocumentServices.GetAsset("Frontend/pics/kalender.png");
            // The calendar picture carries the session date as dd.MM.yy, taken from Date when set
            // and otherwise from StartTime, e.g. 07.03.24.
            var calendarImage = Image.GetInstance(DocumentServices.WriteTextOnImage(imageByteData, (session.Date == null ? session.StartTime.ToString("dd.MM.yy") : ((DateTime)session.Date).ToString("dd.MM.yy"))));

            // Header layout in 25/60/15 columns: the photo spans four rows on the left; rows hold
            // name, birthday, class caption and lesson time in the middle, with two blank right
            // cells followed by the calendar image spanning the last two rows.
            PdfPTable headerTable = new PdfPTable(3);
            headerTable.SpacingBefore = 5f;
            headerTable.SpacingAfter = 10f;
            headerTable.WidthPercentage = 100;
            headerTable.SetWidths(new int[] { 25, 60, 15});

            headerTable.DefaultCell.Border = 0;
            headerTable.DefaultCell.BorderWidth = 0;
            headerTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            headerTable.DefaultCell.Padding = 10f;
            // The photo cell is added first with Rowspan 4, so the next eight cells fill the
            // middle and right columns row by row.
            headerTable.AddCell(new PdfPCell(defaultImage, true) { Rowspan = 4, BorderWidth = 0 });
            headerTable.AddCell(new Paragraph(candidate.PreName + " " + candidate.SurName, defaultFontMediumBold));
            headerTable.AddCell("");
            headerTable.AddCell(new Paragraph((candidate.Birthday == null ? null : ((DateTime)candidate.Birthday).ToString("dd.MM.yyyy")), defaultFontSmall));
            headerTable.AddCell("");
            headerTable.AddCell(new Paragraph("Tagesübersicht Klasse " + examinationClass, defaultFontMediumBoldSmaller));
            // Rowspan 2 lets the calendar image cover both the class caption row and the time row
            // on the right.
            headerTable.AddCell(new PdfPCell(calendarImage, true) { Rowspan = 2, BorderWidth = 0 });
            headerTable.AddCell(new Paragraph(session.CustomStartTime + " - " + session.CustomEndTime + " Uhr", defaultFontSmall));
            doc.Add(headerTable);

            PdfPTable tableData = new PdfPTable(1);
            tableData.SpacingBefore = 5f;
            tableData.SpacingAfter = 5f;
            tableData.WidthPercentage = 100;
            tableData.SetWidths(new int[] { 100 });
            tableData.DefaultCell.BorderWidth = 0;
            tableData.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            tableData.DefaultCell.Padding = 4f;
            tableData.AddCell(new Paragraph("Art der Fahrstunde", defaultFontMedium));
            // Each list holds five values per kind of drive: [0] "1" if driven, [1] start, [2]
            // end, [3] "1" if basic driving tasks were included, [4] duration in minutes; only
            // [0], [3] and [4] are read below.
            var fahrstunden = new Dictionary<string, List<string>>() {
                { "Übungsfahrt", new List<string>() { (session.IsExhibition ? "1" : ""), session.CustomStartTimeExhibition, session.CustomEndTimeExhibition, (session.IsExhibitionBasicDrivingTask ? "1" : ""), session.DurationExhibition.ToString() } },
                { "Überlandfahrt", new List<string>() { (session.IsOverland ? "1" : ""), session.CustomStartTimeOverland, session.CustomEndTimeOverland, (session.IsOverlandBasicDrivingTask ? "1" : ""), session.DurationOverland.ToString() } },
                { "Autobahnfahrt", new List<string>() { (session.IsFreeway ? "1" : ""), session.CustomStartTimeFreeway, session.CustomEndTimeFreeway, (session.IsFreewayBasicDrivingTask ? "1" : ""), session.DurationFreeway.ToString() } },
                { "Nachtfahrt", new List<string>() { (session.IsNightDrive ? "1" : ""), session.CustomStartTimeNightDrive, session.CustomEndTimeNightDrive, (session.IsNightDriveBasicDrivingTask ? "1" : ""), session.DurationNightDrive.ToString() } }
            };

            foreach (var dataRow in fahrstunden)
            {
                // Only drives flagged "1" produce a line, e.g. IsOverland with basic tasks and
                // DurationOverland 45 gives "Überlandfahrt (inkl. Grundfahraufgaben): 1 x 45min".
                if (dataRow.Value[0] == "1")
                {
                    tableData.AddCell(new Paragraph(dataRow.Key + (dataRow.Value[3] == "1" ? " (inkl. Grundfahraufgaben)" : "") + ": 1 x " + dataRow.Value[4] + "min", defaultFontSmall));
                }
            }

            // Maps each section caption to the category key that picks the rendering branch and
            // the image folder; every key later added to trainingsDocumentationData must exist
            // here, or the lookup throws.
            var keyCategory = new Dictionary<string, string>() {
                { "Basisausbildung", "basisausbildung" },
                { "Fahraufgaben und Grundfahraufgaben", "fahraufgaben" },
                { "Besondere Ausbildungsfahrten", "sonderfahrten" },
                { "Testfahrt Schaltgetriebe", "testfahrtgetriebe" },
                { "Prüfungsreifefeststellung", "pruefungsvorbereitung" }
            };

            // Each section merges several documentation types and keeps only entries with
            // StartTime <= Time <= EndTime, both ends inclusive; a null EndTime leaves the window
            // open to the end.
            var trainingsDocumentationData = new Dictionary<string, List<CandidateDocumentation>>() {
                { "Basisausbildung", 
                    (
                       CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahrtechnischevorbereitung", true)
                        .Concat(CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahrtechnischerabschluss", true))
                        .Concat(CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "basisausbildungaufgabe", true))
                    ).Where(x =>
                        x.Time.CompareTo(session.StartTime) >= 0 &&
                        (session.EndTime == null || x.Time.CompareTo((DateTime) session.EndTime) <= 0)).ToList()
                },
                { "Fahraufgaben und Grundfahraufgaben", 
                    (
                        CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahraufgabe", true)
                        .Concat(CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "grundfahraufgabe", true))
                    ).Where(x =>
                        x.Time.CompareTo(session.StartTime) >= 0 &&
                        (session.EndTime == null || x.Time.CompareTo((DateTime) session.EndTime) <= 0)).ToList()
                },
                { "Besondere Ausbildungsfahrten", 
                    (
                        CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "ausbildungsfahrt", true)
                    ).Where(x =>
                        x.Time.CompareTo(session.StartTime) >= 0 &&
                        (session.EndTime == null || x.Time.CompareTo((DateTime) session.EndTime) <= 0)).ToList()
                },
            };
            
            // End ratings per section use the same time window; each section key must also exist
            // here, because the rendering loop indexes this dictionary with every documentation
            // key.
            var candidateEndRatingsData = new Dictionary<string, List<CandidateEndRating>>() {
                { "Basisausbildung", ( CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "basisausbildungaufgabe", true, false) ).Where(x => x.Time.CompareTo(session.StartTime) >= 0 && (session.EndTime == null || x.Time.CompareTo((DateTime) session.EndTime) <= 0)).ToList() },
                { "Fahraufgaben und Grundfahraufgaben", ( CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "fahraufgabe", true, false).ToList() ).Where(x => x.Time.CompareTo(session.StartTime) >= 0 && (session.EndTime == null || x.Time.CompareTo((DateTime) session.EndTime) <= 0)).ToList() },
                { "Besondere Ausbildungsfahrten", ( CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "ausbildungsfahrt", true, false) ).Where(x => x.Time.CompareTo(session.StartTime) >= 0 && (session.EndTime == null || x.Time.CompareTo((DateTime) session.EndTime) <= 0)).ToList() },
            };

            // Only class 18 gets the gearbox test section; it has an empty documentation list, so
            // it shows just its heading and, when ratings exist, the rating image.
            if (classId == 18)
            {
                var transmissionSwitchRatings = CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "testfahrtgetriebe", true, false).Where(x => x.Time.CompareTo(session.StartTime) >= 0 && (session.EndTime == null || x.Time.CompareTo((DateTime)session.EndTime) <= 0)).ToList();
                trainingsDocumentationData.Add("Testfahrt Schaltgetriebe", new List<CandidateDocumentation>());
                candidateEndRatingsData.Add("Testfahrt Schaltgetriebe", transmissionSwitchRatings);
            }

            // The exam-readiness section is added for every class, in both dictionaries, keeping
            // their key sets equal.
            trainingsDocumentationData.Add("Prüfungsreifefeststellung", 
                (
                    CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "pruefungsvorbereitung", true)
                ).Where(x =>
                    x.Time.CompareTo(session.StartTime) >= 0 &&
                    (session.EndTime == null || x.Time.CompareTo((DateTime)session.EndTime) <= 0)).ToList());
            candidateEndRatingsData.Add("Prüfungsreifefeststellung", (
                        CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "pruefungsvorbereitung", true, false)
                    ).Where(x => x.Time.CompareTo(session.StartTime) >= 0 && (session.EndTime == null || x.Time.CompareTo((DateTime)session.EndTime) <= 0)).ToList());

            // Each section becomes a two-column inner table (75/25): the left cell lists headings
            // and captions, the right cell holds a rating image or stays blank.
            foreach (var data in trainingsDocumentationData)
            {
                // Cells keyed by GroupId collect entries that have a CaptionGroup; in the
                // special-drives section they are later paired with their ratings by DataId.
                var groupCells = new Dictionary<int, PdfPCell>();
                PdfPTable innerTableData = new PdfPTable(2);
                innerTableData.SpacingBefore = 5f;
                innerTableData.SpacingAfter = 5f;
                innerTableData.WidthPercentage = 100;
                innerTableData.SetWidths(new int[] { 75, 25});
                innerTableData.DefaultCell.BorderWidth = 0;
                innerTableData.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
                innerTableData.DefaultCell.Padding = 0;

                var leftColumn = new PdfPCell() { BorderWidth = 0, Padding = 0, HorizontalAlignment = Element.ALIGN_LEFT };
                leftColumn.AddElement(new Paragraph(data.Key, defaultFontMedium));

                // Tracks the caption group of the previous entry, so a group heading is written
                // each time the group changes between consecutive entries.
                var previousCaptionGroup = "";
                // Records captions already printed so each caption appears once with its total
                // count in the section.
                var doneCaption = new Dictionary<string, bool>();
                var currentKeyCategory = keyCategory[data.Key];
                foreach (var candidateDocumentation in data.Value)
                {
                    // Applies the session window again to each entry of the already filtered list.
                    if (candidateDocumentation.Time.CompareTo(session.StartTime) >= 0 &&
                        (session.EndTime == null || candidateDocumentation.Time.CompareTo((DateTime)session.EndTime) <= 0)
                    )
                    {
                        if (!groupCells.ContainsKey(candidateDocumentation.GroupId))
                        {
                            groupCells[candidateDocumentation.GroupId] = new PdfPCell() { BorderWidth = 0, Padding = 0, HorizontalAlignment = Element.ALIGN_LEFT };
                        }

                        if (previousCaptionGroup != candidateDocumentation.CaptionGroup)
                        {
                            groupCells[candidateDocumentation.GroupId].AddElement(new Paragraph(candidateDocumentation.CaptionGroup, defaultFontSmallBold));
                        }

                        // Entries with a non-empty CaptionGroup go into their group's cell;
                        // entries without one go straight into the section's left column.
                        var cellToWrite = (!string.IsNullOrEmpty(candidateDocumentation.CaptionGroup) ? groupCells[candidateDocumentation.GroupId] : leftColumn);

                        // not already written? write element
                        if (!doneCaption.ContainsKey(candidateDocumentation.Caption))
                        {
                            // The count covers all entries of the section with the same caption,
                            // e.g. three "Anfahren" entries give a single line "3x Anfahren".
                            cellToWrite.AddElement(new Paragraph(data.Value.Count(x => x.Caption == candidateDocumentation.Caption).ToString() + "x " + candidateDocumentation.Caption, defaultFontSmall));
                            doneCaption.Add(candidateDocumentation.Caption, true);
                        }

                        previousCaptionGroup = candidateDocumentation.CaptionGroup;
                    }
                }

                innerTableData.AddCell(leftColumn);

                // its not the special category -> write one beurteilung
                if (candidateEndRatingsData[data.Key].Count > 0 && currentKeyCategory != "sonderfahrten")
                {
                    byte[] imageStateAsset = null;
                    switch (currentKeyCategory)
                    {
                        case "fahraufgaben":
                            // Example for classId 3:
                            // "Frontend/pics/buttons/fahraufgaben/A/fahraufgaben_beurteilung.png";
                            // for classId 10 the "A/" segment is left out.
                            imageStateAsset = DocumentServices.GetAsset("Frontend/pics/buttons/" + currentKeyCategory + "/" + (suffixForSpecialExamination == "" ? "" : suffixForSpecialExamination + "/") + currentKeyCategory + "_beurteilung.png");
                            break;
                        case "basisausbildung":
                            imageStateAsset = DocumentServices.GetAsset("Frontend/pics/buttons/" + currentKeyCategory + "/" + (suffixForSpecialExamination == "" ? "" : suffixForSpecialExamination + "/") + "beurteilung.png");
                            break;
                        case "testfahrtgetriebe":
                            // This branch is reached only for class 18, where the suffix is empty,
                            // so the path is
                            // "Frontend/pics/buttons/testfahrtgetriebe/testfahrtgetriebe.png".
                            imageStateAsset = DocumentServices.GetAsset("Frontend/pics/buttons/" + currentKeyCategory + "/" + currentKeyCategory + (suffixForSpecialExamination == "" ? "" : "_" + suffixForSpecialExamination)+ ".png");
                            break;
                        case "pruefungsvorbereitung":
                            imageStateAsset = DocumentServices.GetAsset("Frontend/pics/buttons/" + currentKeyCategory + "/" + currentKeyCategory + (suffixForSpecialExamination == "" ? "" : "_" + suffixForSpecialExamination) + ".png");
                            break;
                    }

                    // Without a matching case the asset stays null and no right cell is added for
                    // the section.
                    if (imageStateAsset != null)
                    {
                        var imageStateChanged = false;
                        if(currentKeyCategory == "testfahrtgetriebe")
                        {
                            // The state comes from the last rating in the list: the gearbox test
                            // compares RatingId with 1, the other categories compare
                            // ExaminerRatingId with 1.
                            imageStateChanged = candidateEndRatingsData[data.Key].DefaultIfEmpty(new CandidateEndRating()).LastOrDefault().RatingId == 1;
                        }
                        else
                        {
                            imageStateChanged = candidateEndRatingsData[data.Key].DefaultIfEmpty(new CandidateEndRating()).LastOrDefault().ExaminerRatingId == 1;
                        }
                                
                        // The caption counts all ratings of the section, e.g. two ratings give "2
                        // x Beurteilung 'Basisausbildung'".
                        var imageBeurteilung = new PdfPCell(GetImageTextTable(Image.GetInstance(DocumentServices.GetCombinedStateImage(imageStateAsset, 0, imageStateChanged, 1)), candidateEndRatingsData[data.Key].Count.ToString() + " x Beurteilung '" + data.Key + "'")) { BorderWidth = 0, PaddingTop = 9 };
                        innerTableData.AddCell(imageBeurteilung);
                    }
                }
                else if (currentKeyCategory == "sonderfahrten")
                {
                    // Blank right cell completes the row that holds the section heading, so each
                    // following pair of cells forms its own row.
                    innerTableData.AddCell("");

                    // One row per distinct DataId among the ratings; ids 1 to 3 get a fixed
                    // description, any other id an empty one.
                    foreach(var displayId in candidateEndRatingsData[data.Key].Select(x => x.DataId).Distinct())
                    {
                        string description = "";
                        switch (displayId)
                        {
                            case 1:
                                description = "Überland";
                                break;
                            case 2:
                                description = "Autobahnen und Kraftfahrstraßen";
                                break;
                            case 3:
                                description = "Dämmerung und Dunkelheit";
                                break;
                        }

                        // A group cell with the same id replaces the plain description and is
                        // removed so the leftover loop below does not print it twice.
                        if (groupCells.ContainsKey(displayId))
                        {
                            innerTableData.AddCell(groupCells[displayId]);
                            groupCells.Remove(displayId);
                        }
                        else
                        {
                            var innerLeftColumn = new PdfPCell() { BorderWidth = 0, Padding = 0, HorizontalAlignment = Element.ALIGN_LEFT };
                            innerLeftColumn.AddElement(new Paragraph(description, defaultFontSmallBold));
                            innerTableData.AddCell(innerLeftColumn);
                        }
                        // Example for DataId 2 and classId 10:
                        // "Frontend/pics/buttons/sonderfahrten/2_beurteilung.png"; the state uses
                        // ExaminerRatingId of the last rating with that DataId, and the caption
                        // counts only those ratings.
                        var imageBeurteilung = new PdfPCell(GetImageTextTable(Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/" + currentKeyCategory + "/" + (suffixForSpecialExamination == "" ? "" : suffixForSpecialExamination + "/") + displayId.ToString() + "_beurteilung.png"), 0, (candidateEndRatingsData[data.Key].Where(x => x.DataId == displayId).DefaultIfEmpty(new CandidateEndRating()).LastOrDefault().ExaminerRatingId == 1), 1)), candidateEndRatingsData[data.Key].Where(x => x.DataId == displayId).Count().ToString() + " x Beurteilung '" + description + "'")) { BorderWidth = 0, PaddingTop = 7 };

                        innerTableData.AddCell(imageBeurteilung);
                    }

                    // all inner groups
                    foreach(var groupCell in groupCells.Keys)
                    {
                        innerTableData.AddCell(groupCells[groupCell]);
                        innerTableData.AddCell("");
                    }
                }
                else
                {
                    // dummy cell -> no border
                    innerTableData.AddCell("");
                }

                // The inner table is nested as one cell of the single-column outer table; the
                // empty paragraph after it adds a spacer row.
                tableData.AddCell(innerTableData);
                tableData.AddCell(new Paragraph("", defaultFontSmall));
            }
            doc.Add(tableData);

            // Signature table at 75% width, left aligned, 70/30: a label cell and a signature cell
            // for the student, then the same for the instructor.
            PdfPTable signatureData = new PdfPTable(2);
            signatureData.HorizontalAlignment = Element.ALIGN_LEFT;
            signatureData.SpacingBefore = 5f;
            signatureData.SpacingAfter = 5f;
            signatureData.WidthPercentage = 75;
            signatureData.SetWidths(new int[] { 70, 30});
            signatureData.DefaultCell.BorderWidth = 0;
            signatureData.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            signatureData.DefaultCell.Padding = 4f;
            signatureData.AddCell(new Paragraph("Unterschrift " + candidate.PreName + " " + candidate.SurName + " (Fahrschüler):", defaultFontSmall));

            // Only the bottom border is drawn, giving a signature line; it stays empty when no
            // signature is stored.
            var signCellCandidate = new PdfPCell(new Paragraph("", defaultFontSmall)) {BorderWidthBottom = 1, BorderWidthRight = 0, BorderWidthLeft = 0, BorderWidthTop = 0};
            if (!string.IsNullOrEmpty(session.SignatureCandidate))
            {
                // Removes the data URL prefix and turns spaces back into '+', the Base64 character
                // that URL form decoding turns into a space, before decoding the PNG bytes.
                byte[] bytes = Convert.FromBase64String(session.SignatureCandidate.Replace("data:image/png;base64,", "").Replace(" ", "+"));
                signCellCandidate = new PdfPCell(Image.GetInstance(bytes), true) {BorderWidthBottom = 1, BorderWidthRight = 0, BorderWidthLeft = 0, BorderWidthTop = 0};
            }

            signatureData.AddCell(signCellCandidate);
            // With an examiner Id of -1 or lower the label omits the name.
            if (examiner.Id > -1)
            {
                signatureData.AddCell(new Paragraph("Unterschrift " + examiner.PreName + " " + examiner.SurName + " (Fahrlehrer):", defaultFontSmall));
            }
            else
            {
                signatureData.AddCell(new Paragraph("Unterschrift Fahrlehrer:", defaultFontSmall));
            }

            var signCellExaminer = new PdfPCell(new Paragraph("", defaultFontSmall)) { BorderWidthBottom = 1, BorderWidthRight = 0, BorderWidthLeft = 0, BorderWidthTop = 0 };
            if (!string.IsNullOrEmpty(session.SignatureExaminer))
            {
                byte[] bytes = Convert.FromBase64String(session.SignatureExaminer.Replace("data:image/png;base64,", "").Replace(" ", "+"));
                signCellExaminer = new PdfPCell(Image.GetInstance(bytes), true) { BorderWidthBottom = 1, BorderWidthRight = 0, BorderWidthLeft = 0, BorderWidthTop = 0 };
            }
            signatureData.AddCell(signCellExaminer);

            doc.Add(signatureData);
            // Closing the document writes the rest of the PDF; MemoryStream.ToArray still returns
            // the bytes even if the stream was closed with it.
            doc.Close();
            writer.Flush();

            LoggingServices.Log("finished generate dayreport for " + candidateId + " - " + sessionId);
            return stream.ToArray();
        }

        #region 

        /// <summary>
        /// Single-column table with the image scaled to fit the cell above the text line; it
        /// creates its own Helvetica font on each call.
        /// </summary>
        private static PdfPTable GetImageTextTable(Image image, string text)
        {
            BaseFont baseFont = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, true);
            Font defaultFontSmall = new Font(baseFont, 10, Font.NORMAL);
            PdfPTable headerTable = new PdfPTable(1);
            headerTable.HorizontalAlignment = Element.ALIGN_LEFT;
            headerTable.SpacingBefore = 0;
            headerTable.SpacingAfter = 0;
            headerTable.WidthPercentage = 100;
            headerTable.SetWidths(new int[] { 100 });
            headerTable.DefaultCell.BorderWidth = 0;
            headerTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            headerTable.DefaultCell.Padding = 4f;
            headerTable.AddCell(new PdfPCell(image, true) { BorderWidth = 0 });
            headerTable.AddCell(new Paragraph(text, defaultFontSmall));

            return headerTable;
        }
        #endregion
    }
}

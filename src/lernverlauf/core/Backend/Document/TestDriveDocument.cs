/*
 * Builds a PDF report of one manual-transmission test drive for a candidate and returns it as
 * bytes. GetData loads everything from the database services: the candidate, one drive from the
 * rating history under the "testfahrtgetriebe" key, its end rating, the task catalogue,
 * observation categories, assessment data and the matched examiner. It packs them into a
 * TestDriveDocumentData. GenerateDocument renders that object with iTextSharp, in this order: a
 * candidate header, a drive summary, a ratings table with one row per block or task, a closing
 * verdict and a signature table. The two-argument GenerateDocument overload chains both steps,
 * while the other overload lets a caller render data it has already loaded.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lernverlauf.core.Backend.Document
{
    /// <summary>
    /// Stateless helper: every member is static and every value needed for rendering travels
    /// through TestDriveDocumentData, so calls share no state.
    /// </summary>
    class TestDriveDocument
    {

        /// <summary>
        /// Resolves driveId against the candidate's "testfahrtgetriebe" history. -1 picks the last
        /// entry, any other value the entry whose Id matches; LINQ Last and First throw when
        /// nothing qualifies, so an empty history or an unknown id ends the call with an exception.
        /// </summary>
        public static TestDriveDocumentData GetData(int candidateId, int driveId)
        {
            // Custom user elements are loaded with the literal 18, the same value assigned to
            // classId on the next line.
            var customContentElements = ContentDbServices.GetCustomUserElements(candidateId, 18);
            var classId = 18;
            var candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
            var testDriveData = driveId == -1
                ? PersistanceDbServices.LoadEducationLevelRatingHistory(candidateId, classId)["testfahrtgetriebe"].Last()
                : PersistanceDbServices.LoadEducationLevelRatingHistory(candidateId, classId)["testfahrtgetriebe"].First(x => x.Id == driveId);
            // A missing end rating is replaced by an empty CandidateTestDriveEndRating, so data
            // from this method never carries a null EndRating.
            var endRating = testDriveData.EndRating == null ? new CandidateTestDriveEndRating() : (CandidateTestDriveEndRating)testDriveData.EndRating;
            // Only elements whose runtime type is exactly TestDriveTransmissionFault pass the
            // GetType comparison, so subclasses are filtered out; the same filtered list is built
            // again for the assessment data below.
            var contentData = ContentDbServices.GetTestDriveTransmissionTasks(classId, candidateId,
                customContentElements.Where<object>(x => x.GetType() == typeof(TestDriveTransmissionFault)).Select(x => (TestDriveTransmissionFault)x).ToList());
            var observationCategories = ContentDbServices.GetObservationCategories();
            var testDriveTransmissionAssessment = ContentDbServices.GetTestDriveTransmissionAssessmentData(classId, candidateId,
                customContentElements.Where<object>(x => x.GetType() == typeof(TestDriveTransmissionFault)).Select(x => (TestDriveTransmissionFault)x).ToList());
            // The examiner lookup uses the resolved drive's own Id rather than driveId, so it also
            // works when driveId is -1.
            var matchedExaminer = CandidateDataLoadDbServices.LoadExaminerOverRatingInfos(testDriveData.Id, "testfahrtgetriebe");

            return new TestDriveDocumentData()
            {
                CandidateId = candidateId,
                DriveId = driveId,
                CustomUserElements = customContentElements,
                ClassId = classId,
                Candidate = candidate,
                TestDriveData = testDriveData,
                EndRating = endRating,
                ContentData = contentData,
                ObservationCategories = observationCategories,
                TestDriveTransmissionAssessment = testDriveTransmissionAssessment,
                MatchedExaminer = matchedExaminer
            };
        }

        /// <summary>
        /// Convenience overload: loads the data through GetData and renders it in one call.
        /// </summary>
        public static byte[] GenerateDocument(int candidateId, int driveId)
        {
            return GenerateDocument(GetData(candidateId, driveId));
        }

        /// <summary>
        /// Renders a loaded data set into PDF bytes; returns an empty array when EndRating is null,
        /// otherwise a complete document.
        /// </summary>
        public static byte[] GenerateDocument(TestDriveDocumentData data)
        {
            var candidateId = data.CandidateId;
            var driveId = data.DriveId; // -1 = last, else Id in into table
            var customContentElements = data.CustomUserElements;
            var classId = data.ClassId;
            var candidate = data.Candidate;
            var testDriveData = data.TestDriveData;
            var endRating = data.EndRating;
            var contentData = data.ContentData;
            var observationCategories = data.ObservationCategories;
            var testDriveTransmissionAssessment = data.TestDriveTransmissionAssessment;
            var matchedExaminer = data.MatchedExaminer;
            // The log pair at start and end brackets one rendering run, keyed by candidate and the
            // requested driveId as passed in (possibly -1).
            LoggingServices.Log("generate testdrive document for " + candidateId.ToString() + " - " + driveId.ToString());

            // Data from GetData never has a null EndRating, so this guard only takes effect for
            // TestDriveDocumentData built by other callers.
            if (endRating == null) return new byte[0];

            var memoryStream = new MemoryStream();
            // A4 page with margins left 40, right 40, top 80 and bottom 40; the deeper top margin
            // leaves room above the body content.
            iTextSharp.text.Document document = new iTextSharp.text.Document(PageSize.A4, 40, 40, 80, 40);
            // The writer must be attached before document.Open, and the page event set before the
            // first page, so that it sees every page.
            PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
            writer.SetPdfVersion(PdfWriter.PdfVersion15);
            writer.PageEvent = new DocumentPageEvents();
            document.Open();
            document.NewPage();
            // CP1252 encoding covers the German umlauts used in the fixed texts, such as
            // "Fahrschüler".
            var baseFont = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, BaseFont.EMBEDDED);
            var colorLV = new BaseColor(87, 98, 142); // lernverlauf color
            var fontCellHead = new Font(baseFont, 10, Font.BOLD, new BaseColor(255, 255, 255));
            var fontCell = new Font(baseFont, 10, Font.BOLD);
            var font = new Font(baseFont, 10, Font.NORMAL);
            var fontChunk = new Font(baseFont, 10, Font.BOLD);
            var fontTitle = new Font(baseFont, 14, Font.BOLD, colorLV);
            var fontValue = new Font(baseFont, 12, Font.BOLD, colorLV);

            var imgSchueler = Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/schueler.png"));
            var imgWarning = Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/matrix/warnung.png"));
            var imgPositive = Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/matrix/positivleistung.png"));

            // The two empty lists are replaced straight away by the assessment data;
            // drivePreparations is flattened across all preparation areas so ratings can be
            // matched by Id regardless of area.
            var driveFinishes = new List<DriveFinish>();
            var drivePreparations = new List<DrivePreparation>();
            driveFinishes = testDriveTransmissionAssessment.DriveFinishes;
            drivePreparations = testDriveTransmissionAssessment.DrivePreparationAreas.SelectMany(x => x.DrivePreparations).ToList();

            // Header table: photo column, name/birthday column and a spacer column, in the ratio
            // 25:60:15.
            PdfPTable table = new PdfPTable(3)
            {
                SpacingBefore = 5,
                SpacingAfter = 10,
                WidthPercentage = 100
            };
            table.SetWidths(new int[] { 25, 60, 15 });
            table.DefaultCell.Border = 0;
            table.DefaultCell.BorderWidth = 0;
            table.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            table.DefaultCell.Padding = 10;

            // The picture spans four rows next to the name and birthday; the true flag scales it
            // to fit the cell.
            table.AddCell(new PdfPCell(imgSchueler, true)
            {
                Rowspan = 4,
                BorderWidth = 0
            });
            table.AddCell(new Paragraph(candidate.PreName + " " + candidate.SurName, fontTitle));
            table.AddCell("");
            // The birthday prints as day.month.year, for example 03.07.2004; a null birthday
            // yields a paragraph with no text.
            table.AddCell(new Paragraph((candidate.Birthday != null) ? ((DateTime)candidate.Birthday).ToString("dd.MM.yyyy") : null, font));
            table.AddCell("");
            document.Add(table);

            // Schaltgetriebe
            table = new PdfPTable(2)
            {
                SpacingBefore = 5,
                SpacingAfter = 5,
                WidthPercentage = 100
            };
            table.SetWidths(new int[] { 30, 70 });
            table.DefaultCell.BorderWidth = 0;
            table.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            table.DefaultCell.Padding = 4;

            table.AddCell(new PdfPCell(new Paragraph("Testfahrt Schaltgetriebe", fontValue))
            {
                Colspan = 2,
                BorderWidth = 0,
                PaddingBottom = 5
            });
            table.AddCell(new Paragraph("Datum:", font));
            table.AddCell(new Paragraph(endRating.Date.ToString("dd.MM.yyyy"), font));
            table.AddCell(new Paragraph("Uhrzeit:", font));
            table.AddCell(new Paragraph(endRating.StartTime + " - " + endRating.EndTime + " Uhr", font));
            // If CalculateMinutes returns 45 the duration cell reads "45 Min."; zero or a negative
            // result prints "-".
            var minutes = PersistanceDbServices.CalculateMinutes(endRating.StartTime, endRating.EndTime);
            table.AddCell(new Paragraph("Dauer:", font));
            table.AddCell(new Paragraph((minutes > 0) ? minutes.ToString() + " Min." : "-", font));
            table.AddCell(new Paragraph("Strecke:", font));
            table.AddCell(new Paragraph(endRating.TypeCaption, font));
            document.Add(table);

            // Main table with two equal columns. Each block below adds exactly two cells, a
            // caption and a sub-table, so every row is complete.
            table = new PdfPTable(2)
            {
                SpacingBefore = 5,
                SpacingAfter = 5,
                WidthPercentage = 100
            };
            table.SetWidths(new int[] { 50, 50 });
            table.DefaultCell.BorderWidth = 0.5f;
            table.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            table.DefaultCell.Padding = 4;

            table.AddCell(new PdfPCell(new Paragraph("Trainierte Fahraufgaben", fontCellHead))
            {
                BackgroundColor = colorLV,
                Padding = 4
            });
            table.AddCell(new PdfPCell(new Paragraph("Leistungen", fontCellHead))
            {
                BackgroundColor = colorLV,
                Padding = 4
            });

            // Ratings
            if (testDriveData.DrivePreparationRatings.Count > 0)
            {
                table.AddCell(new Paragraph("Fahrtechnische Vorbereitung", font));
                PdfPTable subTable = new PdfPTable(2)
                {
                    SpacingBefore = 0,
                    SpacingAfter = 12,
                    WidthPercentage = 100
                };
                subTable.SetWidths(new int[] { 7, 93 });
                subTable.DefaultCell.BorderWidth = 0;
                subTable.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;
                subTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
                subTable.DefaultCell.Padding = 4;
                foreach (var drivePreparationRating in testDriveData.DrivePreparationRatings)
                {
                    // A rating Value of 2 selects wertung_1.png; every other value selects
                    // wertung_4.png.
                    subTable.AddCell(new PdfPCell(Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/buttons/wertung_" + ((drivePreparationRating.Value == 2)?1:4).ToString() + ".png")), true)
                    {
                        BorderWidth = 0,
                    });
                    // Each rating's DataId is expected to exist among the flattened preparations,
                    // because the Caption is read directly from the FirstOrDefault result.
                    subTable.AddCell(new Paragraph(drivePreparations.FirstOrDefault(x => x.Id == drivePreparationRating.DataId).Caption, font));
                }
                table.AddCell(subTable);
            }
            // Same layout as the preparation block, with captions looked up among the assessment's
            // drive finishes.
            if (testDriveData.DriveFinishRatings.Count > 0)
            {
                table.AddCell(new Paragraph("Fahrtechnischer Abschluss", font));
                PdfPTable subTable = new PdfPTable(2)
                {
                    SpacingBefore = 0,
                    SpacingAfter = 12,
                    WidthPercentage = 100
                };
                subTable.SetWidths(new int[] { 7, 93 });
                subTable.DefaultCell.BorderWidth = 0;
                subTable.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;
                subTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
                subTable.DefaultCell.Padding = 4;
                foreach (var driveFinishRating in testDriveData.DriveFinishRatings)
                {
                    subTable.AddCell(new PdfPCell(Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/buttons/wertung_" + ((driveFinishRating.Value == 2) ? 1 : 4).ToString() + ".png")), true)
                    {
                        BorderWidth = 0,
                    });
                    // As above, each DataId must match a DriveFinish for Caption to be read.
                    subTable.AddCell(new Paragraph(driveFinishes.FirstOrDefault(x => x.Id == driveFinishRating.DataId).Caption, font));
                }
                table.AddCell(subTable);
            }
            // One table row is produced for each transmission task in contentData, unless the
            // drive deactivated that task.
            foreach (var testDriveTransmissionTask in contentData)
            {
                var hasMultipleSubtasks = false;
                IList<Tuple<int, string>> subTaskList = new List<Tuple<int, string>>();
                // Subtask captions are collected only when a task has more than one subtask. For
                // single-subtask tasks the entries below therefore carry no subtask prefix.
                if (testDriveTransmissionTask.SubTasks.Count > 1)
                {
                    hasMultipleSubtasks = true;
                    foreach (var s in testDriveTransmissionTask.SubTasks)
                    {
                        subTaskList.Add(new Tuple<int, string>(s.Id, s.Caption));
                    }
                }
                var taskFaults = new List<FaultElement>();
                // All faults of all subtasks are pooled, so a recorded fault is found by Id no
                // matter which subtask defines it.
                testDriveTransmissionTask.SubTasks.ForEach(x => taskFaults.AddRange(x.Faults));
                // Any deactivation whose DataId equals the task Id removes the task from the
                // report entirely, caption included.
                if (testDriveData.Deactivations.Count(x => x.DataId == testDriveTransmissionTask.Id) == 0)
                {
                    table.AddCell(new Paragraph(testDriveTransmissionTask.Caption, font));
                    PdfPTable subTable = new PdfPTable(2)
                    {
                        SpacingBefore = 0,
                        SpacingAfter = 0,
                        WidthPercentage = 100
                    };
                    // Icon column and text column in the ratio 6:91.
                    subTable.SetWidths(new int[] { 6, 91 });
                    subTable.DefaultCell.BorderWidth = 0;
                    subTable.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;
                    subTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
                    subTable.DefaultCell.Padding = 2;
                    // Entries with TypeId 5 are listed first with the positive icon. Entries with
                    // TypeId below 5 follow with the warning icon, and any TypeId above 5 is never
                    // printed.
                    if (testDriveData.Faults.Count(x => x.DataId == testDriveTransmissionTask.Id && x.TypeId == 5) > 0)
                    {
                        foreach (var faultElem in testDriveData.Faults.Where(x => x.DataId == testDriveTransmissionTask.Id && x.TypeId == 5))
                        {
                            subTable.AddCell(new PdfPCell(imgPositive, true)
                            {
                                BorderWidth = 0,
                            });
                            // A Count of 3 appends " (3x)"; a Count of 1 or less appends nothing.
                            var countText = ((faultElem.Count > 1) ? " (" + faultElem.Count.ToString() + "x)" : string.Empty);
                            Paragraph p = new Paragraph();
                            if (hasMultipleSubtasks)
                            {
                                // The subtask prefix is added only when DataSubId matches one of
                                // the collected subtasks; otherwise the entry starts at the
                                // category.
                                var subTask = subTaskList.FirstOrDefault(st => st.Item1 == faultElem.DataSubId);
                                if (subTask != null) p.Add(new Chunk(subTask.Item2 + " ", fontChunk));
                            }
                            // First throws if no observation category has the entry's ColumnId, so
                            // every recorded ColumnId must exist in the category list.
                            p.Add(new Chunk(observationCategories.First(x => x.Id == faultElem.ColumnId).Caption + ": ", fontChunk));
                            // Standard entries are matched by FaultId; entries with a
                            // CustomElementId are matched against the pooled faults by that id
                            // instead. If no match is found, the paragraph keeps only its subtask
                            // and category prefix.
                            if (faultElem.CustomElementId == null)
                            {
                                var element = taskFaults.FirstOrDefault(x => x.Id == faultElem.FaultId);

                                if (element != null)
                                {
                                    p.Add(new Chunk(" " + element.Caption + countText, font));
                                }
                            }
                            else
                            {
                                var element = taskFaults.FirstOrDefault(f => f.CustomElementId == faultElem.CustomElementId);
                                if (element != null)
                                {
                                    p.Add(new Chunk(element.Caption + countText, font));
                                }
                            }
                            // A finished line reads, for example, "Subtask Category:  Caption
                            // (2x)" in bold prefix and normal caption fonts.
                            subTable.AddCell(p);
                        }
                    }
                    // Warning entries repeat the positive-entry layout with the warning icon,
                    // covering every TypeId below 5.
                    if (testDriveData.Faults.Count(x => x.DataId == testDriveTransmissionTask.Id && x.TypeId < 5)> 0)
                    {
                        foreach (var faultElem in testDriveData.Faults.Where(x => x.DataId == testDriveTransmissionTask.Id && x.TypeId < 5))
                        {
                            subTable.AddCell(new PdfPCell(imgWarning, true)
                            {
                                BorderWidth = 0,
                            });
                            var countText = ((faultElem.Count > 1) ? " (" + faultElem.Count.ToString() + "x)" : string.Empty);
                            Paragraph p = new Paragraph();
                            if (hasMultipleSubtasks)
                            {
                                var subTask = subTaskList.FirstOrDefault(st => st.Item1 == faultElem.DataSubId);
                                if (subTask != null) p.Add(new Chunk(subTask.Item2 + " ", fontChunk));
                            }
                            p.Add(new Chunk(observationCategories.First(x => x.Id == faultElem.ColumnId).Caption + ": ", fontChunk));
                            if (faultElem.CustomElementId == null)
                            {
                                var element = taskFaults.FirstOrDefault(x => x.Id == faultElem.FaultId);

                                if (element != null)
                                {
                                    p.Add(new Chunk(" " + element.Caption + countText, font));
                                }
                            }
                            else
                            {
                                var element = taskFaults.FirstOrDefault(f => f.CustomElementId == faultElem.CustomElementId);
                                if (element != null)
                                {
                                    p.Add(new Chunk(element.Caption + countText, font));
                                }
                            }
                            subTable.AddCell(p);
                        }
                    }
                    // The sub-table becomes the task's right-hand cell; a task without entries
                    // still gets this cell, just with no lines inside it.
                    table.AddCell(subTable);
                }
            }

            document.Add(table);
            // Fixed verdict statement, followed by the end rating's caption as the answer.
            document.Add(new Paragraph("Der Fahrschüler ist in der Lage, ein Kraftfahrzeug mit Schaltgetriebe sicher, verantwortungsvoll und umweltbewusst zu führen:", font));
            document.Add(new Paragraph(endRating.RatingCaption, fontChunk));

            // Signature table: two signature columns with a narrow gap in the ratio 45:10:45, kept
            // together so lines and captions are not split across a page break.
            table = new PdfPTable(3)
            {
                HorizontalAlignment = Element.ALIGN_LEFT,
                SpacingBefore = 45,
                SpacingAfter = 5,
                WidthPercentage = 100
            };
            table.SetWidths(new int[] { 45, 10, 45 });
            table.DefaultCell.BorderWidth = 0;
            table.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
            table.DefaultCell.Padding = 4;
            table.KeepTogether = true;

            // Only a bottom border is drawn, so an empty cell shows as a blank signature line.
            PdfPCell leftLine = new PdfPCell(new Paragraph("", font))
            {
                BorderWidthBottom = 1,
                BorderWidthRight = 0,
                BorderWidthLeft = 0,
                BorderWidthTop = 0
            };
            if (!string.IsNullOrEmpty(endRating.SignatureCandidate))
            {
                // The data-URL prefix is stripped and spaces are turned back into "+", a base64
                // character, before decoding. The PNG then fills the cell above the same
                // bottom-border line.
                leftLine = new PdfPCell(Image.GetInstance(Convert.FromBase64String(endRating.SignatureCandidate.Replace("data:image/png;base64,", "").Replace(" ", "+"))), true)
                {
                    BorderWidthBottom = 1,
                    BorderWidthRight = 0,
                    BorderWidthLeft = 0,
                    BorderWidthTop = 0,
                };
            }
            PdfPCell rightLine = new PdfPCell(new Paragraph("", font))
            {
                BorderWidthBottom = 1,
                BorderWidthRight = 0,
                BorderWidthLeft = 0,
                BorderWidthTop = 0,
                Padding = 5
            };
            if (!string.IsNullOrEmpty(endRating.SignatureExaminer))
            {
                rightLine = new PdfPCell(Image.GetInstance(Convert.FromBase64String(endRating.SignatureExaminer.Replace("data:image/png;base64,", "").Replace(" ", "+"))), true)
                {
                    BorderWidthBottom = 1,
                    BorderWidthRight = 0,
                    BorderWidthLeft = 0,
                    BorderWidthTop = 0,
                    Padding = 5
                };
            }
            // rightLine holds the examiner signature but is added first, so it sits in the left
            // column above the examiner caption; leftLine, the candidate signature, lands on the
            // right above the candidate caption.
            table.AddCell(rightLine);
            table.AddCell("");
            table.AddCell(leftLine);

            // An Id of -1 or lower means no examiner matched, and a generic driving-instructor
            // caption is printed instead of a name.
            if (matchedExaminer.Id > -1)
            {
                table.AddCell(new Paragraph("Unterschrift " + matchedExaminer.PreName + " " + matchedExaminer.SurName + " (Fahrlehrer)", font));
            }
            else
            {
                table.AddCell(new Paragraph("Unterschrift Fahrlehrer", font));
            }
            table.AddCell("");
            table.AddCell(new Paragraph("Unterschrift " + candidate.PreName + " " + candidate.SurName + " (Fahrschüler)", font));              
            document.Add(table);

            // Closing the document writes the final PDF structure into memoryStream; before this
            // the stream does not yet hold a complete PDF.
            document.Close();
            writer.Flush();

            LoggingServices.Log("finished generate testdrive document for " + candidateId.ToString() + " - " + driveId.ToString());
            // ToArray returns only the written PDF, without the stream's unused capacity.
            return memoryStream.ToArray();
        }
    }
}

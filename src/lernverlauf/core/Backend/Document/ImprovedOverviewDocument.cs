/*
 * Builds a PDF overview of one candidate's training progress in one examination class with
 * iTextSharp and returns it as bytes. GetData loads the candidate, the content lists and, per
 * category key, the documentation entries, ratings, completed ids and end ratings into an
 * ImprovedOverviewDocumentData. GenerateDocument renders that data in a fixed order: header with
 * picture, drive counts, base education, driving tasks with basic driving task areas, special
 * drives, a test drive section for class id 18, and exam readiness. Each item is an icon merged
 * with its state by DocumentServices.GetCombinedStateImage, placed beside a grid of calendar
 * images from GetDocumentationDateTable. In the four-column sections, one pendingCaptions list
 * pairs items so that two icons share a row and their captions follow in the next row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Database;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;

namespace lernverlauf.core.Backend.Document
{
	/// <summary>
	/// Holds only static methods and no fields, so nothing is kept between calls.
	/// </summary>
	class ImprovedOverviewDocument
	{
		/// <summary>
		/// Gathers everything GenerateDocument needs for one candidate and class. Six category keys
		/// are each queried three ways: documentation entries, documentation ratings, and ids of
		/// completed elements read through the "groupid" argument. End ratings are loaded for four
		/// keys. Each query is its own service call, all made in this order before anything is
		/// rendered.
		/// </summary>
		public static ImprovedOverviewDocumentData GetData(int candidateId, int classId)
		{
			Candidate candidate = CandidateDataLoadDbServices.LoadCandidate(candidateId);
			List<DrivingTask> drivingTasks = ContentDbServices.GetDrivingTasks(classId, candidateId, "", null, null);
			List<EducationDriveArea> educationDriveAreas = ContentDbServices.GetEducationDriveAreas(classId, candidateId, null, null);
			List<BasicDrivingTaskArea> basicDriveAreas = ContentDbServices.GetBasicDrivingTaskAreas(classId, candidateId, null);
			List<BaseEducationTask> baseEducationTasks = ContentDbServices.GetBaseEducationTasks(classId, candidateId, null, null);
			List<CandidateDocumentation> baseEducationDocumentation = CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "basisausbildungaufgabe", false);
			List<CandidateDocumentation> drivingTaskDocumentation = CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahraufgabe", false);
			List<CandidateDocumentation> basicDrivingTaskDocumentation = CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "grundfahraufgabe", false);
			List<CandidateDocumentation> educationDriveDocumentation = CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "ausbildungsfahrt", false);
			List<CandidateDocumentation> drivePreparationDocumentation = CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahrtechnischevorbereitung", false);
			List<CandidateDocumentation> driveFinishDocumentation = CandidateDataLoadDbServices.LoadDocumentation(candidateId, classId, "fahrtechnischerabschluss", false);
			List<CandidateDocumentation> baseEducationDocumentationRating = CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "basisausbildungaufgabe");
			List<CandidateDocumentation> drivingTaskDocumentationRating = CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "fahraufgabe");
			List<CandidateDocumentation> basicDrivingTaskDocumentationRating = CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "grundfahraufgabe");
			List<CandidateDocumentation> educationDriveDocumentationRating = CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "ausbildungsfahrt");
			List<CandidateDocumentation> drivePreparationDocumentationRating = CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "fahrtechnischevorbereitung");
			List<CandidateDocumentation> driveFinishDocumentationRating = CandidateDataLoadDbServices.LoadDocumentationRating(candidateId, classId, "fahrtechnischerabschluss");
			List<int> baseEducationCompleted = PersistanceDbServices.GetCompletedElems(candidateId, classId, "basisausbildungaufgabe", "groupid");
			List<int> drivingTaskCompleted = PersistanceDbServices.GetCompletedElems(candidateId, classId, "fahraufgabe", "groupid");
			List<int> basicDrivingTaskCompleted = PersistanceDbServices.GetCompletedElems(candidateId, classId, "grundfahraufgabe", "groupid");
			List<int> educationDriveCompleted = PersistanceDbServices.GetCompletedElems(candidateId, classId, "ausbildungsfahrt", "groupid");
			List<int> drivePreparationCompleted = PersistanceDbServices.GetCompletedElems(candidateId, classId, "fahrtechnischevorbereitung", "groupid");
			List<int> driveFinishCompleted = PersistanceDbServices.GetCompletedElems(candidateId, classId, "fahrtechnischerabschluss", "groupid");
			List<CandidateEndRating> baseEducationEndRating = CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "basisausbildungaufgabe", true, false);
			List<CandidateEndRating> drivingTaskEndRating = CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "fahraufgabe", true, false);
			List<CandidateEndRating> educationDriveEndRating = CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "ausbildungsfahrt", true, false);
			List<CandidateEndRating> examinationPreparationEndRating = CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "pruefungsvorbereitung", true, false);

			// Stays null unless the class id is 18; GenerateDocument reads it only in its own
			// class id 18 branch.
			List<CandidateTestDriveEndRating> testDriveEndRating = null;

			if (classId == 18)
			{
				List<CandidateEndRating> testDriveRating = CandidateDataLoadDbServices.LoadEndRatings(candidateId, classId, "testfahrtgetriebe", true, false);
				testDriveEndRating = new List<CandidateTestDriveEndRating>();

				// Each loaded end rating is cast explicitly, so an element of another runtime type
				// throws InvalidCastException and the whole load fails.
				foreach (CandidateEndRating endRating in testDriveRating)
				{
					testDriveEndRating.Add((CandidateTestDriveEndRating)endRating);
				}
			}

			// Lists are passed on as loaded, without filtering or sorting, so the later "last
			// entry" lookups depend on the order the loaders return.
			return new ImprovedOverviewDocumentData
			{
				Candidate = candidate,
				ExaminationClassId = classId,
				DrivingTasks = drivingTasks,
				EducationDriveAreas = educationDriveAreas,
				BasicDrivingTaskAreas = basicDriveAreas,
				BaseEducationTasks = baseEducationTasks,
				BaseEducationDocumentation = baseEducationDocumentation,
				DrivingTaskDocumentation = drivingTaskDocumentation,
				BasicDrivingTaskDocumentation = basicDrivingTaskDocumentation,
				EducationDriveDocumentation = educationDriveDocumentation,
				DrivePreparationDocumentation = drivePreparationDocumentation,
				DriveFinishDocumentation = driveFinishDocumentation,
				BaseEducationDocumentationRating = baseEducationDocumentationRating,
				DrivingTaskDocumentationRating = drivingTaskDocumentationRating,
				BasicDrivingTaskDocumentationRating = basicDrivingTaskDocumentationRating,
				EducationDriveDocumentationRating = educationDriveDocumentationRating,
				DrivePreparationDocumentationRating = drivePreparationDocumentationRating,
				DriveFinishDocumentationRating = driveFinishDocumentationRating,
				BaseEducationCompleted = baseEducationCompleted,
				DrivingTaskCompleted = drivingTaskCompleted,
				BasicDrivingTaskCompleted = basicDrivingTaskCompleted,
				EducationDriveCompleted = educationDriveCompleted,
				DrivePreparationCompleted = drivePreparationCompleted,
				DriveFinishCompleted = driveFinishCompleted,
				BaseEducationEndRating = baseEducationEndRating,
				DrivingTaskEndRating = drivingTaskEndRating,
				ExaminationPreparationEndRating = examinationPreparationEndRating,
				EducationDriveEndRating = educationDriveEndRating,
				TestDriveEndRating = testDriveEndRating,
			};
		}

		/// <summary>
		/// Loads the data with GetData and renders it, so the candidate id given here is used both
		/// for loading and for the log lines.
		/// </summary>
		public static byte[] GenerateDocument(int candidateId, int classId)
		{
			return GenerateDocument(candidateId, GetData(candidateId, classId));
		}

		/// <summary>
		/// Renders an already loaded data set and returns the PDF bytes. The candidate id is only
		/// used in the log lines; the candidate, class id and all lists come from data. A new page
		/// starts before the driving task section and, for class ids above 4, before the special
		/// drives section.
		/// </summary>
		public static byte[] GenerateDocument(int candidateId, ImprovedOverviewDocumentData data)
		{
			LoggingServices.Log("generate overview for " + candidateId.ToString());

			Candidate candidate = data.Candidate;

			// Class ids up to 4 get prefix "A", which the asset paths below turn into an "A/"
			// subfolder, or into an "_A" file suffix for the exam readiness icon; other ids use
			// the plain paths.
			string classPrefix = data.ExaminationClassId <= 4 ? "A" : "";
			List<DrivingTask> drivingTasks = data.DrivingTasks;
			List<EducationDriveArea> educationDriveAreas = data.EducationDriveAreas;
			List<BasicDrivingTaskArea> basicDriveAreas = data.BasicDrivingTaskAreas;
			List<BaseEducationTask> baseEducationTasks = data.BaseEducationTasks;
			List<CandidateDocumentation> baseEducationDocumentation = data.BaseEducationDocumentation;
			List<CandidateDocumentation> drivingTaskDocumentation = data.DrivingTaskDocumentation;
			List<CandidateDocumentation> basicDrivingTaskDocumentation = data.BasicDrivingTaskDocumentation;
			List<CandidateDocumentation> educationDriveDocumentation = data.EducationDriveDocumentation;
			List<CandidateDocumentation> drivePreparationDocumentation = data.DrivePreparationDocumentation;
			List<CandidateDocumentation> driveFinishDocumentation = data.DriveFinishDocumentation;
			List<CandidateDocumentation> baseEducationDocumentationRating = data.BaseEducationDocumentationRating;
			List<CandidateDocumentation> drivingTaskDocumentationRating = data.DrivingTaskDocumentationRating;
			List<CandidateDocumentation> basicDrivingTaskDocumentationRating = data.BasicDrivingTaskDocumentationRating;
			List<CandidateDocumentation> educationDriveDocumentationRating = data.EducationDriveDocumentationRating;
			List<CandidateDocumentation> drivePreparationDocumentationRating = data.DrivePreparationDocumentationRating;
			List<CandidateDocumentation> driveFinishDocumentationRating = data.DriveFinishDocumentationRating;
			List<int> baseEducationCompleted = data.BaseEducationCompleted;
			List<int> drivingTaskCompleted = data.DrivingTaskCompleted;
			List<int> basicDrivingTaskCompleted = data.BasicDrivingTaskCompleted;
			List<int> educationDriveCompleted = data.EducationDriveCompleted;
			List<int> drivePreparationCompleted = data.DrivePreparationCompleted;
			List<int> driveFinishCompleted = data.DriveFinishCompleted;
			List<CandidateEndRating> baseEducationEndRating = data.BaseEducationEndRating;
			List<CandidateEndRating> drivingTaskEndRating = data.DrivingTaskEndRating;
			List<CandidateEndRating> educationDriveEndRating = data.EducationDriveEndRating;
			List<CandidateEndRating> examinationPreparationEndRating = data.ExaminationPreparationEndRating;
			List<CandidateTestDriveEndRating> testDriveEndRating = data.TestDriveEndRating;

			// The writer writes the PDF into this stream until document.Close, and its contents
			// are returned at the end.
			MemoryStream ms = new MemoryStream();

			// A4 page with left, right, top and bottom margins of 40, 40, 80 and 40 points.
			iTextSharp.text.Document document = new iTextSharp.text.Document(PageSize.A4, 40, 40, 80, 40);
			PdfWriter writer = PdfWriter.GetInstance(document, ms);
			writer.SetPdfVersion(PdfWriter.PdfVersion15);
			// The page event handler is attached before Open and gets the full name, built from
			// first and last name joined by one space.
			writer.PageEvent = new DocumentPageEvents
			{
				CandidateName = candidate.PreName + " " + candidate.SurName,
			};
			document.Open();
			document.NewPage();
			// Cp1252 encoding lets this font write the German umlauts used in the headings and
			// captions below.
			BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.EMBEDDED);
			BaseColor helperColor = new BaseColor(87, 98, 142);
			Font fHeaderFooter = new Font(baseFont, 12, Font.BOLD);
			Font fMessage = new Font(baseFont, 10, Font.BOLD);
			Font fMessageNorm = new Font(baseFont, 10, Font.NORMAL);
			Font fMessageBold = new Font(baseFont, 10, Font.BOLD);
			Font fHeadline = new Font(baseFont, 14, Font.BOLD, helperColor);
			Font fBlock = new Font(baseFont, 12, Font.BOLD, helperColor);
			Image camImg = Image.GetInstance(DocumentServices.GetAsset("Frontend/pics/schueler.png"));

			// Header table with relative widths 25, 60 and 15 over the full width: picture on the
			// left, name and birthday in the middle, an empty right column.
			PdfPTable table = new PdfPTable(3)
			{
				SpacingBefore = 5,
				SpacingAfter = 10,
				WidthPercentage = 100,
			};
			table.SetWidths(new int[] { 25, 60, 15 });
			table.DefaultCell.Border = Rectangle.NO_BORDER;
			table.DefaultCell.BorderWidth = 0;
			table.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
			table.DefaultCell.Padding = 10f;
			// The picture cell spans several rows of the first column, so the next cells fill the
			// middle and right columns beside it.
			table.AddCell(new PdfPCell(camImg, true) { Rowspan = 4, BorderWidth = 0 });
			table.AddCell(new Paragraph(candidate.PreName + " " + candidate.SurName, fHeadline));
			table.AddCell("");

			// Birthday may be missing; the null-conditional call then yields null instead of
			// throwing, and a present date prints as day.month.four-digit year.
			table.AddCell(new Paragraph(candidate.Birthday?.ToString("dd.MM.yyyy"), fMessageNorm));
			table.AddCell("");
			document.Add(table);

			// One row per drive key: the total count, the plural-adjusted name, and the breakdown
			// by duration.
			PdfPTable docTable = new PdfPTable(3)
			{
				SpacingBefore = 5,
				SpacingAfter = 5,
				WidthPercentage = 100,
			};
			docTable.SetWidths(new int[] { 5, 45, 50 });
			docTable.DefaultCell.BorderWidth = 0;
			docTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
			docTable.DefaultCell.Padding = 4f;

			// Caption of the candidate's examination class whose id matches the data's class id,
			// with a null caption replaced by an empty string.
			string className = candidate.ExaminationClasses.FirstOrDefault(c => c.Id == data.ExaminationClassId).Caption ?? string.Empty;
			document.Add(new Paragraph("Gesamtübersicht Klasse " + className, fHeaderFooter));

			// Maps each drive key to a map from duration in minutes to the number of sessions that
			// had that drive with that duration.
			Dictionary<string, Dictionary<int, int>> driveCounts = new Dictionary<string, Dictionary<int, int>>();
			// Only sessions of the class being rendered are counted.
			List<CandidateSession> sessions = candidate.Sessions.Where(s => s.ExaminationClassId == data.ExaminationClassId).ToList();

			foreach (CandidateSession session in sessions)
			{
				// For each session, each of the four drive kinds becomes a five-item list: taken
				// flag ("1" or empty), custom start, custom end, basic driving task flag ("1" or
				// empty) and duration as text. The loop below reads positions 0, 3 and 4.
				Dictionary<string, List<string>> drives = new Dictionary<string, List<string>>
				{
					{ "Übungsfahrt", new List<string> {
							session.IsExhibition ? "1" : "",
							session.CustomStartTimeExhibition,
							session.CustomEndTimeExhibition,
							session.IsExhibitionBasicDrivingTask ? "1" : "",
							session.DurationExhibition.ToString(),
						}
					},
					{ "Überlandfahrt", new List<string> {
							session.IsOverland ? "1" : "",
							session.CustomStartTimeOverland,
							session.CustomEndTimeOverland,
							session.IsOverlandBasicDrivingTask ? "1" : "",
							session.DurationOverland.ToString()
						}
					},
					{ "Autobahnfahrt", new List<string> {
							session.IsFreeway ? "1" : "",
							session.CustomStartTimeFreeway,
							session.CustomEndTimeFreeway,
							session.IsFreewayBasicDrivingTask ? "1" : "",
							session.DurationFreeway.ToString()
						}
					},
					{ "Nachtfahrt", new List<string> {
							session.IsNightDrive ? "1" : "",
							session.CustomStartTimeNightDrive,
							session.CustomEndTimeNightDrive,
							session.IsNightDriveBasicDrivingTask ? "1" : "",
							session.DurationNightDrive.ToString()
						}
					}
				};

				foreach (KeyValuePair<string, List<string>> item in drives)
				{
					// A drive done with basic driving tasks gets a separate key with the suffix,
					// so one kind can yield two rows, one with the suffix and one without.
					string key = item.Key + (item.Value[3] == "1" ? " (inkl. Grundfahraufgaben)" : "");

					// The key is created even when the drive was not taken, so every key met in
					// any session gets a row, possibly with count 0 and an empty breakdown.
					if (!driveCounts.ContainsKey(key))
					{
						driveCounts[key] = new Dictionary<int, int>();
					}

					// Only taken drives are counted; the duration text is converted back to an int
					// to serve as the inner key.
					if (item.Value[0] == "1")
					{
						int duration = Convert.ToInt32(item.Value[4]);

						if (!driveCounts[key].ContainsKey(duration))
						{
							driveCounts[key][duration] = 0;
						}

						driveCounts[key][duration]++;
					}
				}
			}

			// Example: three taken drives of one kind lasting 45, 45 and 90 minutes give count 3
			// and the breakdown "2 x 45 min,1 x 90 min", joined by a comma without a space.
			foreach (KeyValuePair<string, Dictionary<int, int>> driveCount in driveCounts)
			{
				int count = 0;
				List<string> tags = new List<string>();

				foreach (KeyValuePair<int, int> durationCount in driveCount.Value)
				{
					count += durationCount.Value;
					tags.Add(durationCount.Value.ToString() + " x " + durationCount.Key.ToString() + " min");
				}

				docTable.AddCell(new Paragraph(count.ToString(), fMessageNorm));
				// The plural suffix is left off only when the count is exactly 1, so 0 and 2 both
				// get "en". It goes after the drive's name, before a " (inkl. Grundfahraufgaben)" note.
				int nameLength = driveCount.Key.Contains(" (") ? driveCount.Key.IndexOf(" (") : driveCount.Key.Length;
				docTable.AddCell(new Paragraph(driveCount.Key.Insert(nameLength, count == 1 ? "" : "en") + ":", fMessageNorm));
				docTable.AddCell(new Paragraph(string.Join(",", tags), fMessageNorm));
			}

			// The table is built in any case but added only when the "hidecompletioninfo" setting
			// is not exactly "true"; any other value, including "True", shows it.
			if (ConfigurationServices.GetConfigSetting("hidecompletioninfo") != "true")
			{
				document.Add(docTable);
			}

			document.Add(new Paragraph("Basisausbildung", fHeaderFooter));

			// Four columns: icon, date grid, icon, date grid. Each icon row is followed by a
			// caption row of two cells, each spanning two columns, one under each icon and its
			// dates.
			PdfPTable baseTable = new PdfPTable(4)
			{
				SpacingBefore = 15f,
				SpacingAfter = 5f,
				WidthPercentage = 100,
			};

			baseTable.SetWidths(new int[] { 15, 35, 15, 35 });
			baseTable.DefaultCell.BorderWidth = 0;
			baseTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
			baseTable.DefaultCell.Padding = 4f;

			byte[] stateImage = WebserviceHost.Instance.RessourceLoader.ReadRessource("Frontend/pics/buttons/wertung_1_overlay.png");

			// Preparation icon state: the last preparation rating, or the rating type's default
			// when there is none; completed when the category has any completed id; plus the
			// number of preparation entries.
			Image baseEducationPreparationIconImg = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/basisausbildung/" + (classPrefix == "" ? "" : classPrefix + "/") + "vorbereitung.png"), drivePreparationDocumentationRating.Select(x => x.Rating).LastOrDefault(), drivePreparationCompleted.Count > 0, drivePreparationDocumentation.Count));
			// The finish icon uses the same three inputs, taken from the finish category.
			Image baseEducationFinishIconImg = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/basisausbildung/" + (classPrefix == "" ? "" : classPrefix + "/") + "abschluss.png"), driveFinishDocumentationRating.Select(x => x.Rating).LastOrDefault(), driveFinishCompleted.Count > 0, driveFinishDocumentation.Count));

			baseTable.AddCell(new PdfPCell(baseEducationPreparationIconImg, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
			// Dates print as day.month.two-digit year; passing true merges entries on the same day
			// into one calendar.
			baseTable.AddCell(GetDocumentationDateTable(drivePreparationDocumentation.Select(x => x.Time.ToString("dd.MM.yy")).ToList(), true));
			baseTable.AddCell(new PdfPCell(baseEducationFinishIconImg, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
			baseTable.AddCell(GetDocumentationDateTable(driveFinishDocumentation.Select(x => x.Time.ToString("dd.MM.yy")).ToList(), true));
			// These two captions complete the first caption row, so the task loop starts a fresh
			// icon row with pendingCaptions empty.
			baseTable.AddCell(new PdfPCell(new Paragraph("Fahrtechnische Vorbereitung", fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
			baseTable.AddCell(new PdfPCell(new Paragraph("Fahrtechnischer Abschluss", fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });

			// Holds the captions of icons already placed in the current icon row. When it reaches
			// two, the caption row is written and the list is emptied. The driving task section
			// reuses the same list.
			List<string> pendingCaptions = new List<string>();

			foreach (BaseEducationTask baseEducationTask in baseEducationTasks)
			{
				// For each task, ratings are matched by DataId and documentation by GroupId, both
				// against the task id, and completion checks the completed id list. The icon file
				// is named after the task id.
				Image taskImage = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/basisausbildung/" + (classPrefix == "" ? "" : classPrefix + "/") + baseEducationTask.Id + ".png"), baseEducationDocumentationRating.Where(x => x.DataId == baseEducationTask.Id).Select(x => x.Rating).LastOrDefault(), baseEducationCompleted.Contains(baseEducationTask.Id), baseEducationDocumentation.Where(x => x.GroupId == baseEducationTask.Id).Count()));
				baseTable.AddCell(new PdfPCell(taskImage, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
				baseTable.AddCell(GetDocumentationDateTable(baseEducationDocumentation.Where(x => x.GroupId == baseEducationTask.Id).Select(x => x.Time.ToString("dd.MM.yy")).ToList(), true));
				pendingCaptions.Add(baseEducationTask.Caption);

				// Example: with three tasks, tasks one and two fill an icon row and then their
				// caption row. Task three starts the next icon row, and its caption stays pending
				// for the end rating below.
				if (pendingCaptions.Count % 2 == 0)
				{
					baseTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[0], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
					baseTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[1], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
					pendingCaptions.Clear();
				}
			}

			// The end rating icon gets rating 0 and counts as completed when the last end rating's
			// ExaminerRatingId is 1. DefaultIfEmpty supplies a new CandidateEndRating so that Last
			// does not throw when there are none.
			Image baseEducationEndRatingImg = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/basisausbildung/" + (classPrefix == "" ? "" : classPrefix + "/") + "beurteilung.png"), 0, baseEducationEndRating.DefaultIfEmpty(new CandidateEndRating()).Last().ExaminerRatingId == 1, baseEducationEndRating.Count()));
			baseTable.AddCell(new PdfPCell(baseEducationEndRatingImg, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
			// End rating dates are not merged, so each end rating gets its own calendar even when
			// two fall on the same day.
			baseTable.AddCell(GetDocumentationDateTable(baseEducationEndRating.Select(x => x.Time.ToString("dd.MM.yy")).ToList(), false));
			// Only one or two captions can be pending here, because the loop leaves zero or one;
			// the branches below handle exactly these two counts.
			pendingCaptions.Add("Beurteilung 'Basisausbildung'");

			// A count of 1 means the end rating opens a new row with nothing pending. Two empty
			// cells complete that icon row, and its caption starts the next one, which
			// CompleteRow fills up, as a table drops an incomplete last row. A count of 2
			// means one caption was still pending from an odd number of tasks, so both captions
			// share the caption row.
			if (pendingCaptions.Count == 1)
			{
				baseTable.AddCell("");
				baseTable.AddCell("");
				baseTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[0], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
				baseTable.CompleteRow();
			}
			else
			{
				baseTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[0], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
				baseTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[1], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
			}

			pendingCaptions.Clear();

			document.Add(baseTable);

			// The driving task section always starts on a new page.
			document.NewPage();

			document.Add(new Paragraph("Fahraufgaben und Grundfahraufgaben", fHeaderFooter));

			// Same four-column icon and caption layout as the base table; driving tasks and then
			// basic driving task areas fill it as one sequence.
			PdfPTable drivingTable = new PdfPTable(4)
			{
				SpacingBefore = 15f,
				SpacingAfter = 5f,
				WidthPercentage = 100,
			};

			drivingTable.SetWidths(new int[] { 15, 35, 15, 35 });
			drivingTable.DefaultCell.BorderWidth = 0;
			drivingTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
			drivingTable.DefaultCell.Padding = 4f;

			foreach (DrivingTask drivingTask in drivingTasks)
			{
				// Same lookups as for base tasks, using the driving task lists and the
				// fahraufgaben asset folder.
				Image drivingTaskImage = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/fahraufgaben/" + (classPrefix == "" ? "" : classPrefix + "/") + drivingTask.Id + ".png"), drivingTaskDocumentationRating.Where(x => x.DataId == drivingTask.Id).Select(x => x.Rating).LastOrDefault(), drivingTaskCompleted.Contains(drivingTask.Id), drivingTaskDocumentation.Where(x => x.GroupId == drivingTask.Id).Count()));
				drivingTable.AddCell(new PdfPCell(drivingTaskImage, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
				drivingTable.AddCell(GetDocumentationDateTable(drivingTaskDocumentation.Where(x => x.GroupId == drivingTask.Id).Select(x => x.Time.ToString("dd.MM.yy")).ToList(), true));
				pendingCaptions.Add(drivingTask.Caption);

				if (pendingCaptions.Count % 2 == 0)
				{
					drivingTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[0], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
					drivingTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[1], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
					pendingCaptions.Clear();
				}
			}

			// pendingCaptions is not cleared between driving tasks and basic driving task areas.
			// Both lists share one table, so pairing runs on across them and an odd task leaves
			// its caption for the first area.
			foreach (BasicDrivingTaskArea basicDrivingTaskArea in basicDriveAreas)
			{
				// Areas are matched by their id in the basic driving task lists, and their icons
				// come from the grundfahraufgaben folder.
				Image basicDriveImage = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/grundfahraufgaben/" + (classPrefix == "" ? "" : classPrefix + "/") + basicDrivingTaskArea.Id + ".png"), basicDrivingTaskDocumentationRating.Where(x => x.DataId == basicDrivingTaskArea.Id).Select(x => x.Rating).LastOrDefault(), basicDrivingTaskCompleted.Contains(basicDrivingTaskArea.Id), basicDrivingTaskDocumentation.Where(x => x.GroupId == basicDrivingTaskArea.Id).Count()));
				drivingTable.AddCell(new PdfPCell(basicDriveImage, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
				drivingTable.AddCell(GetDocumentationDateTable(basicDrivingTaskDocumentation.Where(x => x.GroupId == basicDrivingTaskArea.Id).Select(x => x.Time.ToString("dd.MM.yy")).ToList(), true));
				pendingCaptions.Add(basicDrivingTaskArea.Caption);

				if (pendingCaptions.Count % 2 == 0)
				{
					drivingTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[0], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
					drivingTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[1], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
					pendingCaptions.Clear();
				}
			}

			// Same end rating rule as the base section: rating 0, completed when the last
			// ExaminerRatingId is 1, with a default entry when the list is empty.
			Image drivingTaskEndRatingImg = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/fahraufgaben/" + (classPrefix == "" ? "" : classPrefix + "/") + "fahraufgaben_beurteilung.png"), 0, drivingTaskEndRating.DefaultIfEmpty(new CandidateEndRating()).Last().ExaminerRatingId == 1, drivingTaskEndRating.Count()));
			drivingTable.AddCell(new PdfPCell(drivingTaskEndRatingImg, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
			drivingTable.AddCell(GetDocumentationDateTable(drivingTaskEndRating.Select(x => x.Time.ToString("dd.MM.yy")).ToList(), false));
			pendingCaptions.Add("Beurteilung 'Fahraufgaben und Grundfahraufgaben'");

			// Example: five driving tasks and two areas give seven icons, so one caption is
			// pending and the end rating makes two, which takes the else branch. Six icons would
			// leave none pending and take this branch.
			if (pendingCaptions.Count == 1)
			{
				drivingTable.AddCell("");
				drivingTable.AddCell("");
				drivingTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[0], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
				drivingTable.CompleteRow();
			}
			else
			{
				drivingTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[0], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
				drivingTable.AddCell(new PdfPCell(new Paragraph(pendingCaptions[1], fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
			}

			// Leaves the list empty; the sections below do not use it.
			pendingCaptions.Clear();

			document.Add(drivingTable);

			// Class ids up to 4 keep the special drives on the same page as the driving tasks;
			// larger ids start a new page.
			if (data.ExaminationClassId > 4)
			{
				document.NewPage();
			}

			document.Add(new Paragraph("Besondere Ausbildungsfahrten", fHeaderFooter));

			// Each special drive area fills a whole icon row on its own: its icon and dates, then
			// its end rating icon and dates. No caption pairing is needed, because each caption
			// row follows its own icon row.
			PdfPTable educationDriveTable = new PdfPTable(4)
			{
				SpacingBefore = 15f,
				SpacingAfter = 5f,
				WidthPercentage = 100,
			};

			educationDriveTable.SetWidths(new int[] { 15, 35, 15, 35 });
			educationDriveTable.DefaultCell.BorderWidth = 0;
			educationDriveTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
			educationDriveTable.DefaultCell.Padding = 4f;

			foreach (EducationDriveArea educationDriveArea in educationDriveAreas)
			{
				Image educationDriveImage = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/sonderfahrten/" + (classPrefix == "" ? "" : classPrefix + "/") + educationDriveArea.Id + ".png"), educationDriveDocumentationRating.Where(x => x.DataId == educationDriveArea.Id).Select(x => x.Rating).LastOrDefault(), educationDriveCompleted.Contains(educationDriveArea.Id), educationDriveDocumentation.Where(x => x.GroupId == educationDriveArea.Id).Count()));
				educationDriveTable.AddCell(new PdfPCell(educationDriveImage, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
				educationDriveTable.AddCell(GetDocumentationDateTable(educationDriveDocumentation.Where(x => x.GroupId == educationDriveArea.Id).Select(x => x.Time.ToString("dd.MM.yy")).ToList(), true));

				// End ratings are filtered per area by DataId. The last entry of the filtered list
				// decides completion, and the same filter gives the count and the dates.
				List<CandidateEndRating> educationDriveEndRatings = educationDriveEndRating.Where(x => x.DataId == educationDriveArea.Id).ToList();
				// The end rating icon file is the area id with a "_beurteilung" suffix, in the
				// same folder as the area icon.
				Image educationDriveEndRatingImg = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/sonderfahrten/" + (classPrefix == "" ? "" : classPrefix + "/") + educationDriveArea.Id + "_beurteilung.png"), 0, educationDriveEndRatings.DefaultIfEmpty(new CandidateEndRating()).Last().ExaminerRatingId == 1, educationDriveEndRating.Where(x => x.DataId == educationDriveArea.Id).Count()));
				educationDriveTable.AddCell(new PdfPCell(educationDriveEndRatingImg, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
				educationDriveTable.AddCell(GetDocumentationDateTable(educationDriveEndRating.Where(x => x.DataId == educationDriveArea.Id).Select(x => x.Time.ToString("dd.MM.yy")).ToList(), false));
				educationDriveTable.AddCell(new PdfPCell(new Paragraph(educationDriveArea.Caption, fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
				educationDriveTable.AddCell(new PdfPCell(new Paragraph("Beurteilung '" + educationDriveArea.Caption + "'", fMessageNorm)) { BorderWidth = 0, Colspan = 2, PaddingBottom = 10, PaddingRight = 80 });
			}
			
			document.Add(educationDriveTable);

			// The test drive section appears only for class id 18 and needs TestDriveEndRating to
			// be a list rather than null.
			if (data.ExaminationClassId == 18)
			{
				// Two newline chunks put vertical space before the heading.
				document.Add(new Chunk("\n"));
				document.Add(new Chunk("\n"));
				document.Add(new Paragraph("Testfahrt Schaltgetriebe", fHeaderFooter));

				// Three columns: icon, dates and an empty filler cell; the caption row spans all
				// three.
				PdfPTable testDriveTable = new PdfPTable(3)
				{
					SpacingBefore = 15f,
					SpacingAfter = 5f,
					WidthPercentage = 100,
				};

				testDriveTable.SetWidths(new int[] { 15, 35, 50 });
				testDriveTable.DefaultCell.BorderWidth = 0;
				testDriveTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
				testDriveTable.DefaultCell.Padding = 4f;

				// Completion here reads RatingId of the last test drive rating, not
				// ExaminerRatingId as the other end ratings do.
				Image testDriveEndRatingImg = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/testfahrtgetriebe.png"), 0, testDriveEndRating.DefaultIfEmpty(new CandidateTestDriveEndRating()).Last().RatingId == 1, testDriveEndRating.Count()));
				testDriveTable.AddCell(new PdfPCell(testDriveEndRatingImg, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
				// Dates here use a four-digit year, unlike the two-digit year of the earlier
				// sections, and are not merged.
				testDriveTable.AddCell(GetDocumentationDateTable(testDriveEndRating.Select(x => x.Time.ToString("dd.MM.yyyy")).ToList(), false));
				testDriveTable.AddCell("");
				testDriveTable.AddCell(new PdfPCell(new Paragraph("Testfahrt Schaltgetriebe", fMessageNorm)) { BorderWidth = 0, Colspan = 3, PaddingBottom = 10, PaddingRight = 80 });

				document.Add(testDriveTable);
			}

			document.Add(new Chunk("\n"));
			document.Add(new Chunk("\n"));
			document.Add(new Paragraph("Prüfungsreifefeststellung", fHeaderFooter));

			PdfPTable endRatingTable = new PdfPTable(3)
			{
				SpacingBefore = 15f,
				SpacingAfter = 5f,
				WidthPercentage = 100,
			};

			endRatingTable.SetWidths(new int[] { 15, 35, 50 });
			endRatingTable.DefaultCell.BorderWidth = 0;
			endRatingTable.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
			endRatingTable.DefaultCell.Padding = 4f;

			// With the "A" prefix, the exam readiness icon gets an "_A" file name suffix rather
			// than a subfolder.
			Image examinationPreparationEndRatingImg = Image.GetInstance(DocumentServices.GetCombinedStateImage(DocumentServices.GetAsset("Frontend/pics/buttons/pruefungsvorbereitung" + (classPrefix == "" ? "" : "_" + classPrefix) + ".png"), 0, examinationPreparationEndRating.DefaultIfEmpty(new CandidateEndRating()).Last().ExaminerRatingId == 1, examinationPreparationEndRating.Count()));
			endRatingTable.AddCell(new PdfPCell(examinationPreparationEndRatingImg, true) { BorderWidth = 0, PaddingBottom = 2f, VerticalAlignment = PdfPCell.ALIGN_BOTTOM });
			endRatingTable.AddCell(GetDocumentationDateTable(examinationPreparationEndRating.Select(x => x.Time.ToString("dd.MM.yyyy")).ToList(), false));
			endRatingTable.AddCell("");
			endRatingTable.AddCell(new PdfPCell(new Paragraph("Prüfungsreifefeststellung", fMessageNorm)) { BorderWidth = 0, Colspan = 3, PaddingBottom = 10, PaddingRight = 80 });

			document.Add(endRatingTable);

			// Closing writes the rest of the PDF into the memory stream; nothing can be added to
			// the document after this.
			document.Close();
			writer.Flush();

			LoggingServices.Log("finished generate overview for " + candidateId.ToString());

			// ToArray returns only the written bytes, not the stream's unused capacity.
			return ms.ToArray();
		}

		/// <summary>
		/// Builds a grid of calendar images, one per entry with the entry's text written on it,
		/// padded with spacer images so every row is full. Up to 8 entries use 4 columns and 8
		/// cells, 9 or 10 use 5 columns and 10 cells, and more than 10 use 5 columns and 15 cells;
		/// entries past the fifteenth are not shown.
		/// </summary>
		private static PdfPTable GetDocumentationDateTable(List<string> dates, bool isUniqueDates)
		{
			// Both assets are read again on every call, that is, once for each date grid in the
			// document.
			byte[] calendarImage = DocumentServices.GetAsset("Frontend/pics/kalender.png");
			byte[] calendarSpacerImage = DocumentServices.GetAsset("Frontend/pics/kalender_spacer.png");
			// With isUniqueDates, equal strings collapse before counting. Example: three entries
			// of which two are the same day give two entries, which stay in the 4-column, 8-cell
			// layout with 6 spacers.
			List<string> entries = isUniqueDates ? dates.Distinct().ToList() : dates;

			int columns = 4;
			int rows = 2;
			int count = 8;

			if (entries.Count > 10)
			{
				count = 15;
				columns = 5;
				rows = 3;
			}
			else if (entries.Count > 8)
			{
				count = 10;
				columns = 5;
				rows = 2;
			}

			PdfPTable dateTable = new PdfPTable(columns)
			{
				WidthPercentage = 100
			};

			dateTable.DefaultCell.BorderWidth = 0;

			// The loop is bounded by the layout's cell count, not by the number of entries, so the
			// grid never holds more cells than its layout.
			for (int i = 0; i < count; i++)
			{
				if (i < entries.Count)
				{
					dateTable.AddCell(new PdfPCell(Image.GetInstance(DocumentServices.WriteTextOnImage(calendarImage, entries[i])), true) { BorderWidth = 0 });
				}
				else
				{
					dateTable.AddCell(new PdfPCell(Image.GetInstance(calendarSpacerImage), true) { BorderWidth = 0 });
				}
			}

			return dateTable;
		}
	}
}

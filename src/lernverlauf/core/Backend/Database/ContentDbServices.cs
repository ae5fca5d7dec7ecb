/*
 * Reads task, fault, solution and documentation rows for one class and one candidate from the
 * database and assembles them into a FrontendContentData object graph. GetFrontendContentData is
 * the entry point. It loads the candidate's custom elements once, splits them by runtime type, and
 * hands each slice to the matching Get method. Each of those methods reads its rows, merges in its
 * slice and sorts the lists in memory. Many readers take a table-name prefix, so one method serves
 * both the base tables and the prefixed assessment tables. The finished graph is cached in static
 * fields with the class and candidate ids it was built for, and most readers catch any exception
 * and return what they built so far.
 */
using lernverlauf.core.Backend.Data;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace lernverlauf.core.Backend.Database
{
	/// <summary>
	/// Static-only reader class. The readers open commands on the connection from
	/// DatabaseServices.GetDbConnection and map columns such as id, bezeichnung, aktiviert,
	/// standard and sort straight into result objects. A standard of -1 usually becomes IsDeleted,
	/// and in a few readers a standard of 0 becomes IsUserItem.
	/// </summary>
	public class ContentDbServices
	{
		#region Variablen

		/// <summary>
		/// Last graph built by GetFrontendContentData. Being static, it is shared by all callers in
		/// the process and is replaced as a whole on each rebuild. It is null until the first call.
		/// </summary>
		private static FrontendContentData contentData = null;
		/// <summary>
		/// Candidate id that contentData was built for. It starts at 0, but the null check on
		/// contentData forces the first build anyway.
		/// </summary>
		private static int loadedCandidateId = 0;
		/// <summary>
		/// Class id that contentData was built for; it is compared on every call to decide whether
		/// the cache can be reused.
		/// </summary>
		private static int loadedClassId = 0;

		#endregion 

		#region GetData

		/// <summary>
		/// Returns the cached graph or rebuilds it. A rebuild happens when nothing is cached, when
		/// reload is true, or when either id differs from the last build. Example: (false, 5, 42)
		/// builds; a second (false, 5, 42) returns the same instance; (false, 18, 42) rebuilds
		/// because the class id changed.
		/// </summary>
		public static FrontendContentData GetFrontendContentData(bool reload, int classId, int candidateId)
        {
            if (contentData == null || reload || (classId != loadedClassId) || (candidateId != loadedCandidateId))
            {
				// Custom elements are read once and shared by every section below. Each section
				// gets only the items whose runtime type equals the named type exactly (GetType()
				// == typeof), so an instance of a derived type would fall into no slice.
				List<object> customUserElements = GetCustomUserElements(candidateId, classId);
				FrontendContentData data = new FrontendContentData();

				// DrivingSubTaskTask documentation carries a Type string, and GetDrivingTasks uses
				// it to decide whether an item becomes a sub-task or a child of one. The same
				// DrivingTaskFault slice is computed again for the DrivingTaskAssessment call
				// further down.
				data.DrivingTasks = GetDrivingTasks(classId: classId, candidateId: candidateId, customFaults: customUserElements.Where(x => x.GetType() == typeof(DrivingTaskFault)).Select(x => (DrivingTaskFault)x).ToList(), customDocumentations: customUserElements.Where(x => x.GetType() == typeof(DrivingSubTaskTask)).Select(x => (DrivingSubTaskTask)x).ToList());
				// EducationDriveAreas has to be filled before the last section, because
				// EducationDriveAssessment takes its keys from these area ids.
				data.EducationDriveAreas = GetEducationDriveAreas(classId: classId, candidateId: candidateId, customFaults: customUserElements.Where(x => x.GetType() == typeof(EducationDriveFault)).Select(x => (EducationDriveFault)x).ToList(), customDocumentations: customUserElements.Where(x => x.GetType() == typeof(EducationDrivePart)).Select(x => (EducationDrivePart)x).ToList());
				data.BasicDrivingTaskAreas = GetBasicDrivingTaskAreas(classId: classId, candidateId: candidateId, customDocumentations: customUserElements.Where(x => x.GetType() == typeof(BasicDrivingTask)).Select(x => (BasicDrivingTask)x).ToList());
				data.BaseEducationTasks = GetBaseEducationTasks(classId: classId, candidateId: candidateId, customFaults: customUserElements.Where(x => x.GetType() == typeof(BaseEducationFault)).Select(x => (BaseEducationFault)x).ToList(), customDocumentations: customUserElements.Where(x => x.GetType() == typeof(BaseEducationSubTask)).Select(x => (BaseEducationSubTask)x).ToList());
				data.DriveFinishes = GetDriveFinishes(classId: classId, candidateId: candidateId, customDocumentations: customUserElements.Where(x => x.GetType() == typeof(DriveFinish)).Select(x => (DriveFinish)x).ToList());
				data.DrivePreparationAreas = GetDrivePreparationAreas(classId: classId, candidateId: candidateId, customDocumentations: customUserElements.Where(x => x.GetType() == typeof(DrivePreparation)).Select(x => (DrivePreparation)x).ToList());
				// Observation categories and examination classes do not depend on class or
				// candidate, but they are rebuilt together with everything else.
				data.ObservationCategories = GetObservationCategories();
				// The assessment sections read prefixed copies of the tables and receive only
				// fault slices, no documentation.
				data.ExaminationPreparationAssessment = GetExaminationPreparationAssessmentData(classId: classId, candidateId: candidateId, customFaults: customUserElements.Where(x => x.GetType() == typeof(ExaminationPreparationFault)).Select(x => (ExaminationPreparationFault)x).ToList());
				data.ExaminationClasses = GetExaminationClasses();
				data.DrivingTaskAssessment = GetDrivingTaskAssessmentData(classId: classId, candidateId: candidateId, customFaults: customUserElements.Where(x => x.GetType() == typeof(DrivingTaskFault)).Select(x => (DrivingTaskFault)x).ToList());
				data.BaseEducationAssessment = GetBaseEducationAssessmentData(classId: classId, candidateId: candidateId, customFaults: customUserElements.Where(x => x.GetType() == typeof(BaseEducationFault)).Select(x => (BaseEducationFault)x).ToList());
				data.TestDriveTransmissionAssessment = GetTestDriveTransmissionAssessmentData(classId: classId, candidateId: candidateId, customFaults: customUserElements.Where(x => x.GetType() == typeof(TestDriveTransmissionFault)).Select(x => (TestDriveTransmissionFault)x).ToList());

				// The static field is replaced before the last section is filled, because the next
				// line reads the area ids through it. While that call runs, contentData already
				// points to the new, partly built object.
				contentData = data;
				// Produces one assessment entry per education drive area, keyed by the area id.
				contentData.EducationDriveAssessment = GetEducationDriveAssessmentData(classId: classId, candidateId: candidateId, educationDriveIds: contentData.EducationDriveAreas.Select(x => x.Id).ToList(), customFaults: customUserElements.Where(x => x.GetType() == typeof(EducationDriveFault)).Select(x => (EducationDriveFault)x).ToList());

				// The ids are stored after the build so that the next call can compare against
				// them.
				loadedCandidateId = candidateId;
				loadedClassId = classId;
			}

			// Callers get the shared instance, not a copy. Changes they make to it are seen by
			// later callers until the next rebuild.
			return contentData;
		}

		#endregion

		#region CustomElements

		/// <summary>
		/// Loads user-defined elements stored as JSON in eigeneelemente and keeps those that apply
		/// to classId. A row is read when its geloescht value is not 1, or when the row is linked
		/// to the candidate in schueler_eigeneelemente. The result is a list of mixed element types
		/// typed as object.
		/// </summary>
		public static List<object> GetCustomUserElements(int candidateId, int classId)
        {
			List<object> customElements = new List<object>();
			DbConnection connection = DatabaseServices.GetDbConnection();
			DbCommand command = connection.CreateCommand();
			// Selects every column; the switch below uses art, inhalt, id and aktiviert.
			command.CommandText = "select * from eigeneelemente where geloescht != 1 or id in (select element_id from schueler_eigeneelemente where schueler_id = " + candidateId.ToString() + ")";
			// ExecuteReader runs outside the try. A failing query therefore leaves this method
			// with its exception, while failures within a single row are caught per row.
			var reader = command.ExecuteReader();

			while (reader.Read())
			{
				// The try covers one row. A row with malformed JSON in inhalt, or with a null or
				// non-numeric aktiviert, is skipped and reading continues with the next row.
				try
				{
					// The art value chooses the target type. A value not listed here matches no
					// case, so the row is read and then ignored.
					switch (reader["art"].ToString())
					{
						// Fault kinds: the JSON in inhalt supplies the object, and the row id is
						// copied as text into CustomElementId.
						case "fahraufgabe_fehler":
							DrivingTaskFault drivingTaskFault = JsonConvert.DeserializeObject<DrivingTaskFault>(reader["inhalt"].ToString());
							drivingTaskFault.CustomElementId = reader["id"].ToString();
							customElements.Add(drivingTaskFault);
							break;

						case "basisausbildungaufgabe_fehler":
							BaseEducationFault baseEducationFault = JsonConvert.DeserializeObject<BaseEducationFault>(reader["inhalt"].ToString());
							baseEducationFault.CustomElementId = reader["id"].ToString();
							customElements.Add(baseEducationFault);
							break;

						case "ausbildungsfahrt_fehler":
							EducationDriveFault educationDriveFault = JsonConvert.DeserializeObject<EducationDriveFault>(reader["inhalt"].ToString());
							educationDriveFault.CustomElementId = reader["id"].ToString();
							customElements.Add(educationDriveFault);
							break;

						case "pruefungsvorbereitung_fehler":
							ExaminationPreparationFault examinationPreparationFault = JsonConvert.DeserializeObject<ExaminationPreparationFault>(reader["inhalt"].ToString());
							examinationPreparationFault.CustomElementId = reader["id"].ToString();
							customElements.Add(examinationPreparationFault);
							break;

						case "testfahrtgetriebe_fehler":
							TestDriveTransmissionFault testDriveTransmissionFault = JsonConvert.DeserializeObject<TestDriveTransmissionFault>(reader["inhalt"].ToString());
							testDriveTransmissionFault.CustomElementId = reader["id"].ToString();
							customElements.Add(testDriveTransmissionFault);
							break;

						// Documentation kinds also set IsActivated from the aktiviert column,
						// which replaces whatever the JSON held. Only a value of exactly 1 counts
						// as activated.
						case "grundfahraufgabe":
							BasicDrivingTask basicDrivingTask = JsonConvert.DeserializeObject<BasicDrivingTask>(reader["inhalt"].ToString());
							basicDrivingTask.CustomElementId = reader["id"].ToString();
							basicDrivingTask.IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1);
							customElements.Add(basicDrivingTask);
							break;

						case "basisausbildungaufgabe":
							BaseEducationSubTask baseEducationSubTask = JsonConvert.DeserializeObject<BaseEducationSubTask>(reader["inhalt"].ToString());
							baseEducationSubTask.CustomElementId = reader["id"].ToString();
							baseEducationSubTask.IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1);
							customElements.Add(baseEducationSubTask);
							break;

						case "ausbildungsfahrt":
							EducationDrivePart educationDrivePart = JsonConvert.DeserializeObject<EducationDrivePart>(reader["inhalt"].ToString());
							educationDrivePart.CustomElementId = reader["id"].ToString();
							educationDrivePart.IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1);
							customElements.Add(educationDrivePart);
							break;

						case "fahraufgabe":
							DrivingSubTaskTask drivingSubTaskTask = JsonConvert.DeserializeObject<DrivingSubTaskTask>(reader["inhalt"].ToString());
							drivingSubTaskTask.CustomElementId = reader["id"].ToString();
							drivingSubTaskTask.IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1);
							customElements.Add(drivingSubTaskTask);
							break;

						case "fahrtechnischevorbereitung":
							DrivePreparation drivePreparation = JsonConvert.DeserializeObject<DrivePreparation>(reader["inhalt"].ToString());
							drivePreparation.CustomElementId = reader["id"].ToString();
							drivePreparation.IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1);
							customElements.Add(drivePreparation);
							break;

						case "fahrtechnischerabschluss":
							DriveFinish driveFinish = JsonConvert.DeserializeObject<DriveFinish>(reader["inhalt"].ToString());
							driveFinish.CustomElementId = reader["id"].ToString();
							driveFinish.IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1);
							customElements.Add(driveFinish);
							break;
					}
				}
				catch (System.Exception ex)
				{
				}
			}

			// The reader is closed before filtering, which works purely in memory.
			reader.Close();

			// Filters through reflection on a property named ForClassId, because the list is typed
			// as object and the element types differ.
			List<object> relevantItems = customElements.Where(x =>
			{
				System.Type type = x.GetType();
				// Every type added in the switch needs a public ForClassId property. Otherwise
				// GetProperty returns null, and the GetValue call on the next line throws outside
				// any try.
				System.Reflection.PropertyInfo prop = type.GetProperty("ForClassId");
				object value = prop.GetValue(x);
				// Only a boxed int passes this check. A null value, such as an unset nullable
				// property, drops the element.
				if (value is int forClassId)
				{
					// Classes 18 and 5 are treated as a pair: an element made for either one is
					// kept for both. Example: classId 18 keeps elements with ForClassId 18, 5 or
					// 0, and drops ForClassId 7.
					bool isPairedClass = (classId == 18 && forClassId == 5) || (classId == 5 && forClassId == 18);
					// A ForClassId of 0 matches any classId.
					return forClassId == classId || forClassId == 0 || isPairedClass;
				}
				return false;
			}).ToList();

			return relevantItems;
        }
		#endregion

		#region Beobachtungsbereiche

		/// <summary>
		/// Reads every row of kompetenzbereiche ordered by id, independent of class and candidate.
		/// Any exception ends reading, and the categories read so far are returned; if the query
		/// itself fails, that is an empty list.
		/// </summary>
		public static List<ObservationCategory> GetObservationCategories()
        {
			List<ObservationCategory> observationCategories = new List<ObservationCategory>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select * from kompetenzbereiche order by id";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					observationCategories.Add(new ObservationCategory()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"])
					});
				}

				reader.Close();
			}
			catch (System.Exception)
			{
			}

			return observationCategories;
		}

		#endregion

		#region BaseEducationTasks

		/// <summary>
		/// Builds the base-education task list for a class. Tasks come from
		/// basisausbildungaufgaben; each gets its sub-tasks, and the custom sub-task documentation
		/// is merged in by TaskId. Task Faults lists are created empty here. Any exception stops
		/// the build and returns the tasks collected so far, some of which may have no sub-tasks
		/// yet.
		/// </summary>
		public static List<BaseEducationTask> GetBaseEducationTasks(int classId, int candidateId, List<BaseEducationFault> customFaults = null, List<BaseEducationSubTask> customDocumentations = null)
		{
			List<BaseEducationTask> tasks = new List<BaseEducationTask>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				// Tasks come through an inner join with the class link table for classId, and the
				// order by sort decides their order in the result.
				command.CommandText = "select basisausbildungaufgaben.* from basisausbildungaufgaben inner join klasse_basisausbildungaufgaben on basisausbildungaufgaben.id = basisausbildungaufgaben_id and klasse_id = " + classId.ToString() + " where id in (select basisausbildungaufgaben_id from klasse_basisausbildungaufgaben where klasse_id = " + classId.ToString() + ") or id in (select basisausbildungaufgabe_id from schueler_basisausbildungaufgabe_dokumentation where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					BaseEducationTask task = new BaseEducationTask()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						SubTasks = new List<BaseEducationSubTask>(),
						Faults = new List<BaseEducationFault>()
					};

					tasks.Add(task);
				}

				// The command object is reused for the per-task queries, so this reader is closed
				// before the command is executed again.
				reader.Close();

				foreach (BaseEducationTask baseEducationTask in tasks)
				{
					// The query runs once per task, and aufgabe_id limits the sub-tasks to the
					// current task. The readonly and sort columns are selected alongside the
					// sub-task columns.
					command.CommandText = "select basisausbildungunteraufgaben.*, readonly, sort from basisausbildungunteraufgaben inner join klasse_basisausbildungunteraufgaben on basisausbildungunteraufgaben.id = basisausbildungunteraufgaben_id and klasse_id = " + classId.ToString() + " where (id in (select basisausbildungunteraufgaben_id from klasse_basisausbildungunteraufgaben where klasse_id = " + classId.ToString() + ") or id in (select basisausbildungunteraufgabe_id from schueler_basisausbildungaufgabe_dokumentation where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ")) and aufgabe_id = " + baseEducationTask.Id.ToString() + " order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						// IsDeleted is set only when standard is -1; any other value counts as not
						// deleted.
						baseEducationTask.SubTasks.Add(new BaseEducationSubTask()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
							IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
							TaskId = baseEducationTask.Id,
							ReadOnlyMode = System.Convert.ToInt32(reader["readonly"]),
							Sort = System.Convert.ToInt32(reader["sort"])
						});
					}

					// Custom documentation is attached by TaskId. An item whose TaskId matches
					// none of the loaded tasks is not added anywhere.
					if (customDocumentations != null)
					{
						baseEducationTask.SubTasks.AddRange(customDocumentations.Where(x => x.TaskId == baseEducationTask.Id));
					}

					// Final order: regular rows by Sort, then user items by Caption, then
					// templates last. Example: regular rows with Sort 3 and 1, user items
					// captioned B and A, and one template end up as Sort 1, Sort 3, A, B,
					// template.
					baseEducationTask.SubTasks.Sort(delegate (BaseEducationSubTask x, BaseEducationSubTask y)
					{
						int comparison = 0;

						if (x.IsTemplate || y.IsTemplate)
						{
							comparison = x.IsTemplate ? 1 : -1;
						}
						else if (x.IsUserItem && y.IsUserItem)
						{
							comparison = x.Caption.CompareTo(y.Caption);
						}
						else if (x.IsUserItem || y.IsUserItem)
						{
							comparison = x.IsUserItem ? 1 : -1;
						}
						else
						{
							comparison = x.Sort.CompareTo(y.Sort);
						}

						return comparison;
					});
					// The sub-task reader is closed only after merging and sorting, before the
					// next task reuses the command.
					reader.Close();
				}
			}
			catch (System.Exception ex)
			{
			}

			return tasks;
		}

		/// <summary>
		/// Assessment counterpart of the base-education tasks. It reads the assessment tasks for
		/// the class, loads all faults of the class in one query, distributes them by
		/// BaseEducationTaskId, appends the matching custom faults and sorts each list. Any
		/// exception returns the tasks built so far, possibly with empty or unsorted fault lists.
		/// </summary>
		public static List<BaseEducationTask> GetBaseEducationAssessmentTasks(int classId, int candidateId, List<BaseEducationFault> customFaults = null, List<BaseEducationSubTask> customDocumentations = null)
		{
			List<BaseEducationTask> tasks = new List<BaseEducationTask>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select basisausbildungbeurteilungen.* from basisausbildungbeurteilungen inner join klasse_basisausbildungbeurteilungen on basisausbildungbeurteilungen.id = basisausbildungbeurteilungen_id and klasse_id = " + classId.ToString() + " where id in (select basisausbildungbeurteilungen_id from klasse_basisausbildungbeurteilungen where klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					BaseEducationTask task = new BaseEducationTask()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						Faults = new List<BaseEducationFault>()
					};

					tasks.Add(task);
				}

				reader.Close();

				List<BaseEducationFault> faults = new List<BaseEducationFault>();

				// One query fetches the faults of every task in the class. The
				// basisausbildungbeurteilung_id column from the link table names the task each
				// fault belongs to. A fault linked to several tasks yields one row, and so one
				// object, per link.
				command.CommandText = "select basisausbildungfehler.*, basisausbildungbeurteilung_id, sort from basisausbildungfehler inner join klasse_basisausbildungbeurteilung_fehler on klasse_basisausbildungbeurteilung_fehler.fehler_id = basisausbildungfehler.id " +
					" where klasse_id = " + classId.ToString() + " order by kritisch, sort";
				reader = command.ExecuteReader();

				while (reader.Read())
				{
					faults.Add(new BaseEducationFault()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						TypeId = System.Convert.ToInt32(reader["typ_id"]),
						BaseEducationTaskId = System.Convert.ToInt32(reader["basisausbildungbeurteilung_id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						ObservationCategoryId = System.Convert.ToInt32(reader["kompetenzbereich_id"]),
						IsCritical = (System.Convert.ToInt32(reader["kritisch"]) == 1),
						IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
						Sort = System.Convert.ToInt32(reader["sort"])
					});
				}

				reader.Close();

				// Class faults and custom faults are matched on the same BaseEducationTaskId key.
				// A task without matching faults keeps an empty list.
				foreach (BaseEducationTask baseEducationTask in tasks)
				{
					baseEducationTask.Faults.AddRange(faults.Where(x => x.BaseEducationTaskId == baseEducationTask.Id));

					if (customFaults != null)
					{
						baseEducationTask.Faults.AddRange(customFaults.Where(x => x.BaseEducationTaskId == baseEducationTask.Id));
					}

					// Same order as for sub-tasks, plus a critical step before Sort. Among regular
					// faults, non-critical ones come first because false compares below true.
					// Example: regular faults (critical, Sort 1) and (not critical, Sort 5) end up
					// with the Sort 5 fault first.
					baseEducationTask.Faults.Sort(delegate (BaseEducationFault x, BaseEducationFault y)
					{
						int comparison = 1;

						if (x.IsTemplate || y.IsTemplate)
						{
							comparison = x.IsTemplate ? 1 : -1;
						}
						else if (x.IsUserItem && y.IsUserItem)
						{
							comparison = x.Caption.CompareTo(y.Caption);
						}
						else if (x.IsUserItem || y.IsUserItem)
						{
							comparison = x.IsUserItem ? 1 : -1;
						}
						else if (x.IsCritical != y.IsCritical)
						{
							comparison = x.IsCritical.CompareTo(y.IsCritical);
						}
						else
						{
							comparison = x.Sort.CompareTo(y.Sort);
						}

						return comparison;
					});
				}
			}
			catch (System.Exception ex)
			{
			}

			return tasks;
		}

		#endregion

		#region BasicDrivingTasks

		/// <summary>
		/// Builds the basic-driving-task areas for a class, each with its tasks and the matching
		/// custom documentation by AreaId, then sorts each area's task list. Any exception returns
		/// the areas read so far.
		/// </summary>
		public static List<BasicDrivingTaskArea> GetBasicDrivingTaskAreas(int classId, int candidateId, List<BasicDrivingTask> customDocumentations = null)
		{
			List<BasicDrivingTaskArea> areas = new List<BasicDrivingTaskArea>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				// Areas come through an inner join with the class link table for classId and are
				// ordered by sort.
				command.CommandText = "select grundfahraufgabenbereiche.* from grundfahraufgabenbereiche inner join klasse_grundfahraufgabenbereiche on grundfahraufgabenbereiche.id = grundfahraufgabenbereiche_id and klasse_id = " + classId.ToString() + " where id in (select grundfahraufgabenbereiche_id from klasse_grundfahraufgabenbereiche where klasse_id = " + classId.ToString() + ") or id in (select grundfahraufgabebereich_id from schueler_grundfahraufgabe_dokumentation where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					BasicDrivingTaskArea area = new BasicDrivingTaskArea()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						BasicDrivingTasks = new List<BasicDrivingTask>()
					};

					areas.Add(area);
				}

				reader.Close();

				foreach (BasicDrivingTaskArea basicDrivingTaskArea in areas)
				{
					// The query runs once per area. bereich_id limits the tasks to the current
					// area, and sort is selected alongside the task columns.
					command.CommandText = "select grundfahraufgaben.*, sort from grundfahraufgaben inner join klasse_grundfahraufgaben on grundfahraufgaben.id = grundfahraufgaben_id and klasse_id = " + classId.ToString() + " where (id in (select grundfahraufgaben_id from klasse_grundfahraufgaben where klasse_id = " + classId.ToString() + ") or id in (select grundfahraufgabe_id from schueler_grundfahraufgabe_dokumentation where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ")) and bereich_id = " + basicDrivingTaskArea.Id.ToString() + " order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						// Faults and Solutions start empty. AreaId is taken from bereich_id, the
						// same key that custom documentation is matched on below.
						basicDrivingTaskArea.BasicDrivingTasks.Add(new BasicDrivingTask()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							Faults = new List<DrivingTaskFault>(),
							Solutions = new List<DrivingTaskSolution>(),
							IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
							IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
							Sort = System.Convert.ToInt32(reader["sort"]),
							AreaId = System.Convert.ToInt32(reader["bereich_id"])
						});
					}

					reader.Close();

					// Custom tasks whose AreaId matches no loaded area are dropped.
					if (customDocumentations != null)
					{
						basicDrivingTaskArea.BasicDrivingTasks.AddRange(customDocumentations.Where(x => x.AreaId == basicDrivingTaskArea.Id));
					}

					// Regular tasks by Sort, then user items by Caption, then templates, as in the
					// other readers.
					basicDrivingTaskArea.BasicDrivingTasks.Sort(delegate (BasicDrivingTask x, BasicDrivingTask y)
					{
						int comparison = 1;

						if (x.IsTemplate || y.IsTemplate)
						{
							comparison = x.IsTemplate ? 1 : -1;
						}
						else if (x.IsUserItem && y.IsUserItem)
						{
							comparison = x.Caption.CompareTo(y.Caption);
						}
						else if (x.IsUserItem || y.IsUserItem)
						{
							comparison = x.IsUserItem ? 1 : -1;
						}
						else
						{
							comparison = x.Sort.CompareTo(y.Sort);
						}

						return comparison;
					});
				}
			}
			catch (System.Exception ex)
			{
			}

			return areas;
		}

		#endregion

		#region Assessments

		/// <summary>
		/// Assessment variant of the driving tasks. Each part reads tables whose names start with
		/// fahraufgabenbeurteilung_, for example fahraufgabenbeurteilung_fahraufgaben joined with
		/// klasse_fahraufgabenbeurteilung_fahraufgaben. Because the prefix is not empty,
		/// GetDrivingTasks loads faults and solutions instead of child tasks. The called readers
		/// catch their own exceptions.
		/// </summary>
		public static DrivingTaskAssessmentData GetDrivingTaskAssessmentData(int classId, int candidateId, List<DrivingTaskFault> customFaults = null)
        {
			DrivingTaskAssessmentData data = new DrivingTaskAssessmentData();
			data.DriveFinishes = GetDriveFinishes(classId: classId, candidateId: candidateId, tablePrefix: "fahraufgabenbeurteilung_");
			data.DrivingTasks = GetDrivingTasks(classId: classId, candidateId: candidateId, tablePrefix: "fahraufgabenbeurteilung_", customFaults: customFaults);
			data.DrivePreparationAreas = GetDrivePreparationAreas(classId: classId, candidateId: candidateId, tablePrefix: "fahraufgabenbeurteilung_");

			return data;
        }

		/// <summary>
		/// Base-education assessment: finishes and preparation areas come from
		/// basisausbildungbeurteilung_ tables, and the sub-tasks with their faults come from
		/// GetBaseEducationAssessmentTasks.
		/// </summary>
		public static BaseEducationAssessmentData GetBaseEducationAssessmentData(int classId, int candidateId, List<BaseEducationFault> customFaults = null)
        {
			BaseEducationAssessmentData data = new BaseEducationAssessmentData();
			data.DriveFinishes = GetDriveFinishes(classId: classId, candidateId: candidateId, tablePrefix: "basisausbildungbeurteilung_");
			data.DrivePreparationAreas = GetDrivePreparationAreas(classId: classId, candidateId: candidateId, tablePrefix: "basisausbildungbeurteilung_");
			data.SubTasks = GetBaseEducationAssessmentTasks(classId: classId, candidateId: candidateId, customFaults: customFaults);

			return data;
		}

		/// <summary>
		/// Builds one entry per id in educationDriveIds. Each entry's finishes and preparation
		/// areas are read from ausbildungsfahrtbeurteilung_ tables and narrowed by a filter, and
		/// its drives come from GetEducationAssessmentDrives. An empty id list gives an empty
		/// dictionary, and a repeated id makes Dictionary.Add throw, which this method does not
		/// catch.
		/// </summary>
		public static Dictionary<int, EducationDriveAssessmentData> GetEducationDriveAssessmentData(int classId, int candidateId, List<int> educationDriveIds, List<EducationDriveFault> customFaults = null)
        {
			Dictionary<int, EducationDriveAssessmentData> result = new Dictionary<int, EducationDriveAssessmentData>();

			foreach (int educationDriveId in educationDriveIds)
            {
				// The filter text is inserted into the where clause of the target query, so it has
				// to start with " and ". Example: id 3 gives " and ausbildungsfahrtbereich_id =
				// 3".
				result.Add(educationDriveId, new EducationDriveAssessmentData()
				{
					DriveFinishes = GetDriveFinishes(classId: classId, candidateId: candidateId, tablePrefix: "ausbildungsfahrtbeurteilung_", filter: " and ausbildungsfahrtbereich_id = " + educationDriveId.ToString()),
					DrivePreparationAreas = GetDrivePreparationAreas(classId: classId, candidateId: candidateId, tablePrefix: "ausbildungsfahrtbeurteilung_", filter: " and ausbildungsfahrtbereich_id = " + educationDriveId.ToString()),
					EducationDrives = GetEducationAssessmentDrives(classId: classId, candidateId: candidateId, educationDriveId: educationDriveId, customFaults: customFaults)
				});
			}

			return result;
		}

		#endregion 

		#region DrivingTasks

		/// <summary>
		/// Builds driving tasks with their sub-tasks, and tablePrefix chooses the table family.
		/// With an empty prefix it reads fahraufgaben and teilfahraufgaben, then fills each
		/// sub-task's child tasks and custom documentation. With a non-empty prefix it reads the
		/// prefixed tables and fills Solutions and Faults instead. Example: the prefix
		/// fahraufgabenbeurteilung_ turns "klasse_" + prefix + "fahraufgaben" into
		/// klasse_fahraufgabenbeurteilung_fahraufgaben.
		/// </summary>
		public static List<DrivingTask> GetDrivingTasks(int classId, int candidateId, string tablePrefix = "", List<DrivingTaskFault> customFaults = null, List<DrivingSubTaskTask> customDocumentations = null)
		{
			List<DrivingTask> tasks = new List<DrivingTask>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select " + tablePrefix + "fahraufgaben.* from " + tablePrefix + "fahraufgaben inner join klasse_" + tablePrefix + "fahraufgaben on " + tablePrefix + "fahraufgaben.id = " + tablePrefix + "fahraufgaben_id and klasse_id = " + classId.ToString() + " where id in (select " + tablePrefix + "fahraufgaben_id from klasse_" + tablePrefix + "fahraufgaben where klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					DrivingTask task = new DrivingTask()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						SubTasks = new List<DrivingSubTask>()
					};

					tasks.Add(task);
				}

				reader.Close();

				List<DrivingTaskFault> faults = new List<DrivingTaskFault>();

				// Faults are loaded only for a prefixed family. With an empty prefix the faults
				// list stays empty and the fault branch below is not reached.
				if (!string.IsNullOrEmpty(tablePrefix))
				{
					// The sub-task join uses the fixed table
					// fahraufgabenbeurteilung_teilfahraufgaben for any prefix; that table supplies
					// fahraufgabe_id. The alias fahraufgabenfehler.standard picks the fault
					// table's standard column by name from the joined columns.
					command.CommandText = "select fahraufgabenfehler.*, teilfahraufgabe_id, fahraufgabe_id, fahraufgabenfehler.standard as standard, sort from fahraufgabenfehler " +
						"inner join klasse_" + tablePrefix + "teilfahraufgabe_fehler on klasse_" + tablePrefix + "teilfahraufgabe_fehler.fehler_id = fahraufgabenfehler.id " +
						"inner join fahraufgabenbeurteilung_teilfahraufgaben on teilfahraufgabe_id = fahraufgabenbeurteilung_teilfahraufgaben.id " +
						"where klasse_id = " + classId.ToString() + " order by kritisch, sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						faults.Add(new DrivingTaskFault()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							ObservationCategoryId = System.Convert.ToInt32(reader["kompetenzbereich_id"]),
							TypeId = System.Convert.ToInt32(reader["typ_id"]),
							IsCritical = (System.Convert.ToInt32(reader["kritisch"]) == 1),
							IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
							DrivingSubTaskId = System.Convert.ToInt32(reader["teilfahraufgabe_id"]),
							DrivingTaskId = System.Convert.ToInt32(reader["fahraufgabe_id"]),
							Sort = System.Convert.ToInt32(reader["sort"])
						});
					}

					reader.Close();
				}

				// Each task runs its own sub-task query, followed by one or two queries per
				// sub-task.
				foreach (DrivingTask drivingTask in tasks)
				{
					// The condition standard >= 0 removes rows marked -1 here, so unlike in the
					// other readers these sub-tasks never reach the list with IsDeleted set.
					command.CommandText = "select " + tablePrefix + "teilfahraufgaben.*, sort from " + tablePrefix + "teilfahraufgaben inner join klasse_" + tablePrefix + "teilfahraufgaben on " + tablePrefix + "teilfahraufgaben.id = " + tablePrefix + "teilfahraufgaben_id and klasse_id = " + classId.ToString() + " where id in (select " + tablePrefix + "teilfahraufgaben_id from klasse_" + tablePrefix + "teilfahraufgaben where klasse_id = " + classId.ToString() + ") and standard >= 0 and fahraufgabe_id = " + drivingTask.Id.ToString() + " order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
                    {
						drivingTask.SubTasks.Add(new DrivingSubTask()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							Faults = new List<DrivingTaskFault>(),
							Solutions = new List<DrivingTaskSolution>(),
							SubTasks = new List<DrivingSubTaskTask>(),
							Type = "SubTask",
							DrivingTaskId = drivingTask.Id,
							Sort = System.Convert.ToInt32(reader["sort"])
						});
                    }

					reader.Close();

					// Custom documentation with Type "SubTask" becomes a sub-task through the
					// DrivingSubTask constructor. It is added before the loop below, so its Id is
					// also used to look up solutions, faults or child tasks.
					if (customDocumentations != null)
                    {
						drivingTask.SubTasks.AddRange(customDocumentations.Where(x => x.Type == "SubTask" && x.DrivingTaskId == drivingTask.Id).Select(x => new DrivingSubTask(x)));
					}

					foreach (DrivingSubTask drivingTaskSubTask in drivingTask.SubTasks)
					{
						if (!string.IsNullOrEmpty(tablePrefix))
						{
							// Solutions come from a left join with the prefixed
							// teilfahraufgabe_loesungen table. A pair is taken when its text key
							// appears in the class table, or when the candidate has that solution
							// in this class. The key is built with SQL's || concatenation;
							// sub-task 12 and solution 7 give "12-7".
							command.CommandText = "select fahraufgabenloesungen.* from fahraufgabenloesungen left join " + tablePrefix + "teilfahraufgabe_loesungen on id = loesung_id where teilfahraufgabe_id = " + drivingTaskSubTask.Id.ToString() + " and (teilfahraufgabe_id || '-' || loesung_id in (select teilfahraufgabe_id || '-' || loesung_id from klasse_" + tablePrefix + "teilfahraufgabe_loesungen where klasse_id = " + classId.ToString() + ") or loesung_id in (select loesung_id from schueler_fahraufgabe_loesungen where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ")) order by sort";
							reader = command.ExecuteReader();

							while (reader.Read())
							{
								drivingTaskSubTask.Solutions.Add(new DrivingTaskSolution()
								{
									Id = System.Convert.ToInt32(reader["id"]),
									Caption = System.Convert.ToString(reader["bezeichnung"])
								});
							}

							reader.Close();

							// Class faults must match both the sub-task id and the task id, while
							// the custom faults below match on the sub-task id only.
							drivingTaskSubTask.Faults.AddRange(faults.Where(x => x.DrivingSubTaskId == drivingTaskSubTask.Id && x.DrivingTaskId == drivingTask.Id));
							
							if (customFaults != null)
							{
								drivingTaskSubTask.Faults.AddRange(customFaults.Where(x => x.DrivingSubTaskId == drivingTaskSubTask.Id));
							}

							// Regular faults: non-critical before critical, then by Sort. User
							// items follow by Caption, and templates come last.
							drivingTaskSubTask.Faults.Sort(delegate (DrivingTaskFault x, DrivingTaskFault y)
							{
								int comparison = 1;
								
								if (x.IsTemplate || y.IsTemplate)
								{
									comparison = x.IsTemplate ? 1 : -1;
								}
								else if (x.IsUserItem && y.IsUserItem)
								{
									comparison = x.Caption.CompareTo(y.Caption);
								}
								else if (x.IsUserItem || y.IsUserItem)
								{
									comparison = x.IsUserItem ? 1 : -1;
								}
								else if (x.IsCritical != y.IsCritical)
								{
									comparison = x.IsCritical.CompareTo(y.IsCritical);
								}
								else
								{
									comparison = x.Sort.CompareTo(y.Sort);
								}

								return comparison;
							});
						}
						else
						{
							// Without a prefix, each sub-task gets its child tasks from
							// teilfahraufgabenaufgaben, limited by teilfahraufgabe_id and the
							// class link.
							command.CommandText = "select " + tablePrefix + "teilfahraufgabenaufgaben.*, sort from " + tablePrefix + "teilfahraufgabenaufgaben inner join klasse_" + tablePrefix + "teilfahraufgabenaufgaben on teilfahraufgabenaufgaben.id = teilfahraufgabenaufgaben_id and klasse_id = " + classId.ToString() + " where teilfahraufgabe_id = " + drivingTaskSubTask.Id.ToString() + " and id in (select " + tablePrefix + "teilfahraufgabenaufgaben_id from klasse_" + tablePrefix + "teilfahraufgabenaufgaben where klasse_id = " + classId.ToString() + ") order by sort";
							reader = command.ExecuteReader();
							while (reader.Read())
							{
								// Type "SubTaskTask" and SubDrivingTaskId are the same fields that
								// custom documentation is matched on below.
								drivingTaskSubTask.SubTasks.Add(new DrivingSubTaskTask()
								{
									Id = System.Convert.ToInt32(reader["id"]),
									Caption = System.Convert.ToString(reader["bezeichnung"]),
									Type = "SubTaskTask",
									IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
									IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
									SubDrivingTaskId = drivingTaskSubTask.Id,
									Sort = System.Convert.ToInt32(reader["sort"])
								});
							}

							reader.Close();

							// Only custom items with Type "SubTaskTask" land here; items with Type
							// "SubTask" were already turned into sub-tasks above.
							if (customDocumentations != null)
							{
								drivingTaskSubTask.SubTasks.AddRange(customDocumentations.Where(x => x.Type == "SubTaskTask" && x.SubDrivingTaskId == drivingTaskSubTask.Id));
							}

							// Child tasks are ordered like the other documentation lists: Sort,
							// then user items by Caption, then templates.
							drivingTaskSubTask.SubTasks.Sort(delegate (DrivingSubTaskTask x, DrivingSubTaskTask y)
							{
								int comparison = 1;

								if (x.IsTemplate || y.IsTemplate)
								{
									comparison = x.IsTemplate ? 1 : -1;
								}
								else if (x.IsUserItem && y.IsUserItem)
								{
									comparison = x.Caption.CompareTo(y.Caption);
								}
								else if (x.IsUserItem || y.IsUserItem)
								{
									comparison = x.IsUserItem ? 1 : -1;
								}
								else
								{
									comparison = x.Sort.CompareTo(y.Sort);
								}

								return comparison;
							});
						}
					}

					// Sub-tasks are sorted only after their children and faults have been loaded,
					// so the loop above runs in database order followed by the custom items.
					drivingTask.SubTasks.Sort(delegate (DrivingSubTask x, DrivingSubTask y)
					{
						int comparison = 1;

						if (x.IsTemplate || y.IsTemplate)
						{
							comparison = x.IsTemplate ? 1 : -1;
						}
						else if (x.IsUserItem && y.IsUserItem)
						{
							comparison = x.Caption.CompareTo(y.Caption);
						}
						else if (x.IsUserItem || y.IsUserItem)
						{
							comparison = x.IsUserItem ? 1 : -1;
						}
						else
						{
							comparison = x.Sort.CompareTo(y.Sort);
						}

						return comparison;
					});
				}
			}
			catch (System.Exception ex)
			{
			}

			return tasks;
		}

		#endregion 

		#region DrivePreparations

		/// <summary>
		/// Reads the preparation areas of a class, limited to standard &gt;= 0 and narrowed further
		/// by filter, and attaches their preparations plus custom ones by AreaId. It then folds the
		/// flat list into top-level areas with ChildAreas. The method returns the values of result,
		/// not areas, so an exception before the folding step yields an empty list even when areas
		/// were read.
		/// </summary>
		public static List<DrivePreparationArea> GetDrivePreparationAreas(int classId, int candidateId, string tablePrefix = "", string filter = "", List<DrivePreparation> customDocumentations = null)
        {
			Dictionary<int, DrivePreparationArea> result = new Dictionary<int, DrivePreparationArea>();
			List<DrivePreparationArea> areas = new List<DrivePreparationArea>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				// The filter text is placed just before order by. Ordering by parent_id puts rows
				// with parent_id 0 ahead of rows with a higher parent_id, so top-level areas are
				// in result before any child looks for its parent.
				command.CommandText = "select " + tablePrefix + "fahrtechnischevorbereitung_bereiche.* from " + tablePrefix + "fahrtechnischevorbereitung_bereiche inner join klasse_" + tablePrefix + "fahrtechnischevorbereitung_bereiche on " + tablePrefix + "fahrtechnischevorbereitung_bereiche.id = " + tablePrefix + "fahrtechnischevorbereitung_bereiche_id and klasse_id = " + classId.ToString() + " where id in (select " + tablePrefix + "fahrtechnischevorbereitung_bereiche_id from klasse_" + tablePrefix + "fahrtechnischevorbereitung_bereiche where klasse_id = " + classId.ToString() + ") and standard >= 0 " + filter + " order by parent_id, sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					// IsUserItem is true when standard is 0; because of the standard >= 0
					// condition, every area here has 0 or higher.
					areas.Add(new DrivePreparationArea()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						DrivePreparations = new List<DrivePreparation>(),
						ChildAreas = new List<DrivePreparationArea>(),
						ParentId = System.Convert.ToInt32(reader["parent_id"]),
						IsUserItem = (System.Convert.ToInt32(reader["standard"]) == 0)
					});
				}

				reader.Close();

				foreach (DrivePreparationArea drivePreparationArea in areas)
				{
					command.CommandText = "select " + tablePrefix + "fahrtechnischevorbereitungen.* from " + tablePrefix + "fahrtechnischevorbereitungen inner join klasse_" + tablePrefix + "fahrtechnischevorbereitungen on " + tablePrefix + "fahrtechnischevorbereitungen.id = " + tablePrefix + "fahrtechnischevorbereitungen_id and klasse_id = " + classId.ToString() + " where id in (select " + tablePrefix + "fahrtechnischevorbereitungen_id from klasse_" + tablePrefix + "fahrtechnischevorbereitungen where klasse_id = " + classId.ToString() + ") and bereich_id = " + drivePreparationArea.Id.ToString() + " order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						// Preparations are not re-sorted in memory. The SQL order by sort stands,
						// and custom items follow at the end.
						drivePreparationArea.DrivePreparations.Add(new DrivePreparation()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
							IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1)
						});
					}

					reader.Close();

					if (customDocumentations != null)
					{
						drivePreparationArea.DrivePreparations.AddRange(customDocumentations.Where(x => x.AreaId == drivePreparationArea.Id));
					}
				}

				// The folding is one level deep, because result holds only top-level areas.
				// Example: A(id 1, parent 0), B(2, parent 1) and C(3, parent 2) give A with child
				// B, and C at top level. An area whose parent was filtered out also ends up at top
				// level.
				foreach (DrivePreparationArea area in areas)
				{
					if (area.ParentId == 0 || !result.ContainsKey(area.ParentId))
					{
						// Assignment by index rather than Add, so a repeated id replaces the
						// earlier area instead of throwing.
						result[area.Id] = area;
					}
					else
					{
						result[area.ParentId].ChildAreas.Add(area);
					}
				}
			}
			catch (System.Exception ex)
			{
			}

			return result.Values.ToList<DrivePreparationArea>();
		}

        #endregion

        #region DriveFinish

		/// <summary>
		/// Reads the finishes of a class from the table family chosen by tablePrefix, narrowed by
		/// filter, appends the custom ones and sorts. Any exception returns the items read so far,
		/// possibly unsorted.
		/// </summary>
		public static List<DriveFinish> GetDriveFinishes(int classId, int candidateId, string tablePrefix = "", string filter = "", List<DriveFinish> customDocumentations = null)
		{
			List<DriveFinish> driveFinishes = new List<DriveFinish>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				// The filter text is inserted between the class condition and order by, so it has
				// to start with " and " or be empty.
				command.CommandText = "select " + tablePrefix + "fahrtechnischeabschluesse.*, sort from " + tablePrefix + "fahrtechnischeabschluesse inner join klasse_" + tablePrefix + "fahrtechnischeabschluesse on " + tablePrefix + "fahrtechnischeabschluesse.id = " + tablePrefix + "fahrtechnischeabschluesse_id and klasse_id = " + classId.ToString() + " where id in (select " + tablePrefix + "fahrtechnischeabschluesse_id from klasse_" + tablePrefix + "fahrtechnischeabschluesse where klasse_id = " + classId.ToString() + ") " + filter + " order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					driveFinishes.Add(new DriveFinish()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
						IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
						Sort = System.Convert.ToInt32(reader["sort"])
					});
				}

				reader.Close();

				// All custom items are appended without filtering; the caller passes only the
				// slice it wants.
				if (customDocumentations != null)
				{
					driveFinishes.AddRange(customDocumentations);
				}

				// Regular finishes by Sort, then user items by Caption, then templates last.
				driveFinishes.Sort(delegate (DriveFinish x, DriveFinish y)
				{
					int comparison = 1;

					if (x.IsTemplate || y.IsTemplate)
					{
						comparison = x.IsTemplate ? 1 : -1;
					}
					else if (x.IsUserItem && y.IsUserItem)
					{
						comparison = x.Caption.CompareTo(y.Caption);
					}
					else if (x.IsUserItem || y.IsUserItem)
					{
						comparison = x.IsUserItem ? 1 : -1;
					}
					else
					{
						comparison = x.Sort.CompareTo(y.Sort);
					}

					return comparison;
				});
			}
			catch (System.Exception ex)
			{
			}

			return driveFinishes;
		}

		#endregion

		#region EducationDrives

		/// <summary>
		/// Builds the education drive areas for a class. Each area gets its solutions and its
		/// drives; each drive gets its parts, custom parts by EducationDriveId, and each part's
		/// sub-parts. Each drive's parts are then sorted. Any exception returns the areas built so
		/// far.
		/// </summary>
		public static List<EducationDriveArea> GetEducationDriveAreas(int classId, int candidateId, List<EducationDriveFault> customFaults = null, List<EducationDrivePart> customDocumentations = null)
		{
			List<EducationDriveArea> areas = new List<EducationDriveArea>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select ausbildungsfahrtbereiche.* from ausbildungsfahrtbereiche inner join klasse_ausbildungsfahrtbereiche on ausbildungsfahrtbereiche.id = ausbildungsfahrtbereiche_id and klasse_id = " + classId.ToString() + " where id in (select ausbildungsfahrtbereiche_id from klasse_ausbildungsfahrtbereiche where klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					EducationDriveArea area = new EducationDriveArea()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						EducationDrives = new List<EducationDrive>(),
						Solutions = new List<EducationDriveSolution>()
					};

					areas.Add(area);
				}

				reader.Close();

				foreach (EducationDriveArea educationDriveArea in areas)
				{
					// Solutions are per area: ausbildungsfahrt_id is compared with the area id,
					// and the text key built from ausbildungsfahrt_id and loesung_id must appear
					// in the class table. Solutions recorded for the candidate in this class are
					// also taken.
					command.CommandText = "select ausbildungsfahrtenloesungen.* from ausbildungsfahrtenloesungen left join ausbildungsfahrt_loesungen on loesung_id = id where ausbildungsfahrt_id = " + educationDriveArea.Id.ToString() + " and (ausbildungsfahrt_id || '-' || loesung_id in (select ausbildungsfahrt_id || '-' || loesung_id from klasse_ausbildungsfahrtenloesungen where klasse_id = " + classId.ToString() + ") or loesung_id in (select loesung_id from schueler_ausbildungsfahrt_loesungen where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ")) order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						educationDriveArea.Solutions.Add(new EducationDriveSolution()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"])
						});
					}

					reader.Close();

					// Drives of the area come through bereich_id and the class link table, ordered
					// by sort.
					command.CommandText = "select ausbildungsfahrten.* from ausbildungsfahrten inner join klasse_ausbildungsfahrten on ausbildungsfahrten.id = ausbildungsfahrten_id and klasse_id = " + classId.ToString() + " where bereich_id = " + educationDriveArea.Id.ToString() + " and id in (select ausbildungsfahrten_id from klasse_ausbildungsfahrten where klasse_id = " + classId.ToString() + ") order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						educationDriveArea.EducationDrives.Add(new EducationDrive()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							Solutions = new List<EducationDriveSolution>(),
							Parts = new List<EducationDrivePart>(),
							IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
							IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1)
						});
					}

					reader.Close();

					List<EducationDrive> educationDrives = new List<EducationDrive>();

					foreach (EducationDrive educationDrive in educationDriveArea.EducationDrives)
					{
						// Parts of the drive are limited by ausbildungsfahrt_id and must be linked
						// to the class or appear in the candidate's documentation for the class.
						command.CommandText = "select ausbildungsfahrtenteil.*, sort from ausbildungsfahrtenteil inner join klasse_ausbildungsfahrtenteil on ausbildungsfahrtenteil.id = ausbildungsfahrtenteil_id and klasse_id = " + classId.ToString() + " where ausbildungsfahrt_id = " + educationDrive.Id.ToString() + " and (id in (select ausbildungsfahrtenteil_id from klasse_ausbildungsfahrtenteil where klasse_id = " + classId.ToString() + ") or id in (select ausbildungsfahrt_id from schueler_ausbildungsfahrt_dokumentation where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ")) order by sort";
						reader = command.ExecuteReader();

						while (reader.Read())
						{
							educationDrives.Add(new EducationDrive()
							{
								Id = System.Convert.ToInt32(reader["id"]),
								Caption = System.Convert.ToString(reader["bezeichnung"]),
								IsUserItem = (System.Convert.ToInt32(reader["standard"]) == 0)
							});

							// Solutions is the drive's own list object, not a copy, so all parts
							// of a drive share one list, and a change through any part shows in
							// all of them.
							educationDrive.Parts.Add(new EducationDrivePart()
							{
								Id = System.Convert.ToInt32(reader["id"]),
								Caption = System.Convert.ToString(reader["bezeichnung"]),
								Solutions = educationDrive.Solutions,
								Faults = new List<EducationDriveFault>(),
								SubParts = new List<EducationDriveSubPart>(),
								IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
								IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
								EducationDriveId = educationDrive.Id,
								Sort = System.Convert.ToInt32(reader["sort"])
							});
						}

						reader.Close();

						// Custom parts are added before the sub-part loop, so their Id is also
						// looked up in ausbildungsfahrtenunterteil.
						if (customDocumentations != null)
						{
							educationDrive.Parts.AddRange(customDocumentations.Where(x => x.EducationDriveId == educationDrive.Id));
						}

						foreach (EducationDrivePart educationDrivePart in educationDrive.Parts)
						{
							command.CommandText = "select ausbildungsfahrtenunterteil.* from ausbildungsfahrtenunterteil inner join klasse_ausbildungsfahrtenunterteil on ausbildungsfahrtenunterteil.id = ausbildungsfahrtenunterteil_id and klasse_id = " + classId.ToString() + " where ausbildungsfahrtenteil_id = " + educationDrivePart.Id.ToString() + " and (id in (select ausbildungsfahrtenunterteil_id from klasse_ausbildungsfahrtenunterteil where klasse_id = " + classId.ToString() + ") or id in (select ausbildungsfahrtenteil_id from schueler_ausbildungsfahrt_dokumentation where schueler_id = " + candidateId.ToString() + " and klasse_id = " + classId.ToString() + ")) order by sort";
							reader = command.ExecuteReader();

							while (reader.Read())
							{
								// On a sub-part, EducationDriveId holds the Id of the part it
								// belongs to.
								educationDrivePart.SubParts.Add(new EducationDriveSubPart()
								{
									Id = System.Convert.ToInt32(reader["id"]),
									Caption = System.Convert.ToString(reader["bezeichnung"]),
									EducationDriveId = educationDrivePart.Id
								});
							}

							reader.Close();
						}

						// Parts are ordered by Sort, then user items by Caption, then templates.
						educationDrive.Parts.Sort(delegate (EducationDrivePart x, EducationDrivePart y)
						{
							int comparison = 1;

							if (x.IsTemplate || y.IsTemplate)
							{
								comparison = x.IsTemplate ? 1 : -1;
							}
							else if (x.IsUserItem && y.IsUserItem)
							{
								comparison = x.Caption.CompareTo(y.Caption);
							}
							else if (x.IsUserItem || y.IsUserItem)
							{
								comparison = x.IsUserItem ? 1 : -1;
							}
							else
							{
								comparison = x.Sort.CompareTo(y.Sort);
							}

							return comparison;
						});
					}
				}
			}
			catch (System.Exception ex)
			{
			}

			return areas;
		}

		/// <summary>
		/// Examination-preparation assessment: finishes and preparation areas come from
		/// pruefungsvorbereitung_ tables, and tasks with faults come from
		/// GetExaminationPreparationTasks.
		/// </summary>
		public static ExaminationPreparationAssessmentData GetExaminationPreparationAssessmentData(int classId, int candidateId, List<ExaminationPreparationFault> customFaults = null)
		{
			ExaminationPreparationAssessmentData result = new ExaminationPreparationAssessmentData()
			{
				DriveFinishes = GetDriveFinishes(classId: classId, candidateId: candidateId, tablePrefix: "pruefungsvorbereitung_"),
				DrivePreparationAreas = GetDrivePreparationAreas(classId: classId, candidateId: candidateId, tablePrefix: "pruefungsvorbereitung_"),
				ExaminationPreparationTasks = GetExaminationPreparationTasks(classId: classId, candidateId: candidateId, customFaults: customFaults)
			};

			return result;
		}

		/// <summary>
		/// Builds the assessment drives for one area. educationDriveId is compared with bereich_id,
		/// and the only caller in this class passes area ids from EducationDriveAreas. Each drive
		/// gets its parts; each part gets its class and custom faults, sorted, and its sub-parts;
		/// then the parts are sorted. Any exception returns the drives built so far.
		/// </summary>
		public static List<EducationDrive> GetEducationAssessmentDrives(int classId, int candidateId, int educationDriveId, List<EducationDriveFault> customFaults = null, List<EducationDriveSubPart> customDocumentations = null)
		{
			List <EducationDrive> educationDrives = new List<EducationDrive>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select ausbildungsfahrtbeurteilung_ausbildungsfahrten.* from ausbildungsfahrtbeurteilung_ausbildungsfahrten inner join klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrten on ausbildungsfahrtbeurteilung_ausbildungsfahrten.id = ausbildungsfahrtbeurteilung_ausbildungsfahrten_id and klasse_id = " + classId.ToString() + "  where bereich_id = " + educationDriveId.ToString() + " and id in (select ausbildungsfahrtbeurteilung_ausbildungsfahrten_id from klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrten where klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					educationDrives.Add(new EducationDrive()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						Solutions = new List<EducationDriveSolution>(),
						Parts = new List<EducationDrivePart>(),
						IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1)
					});
				}

				reader.Close();

				List<EducationDriveFault> faults = new List<EducationDriveFault>();

				// One query loads the faults of the whole area. It joins through the part and
				// drive tables so that bereich_id can narrow the faults to this area, and each row
				// carries the part id and drive id used to distribute them.
				command.CommandText = "select ausbildungsfahrtenfehler.*, ausbildungsfahrtenteil_id, ausbildungsfahrt_id, ausbildungsfahrtenfehler.standard as standard, sort from ausbildungsfahrtenfehler " +
					"inner join klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_fehler on fehler_id = ausbildungsfahrtenfehler.id " +
					"inner join ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil on ausbildungsfahrtenteil_id = ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil.id " +
					"inner join ausbildungsfahrtbeurteilung_ausbildungsfahrten on ausbildungsfahrt_id = ausbildungsfahrtbeurteilung_ausbildungsfahrten.id " +
					"where klasse_id = " + classId.ToString() + " and bereich_id = " + educationDriveId.ToString() + " order by kritisch, sort";
				reader = command.ExecuteReader();

				while (reader.Read())
				{
					faults.Add(new EducationDriveFault()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						ObservationCategoryId = System.Convert.ToInt32(reader["kompetenzbereich_id"]),
						TypeId = System.Convert.ToInt32(reader["typ_id"]),
						IsCritical = (System.Convert.ToInt32(reader["kritisch"]) == 1),
						IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
						EducationDrivePartId = System.Convert.ToInt32(reader["ausbildungsfahrtenteil_id"]),
						EducationDriveId = System.Convert.ToInt32(reader["ausbildungsfahrt_id"]),
						Sort = System.Convert.ToInt32(reader["sort"])
					});
				}

				reader.Close();

				List<EducationDrive> educationDriveParts = new List<EducationDrive>();

				// For each drive: load its parts, attach faults and sub-parts to each part, then
				// sort the parts.
				foreach (EducationDrive educationDrive in educationDrives)
				{
					command.CommandText = "select ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil.*, sort from ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil inner join klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil on ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil.id = ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_id and klasse_id = " + classId.ToString() + " where ausbildungsfahrt_id = " + educationDrive.Id.ToString() + " and id in (select ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil_id from klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenteil where klasse_id = " + classId.ToString() + ") order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						educationDriveParts.Add(new EducationDrive()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							IsUserItem = (System.Convert.ToInt32(reader["standard"]) == 0),
							IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1)
						});
						// As in GetEducationDriveAreas, all parts of a drive share the drive's
						// Solutions list object.
						educationDrive.Parts.Add(new EducationDrivePart()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							Solutions = educationDrive.Solutions,
							Faults = new List<EducationDriveFault>(),
							SubParts = new List<EducationDriveSubPart>(),
							IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1),
							IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
							Sort = System.Convert.ToInt32(reader["sort"])
						});
					}

					reader.Close();

					foreach (EducationDrivePart educationDrivePart in educationDrive.Parts)
					{
						// Class faults must match both drive and part. Custom faults below match
						// on EducationDrivePartId only, so a custom fault goes to every part with
						// that id.
						educationDrivePart.Faults.AddRange(faults.Where(x => x.EducationDriveId == educationDrive.Id && x.EducationDrivePartId == educationDrivePart.Id));

						if (customFaults != null)
						{
							educationDrivePart.Faults.AddRange(customFaults.Where(x => x.EducationDrivePartId == educationDrivePart.Id));
						}

						// Regular faults: non-critical before critical, then by Sort. User items
						// follow by Caption, and templates come last.
						educationDrivePart.Faults.Sort(delegate (EducationDriveFault x, EducationDriveFault y)
						{
							int comparison = 1;

							if (x.IsTemplate || y.IsTemplate)
							{
								comparison = x.IsTemplate ? 1 : -1;
							}
							else if (x.IsUserItem && y.IsUserItem)
							{
								comparison = x.Caption.CompareTo(y.Caption);
							}
							else if (x.IsUserItem || y.IsUserItem)
							{
								comparison = x.IsUserItem ? 1 : -1;
							}
							else if (x.IsCritical != y.IsCritical)
							{
								comparison = x.IsCritical.CompareTo(y.IsCritical);
							}
							else
							{
								comparison = x.Sort.CompareTo(y.Sort);
							}

							return comparison;
						});

						// The sub-part query runs once per part, limited by
						// ausbildungsfahrtenteil_id and the class link.
						command.CommandText = "select ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil.* from ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil inner join klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil on ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil.id = ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil_id and klasse_id = " + classId.ToString() + " where ausbildungsfahrtenteil_id = " + educationDrivePart.Id.ToString() + " and id in (select ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil_id from klasse_ausbildungsfahrtbeurteilung_ausbildungsfahrtenunterteil where klasse_id = " + classId.ToString() + ") order by sort";
						reader = command.ExecuteReader();

						while (reader.Read())
						{
							educationDrivePart.SubParts.Add(new EducationDriveSubPart()
							{
								Id = System.Convert.ToInt32(reader["id"]),
								Caption = System.Convert.ToString(reader["bezeichnung"])
							});
						}

						reader.Close();
					}

					// Parts are ordered after their faults and sub-parts have been attached: Sort,
					// then user items by Caption, then templates.
					educationDrive.Parts.Sort(delegate (EducationDrivePart x, EducationDrivePart y)
					{
						int comparison = 1;

						if (x.IsTemplate || y.IsTemplate)
						{
							comparison = x.IsTemplate ? 1 : -1;
						}
						else if (x.IsUserItem && y.IsUserItem)
						{
							comparison = x.Caption.CompareTo(y.Caption);
						}
						else if (x.IsUserItem || y.IsUserItem)
						{
							comparison = x.IsUserItem ? 1 : -1;
						}
						else
						{
							comparison = x.Sort.CompareTo(y.Sort);
						}

						return comparison;
					});
				}
			}
			catch (System.Exception ex)
			{
			}

			return educationDrives;
		}

		#endregion

		#region ExaminationPreparation

		/// <summary>
		/// Builds the examination-preparation tasks for a class, each with sub-tasks from
		/// pruefungsvorbereitungteilfahraufgaben. It loads all class faults in one query and
		/// attaches them per sub-task with the custom faults. Sub-tasks keep their SQL order by
		/// sort and are not re-sorted. Any exception returns the tasks built so far.
		/// </summary>
		public static List<ExaminationPreparationTask> GetExaminationPreparationTasks(int classId, int candidateId, List<ExaminationPreparationFault> customFaults = null)
		{
			List<ExaminationPreparationTask> tasks = new List<ExaminationPreparationTask>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select pruefungsvorbereitungfahraufgaben.* from pruefungsvorbereitungfahraufgaben inner join klasse_pruefungsvorbereitungfahraufgaben on pruefungsvorbereitungfahraufgaben.id = pruefungsvorbereitungfahraufgaben_id and klasse_id = " + classId.ToString() + "  where id in (select pruefungsvorbereitungfahraufgaben_id from klasse_pruefungsvorbereitungfahraufgaben where klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					tasks.Add(new ExaminationPreparationTask()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						SubTasks = new List<ExaminationPreparationSubTask>()
					});
				}

				reader.Close();

				List<ExaminationPreparationFault> faults = new List<ExaminationPreparationFault>();

				// The join with the sub-task table supplies fahraufgabe_id, so each fault row
				// carries both the task and sub-task ids it is matched on.
				command.CommandText = "select pruefungsvorbereitungfehler.*, sort, teilfahraufgabe_id, fahraufgabe_id from pruefungsvorbereitungfehler " +
					"inner join klasse_pruefungsvorbereitungteilfahraufgabe_fehler on pruefungsvorbereitungfehler.id = klasse_pruefungsvorbereitungteilfahraufgabe_fehler.fehler_id " +
					"inner join pruefungsvorbereitungteilfahraufgaben on pruefungsvorbereitungteilfahraufgaben.id = teilfahraufgabe_id " +
					"where klasse_id = " + classId.ToString() + " order by kritisch, sort";
				reader = command.ExecuteReader();

				while (reader.Read())
				{
					faults.Add(new ExaminationPreparationFault()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						ObservationCategoryId = System.Convert.ToInt32(reader["kompetenzbereich_id"]),
						TypeId = System.Convert.ToInt32(reader["typ_id"]),
						IsCritical = (System.Convert.ToInt32(reader["kritisch"]) == 1),
						IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
						DrivingSubTaskId = System.Convert.ToInt32(reader["teilfahraufgabe_id"]),
						DrivingTaskId = System.Convert.ToInt32(reader["fahraufgabe_id"]),
						Sort = System.Convert.ToInt32(reader["sort"])
					});
				}

				reader.Close();

				foreach (ExaminationPreparationTask drivingTask in tasks)
				{
					// The sub-task query runs once per task, limited by fahraufgabe_id and the
					// class link.
					command.CommandText = "select pruefungsvorbereitungteilfahraufgaben.* from pruefungsvorbereitungteilfahraufgaben inner join klasse_pruefungsvorbereitungteilfahraufgaben on pruefungsvorbereitungteilfahraufgaben.id = pruefungsvorbereitungteilfahraufgaben_id and klasse_id = " + classId.ToString() + " where fahraufgabe_id = " + drivingTask.Id.ToString() + " and id in (select pruefungsvorbereitungteilfahraufgaben_id from klasse_pruefungsvorbereitungteilfahraufgaben where klasse_id = " + classId.ToString() + ") order by sort";
					reader = command.ExecuteReader();
					while (reader.Read())
					{
						drivingTask.SubTasks.Add(new ExaminationPreparationSubTask()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							Faults = new List<ExaminationPreparationFault>(),
							IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1)
						});
					}

					reader.Close();

					foreach (ExaminationPreparationSubTask drivingTaskSubTask in drivingTask.SubTasks)
					{
						// Class faults must match both task and sub-task; the custom faults below
						// match on DrivingSubTaskId only.
						drivingTaskSubTask.Faults.AddRange(faults.Where(x => x.DrivingTaskId == drivingTask.Id && x.DrivingSubTaskId == drivingTaskSubTask.Id));

						if (customFaults != null)
						{
							drivingTaskSubTask.Faults.AddRange(customFaults.Where(x => x.DrivingSubTaskId == drivingTaskSubTask.Id));
						}

						// Regular faults: non-critical before critical, then by Sort. User items
						// follow by Caption, and templates come last.
						drivingTaskSubTask.Faults.Sort(delegate (ExaminationPreparationFault x, ExaminationPreparationFault y)
						{
							int comparison = 1;

							if (x.IsTemplate || y.IsTemplate)
							{
								comparison = x.IsTemplate ? 1 : -1;
							}
							else if (x.IsUserItem && y.IsUserItem)
							{
								comparison = x.Caption.CompareTo(y.Caption);
							}
							else if (x.IsUserItem || y.IsUserItem)
							{
								comparison = x.IsUserItem ? 1 : -1;
							}
							else if (x.IsCritical != y.IsCritical)
							{
								comparison = x.IsCritical.CompareTo(y.IsCritical);
							}
							else
							{
								comparison = x.Sort.CompareTo(y.Sort);
							}

							return comparison;
						});
					}
				}
			}
			catch (System.Exception ex)
			{
			}

			return tasks;
		}

		#endregion

		#region TestDriveTransmission

		/// <summary>
		/// Test-drive transmission assessment: finishes and preparation areas come from
		/// testfahrtgetriebe_ tables, and tasks with faults come from
		/// GetTestDriveTransmissionTasks.
		/// </summary>
		public static TestDriveTransmissionAssessmentData GetTestDriveTransmissionAssessmentData(int classId, int candidateId, List<TestDriveTransmissionFault> customFaults = null)
		{
			TestDriveTransmissionAssessmentData result = new TestDriveTransmissionAssessmentData()
			{
				DriveFinishes = GetDriveFinishes(classId: classId, candidateId: candidateId, tablePrefix: "testfahrtgetriebe_"),
				DrivePreparationAreas = GetDrivePreparationAreas(classId: classId, candidateId: candidateId, tablePrefix: "testfahrtgetriebe_"),
				TestDriveTransmissionTasks = GetTestDriveTransmissionTasks(classId: classId, candidateId: candidateId, customFaults: customFaults)
			};

			return result;
		}

		/// <summary>
		/// Same pattern as GetExaminationPreparationTasks, using the testfahrtgetriebe tables.
		/// Tasks and sub-tasks keep their SQL order, and only the fault lists are sorted in memory.
		/// Any exception returns the tasks built so far.
		/// </summary>
		public static List<TestDriveTransmissionTask> GetTestDriveTransmissionTasks(int classId, int candidateId, List<TestDriveTransmissionFault> customFaults = null)
		{
			List<TestDriveTransmissionTask> tasks = new List<TestDriveTransmissionTask>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select testfahrtgetriebefahraufgaben.* from testfahrtgetriebefahraufgaben inner join klasse_testfahrtgetriebefahraufgaben on testfahrtgetriebefahraufgaben.id = testfahrtgetriebefahraufgaben_id and klasse_id = " + classId.ToString() + " where id in (select testfahrtgetriebefahraufgaben_id from klasse_testfahrtgetriebefahraufgaben where klasse_id = " + classId.ToString() + ") order by sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					tasks.Add(new TestDriveTransmissionTask()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						SubTasks = new List<TestDriveTransmissionSubTask>()
					});
				}

				reader.Close();

				List<TestDriveTransmissionFault> faults = new List<TestDriveTransmissionFault>();

				// All faults of the class in one query. Through the sub-task join, each row
				// carries teilfahraufgabe_id and fahraufgabe_id for matching.
				command.CommandText = "select testfahrtgetriebefehler.*, sort, teilfahraufgabe_id, fahraufgabe_id from  testfahrtgetriebefehler " +
					"inner join klasse_testfahrtgetriebeteilfahraufgabe_fehler on testfahrtgetriebefehler.id = klasse_testfahrtgetriebeteilfahraufgabe_fehler.fehler_id " +
					"inner join  testfahrtgetriebeteilfahraufgaben on  testfahrtgetriebeteilfahraufgaben.id = teilfahraufgabe_id " +
					"where klasse_id = " + classId.ToString() + " order by kritisch, sort";
				reader = command.ExecuteReader();

				while (reader.Read())
				{
					faults.Add(new TestDriveTransmissionFault()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						ObservationCategoryId = System.Convert.ToInt32(reader["kompetenzbereich_id"]),
						TypeId = System.Convert.ToInt32(reader["typ_id"]),
						IsCritical = (System.Convert.ToInt32(reader["kritisch"]) == 1),
						IsDeleted = (System.Convert.ToInt32(reader["standard"]) == -1),
						DrivingSubTaskId = System.Convert.ToInt32(reader["teilfahraufgabe_id"]),
						DrivingTaskId = System.Convert.ToInt32(reader["fahraufgabe_id"]),
						Sort = System.Convert.ToInt32(reader["sort"])
					});
				}

				reader.Close();

				foreach (TestDriveTransmissionTask drivingTask in tasks)
				{
					// The sub-task query runs once per task, limited by fahraufgabe_id and the
					// class link.
					command.CommandText = "select testfahrtgetriebeteilfahraufgaben.* from testfahrtgetriebeteilfahraufgaben inner join klasse_testfahrtgetriebeteilfahraufgaben on testfahrtgetriebeteilfahraufgaben.id = testfahrtgetriebeteilfahraufgaben_id and klasse_id = " + classId.ToString() + " where fahraufgabe_id = " + drivingTask.Id.ToString() + " and id in (select testfahrtgetriebeteilfahraufgaben_id from klasse_testfahrtgetriebeteilfahraufgaben where klasse_id = " + classId.ToString() + ") order by sort";
					reader = command.ExecuteReader();

					while (reader.Read())
					{
						drivingTask.SubTasks.Add(new TestDriveTransmissionSubTask()
						{
							Id = System.Convert.ToInt32(reader["id"]),
							Caption = System.Convert.ToString(reader["bezeichnung"]),
							Faults = new List<TestDriveTransmissionFault>(),
							IsActivated = (System.Convert.ToInt32(reader["aktiviert"]) == 1)
						});
					}

					reader.Close();

					foreach (TestDriveTransmissionSubTask drivingTaskSubTask in drivingTask.SubTasks)
					{
						// Class faults match both task and sub-task; custom faults match on the
						// sub-task id only.
						drivingTaskSubTask.Faults.AddRange(faults.Where(x => x.DrivingTaskId == drivingTask.Id && x.DrivingSubTaskId == drivingTaskSubTask.Id));
						
						if (customFaults != null)
						{
							drivingTaskSubTask.Faults.AddRange(customFaults.Where(x => x.DrivingSubTaskId == drivingTaskSubTask.Id));
						}

						// Regular faults: non-critical before critical, then by Sort. User items
						// follow by Caption, and templates come last.
						drivingTaskSubTask.Faults.Sort(delegate (TestDriveTransmissionFault x, TestDriveTransmissionFault y)
						{
							int comparison = 1;

							if (x.IsTemplate || y.IsTemplate)
							{
								comparison = x.IsTemplate ? 1 : -1;
							}
							else if (x.IsUserItem && y.IsUserItem)
							{
								comparison = x.Caption.CompareTo(y.Caption);
							}
							else if (x.IsUserItem || y.IsUserItem)
							{
								comparison = x.IsUserItem ? 1 : -1;
							}
							else if (x.IsCritical != y.IsCritical)
							{
								comparison = x.IsCritical.CompareTo(y.IsCritical);
							}
							else
							{
								comparison = x.Sort.CompareTo(y.Sort);
							}

							return comparison;
						});
					}
				}
			}
			catch (System.Exception ex)
			{
			}


			return tasks;
		}

		#endregion

		#region Klassen
		/// <summary>
		/// Reads every row of klassen ordered by gruppe, then sort. Any exception returns the
		/// classes read so far.
		/// </summary>
		public static List<ExaminationClass> GetExaminationClasses()
        {
			List<ExaminationClass> examinationClasses = new List<ExaminationClass>();

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				command.CommandText = "select * from klassen order by gruppe, sort";
				var reader = command.ExecuteReader();

				while (reader.Read())
				{
					// IsActive tests for DBNull first because Convert.ToInt32 throws on
					// DBNull.Value; with && short-circuiting, a null aktiv simply gives false.
					examinationClasses.Add(new ExaminationClass()
					{
						Id = System.Convert.ToInt32(reader["id"]),
						Caption = System.Convert.ToString(reader["bezeichnung"]),
						Group = System.Convert.ToInt32(reader["gruppe"]),
						IsActive = (reader["aktiv"] != System.DBNull.Value && System.Convert.ToInt32(reader["aktiv"]) == 1)
					});
				}

				reader.Close();
			}
			catch (System.Exception ex)
			{
			}

			return examinationClasses;
		}

		/// <summary>
		/// Looks up a class id by its bezeichnung. If no row matches, or if anything throws, the
		/// initial value stays as the result.
		/// </summary>
		public static int GetExaminationClassIdFromName(string name)
		{
			int examinationClassId = 5; //Default 5

			try
			{
				DbConnection connection = DatabaseServices.GetDbConnection();
				DbCommand command = connection.CreateCommand();
				// The name is passed as a parameter instead of being joined into the SQL text.
				command.CommandText = "select id from klassen where bezeichnung = @name";
				DbParameter nameParameter = command.CreateParameter();
				nameParameter.ParameterName = "@name";
				// A null name is sent as an empty string, so the parameter always carries a string
				// value.
				nameParameter.Value = name ?? string.Empty;
				command.Parameters.Add(nameParameter);
				var reader = command.ExecuteReader();

				// Only the first matching row is used; further rows with the same bezeichnung are
				// ignored.
				if (reader.Read())
				{
					examinationClassId = System.Convert.ToInt32(reader["id"]);
				}

				reader.Close();
			}
			catch (System.Exception ex)
			{
			}

			return examinationClassId;
		}

		#endregion

		#region ClassHelper
		/// <summary>
		/// Returns the bezeichnung of the class with this id, or an empty string when no row
		/// matches. If several rows match, the last one read wins. There is no try here, so
		/// database errors reach the caller.
		/// </summary>
		public static string LoadClassCaptionFromClassId(int classId)
        {
			string ret = string.Empty;
			DbConnection connection = DatabaseServices.GetDbConnection();
			DbCommand command = connection.CreateCommand();
			command.CommandText = "select bezeichnung from klassen where id = " + classId.ToString();
			var reader = command.ExecuteReader();

			while (reader.Read())
			{
				ret = System.Convert.ToString(reader["bezeichnung"]);
			}
			reader.Close();

			return ret;
		}
		#endregion
	}
}

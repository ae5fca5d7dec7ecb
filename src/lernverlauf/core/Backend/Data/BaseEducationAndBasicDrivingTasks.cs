/*
 * Data shapes for the base-education and basic-driving-task catalogues. Tasks group their
 * sub-tasks and faults, which point back to the task through an id. Areas group driving tasks, and
 * an assessment bundles preparation areas, finishes and tasks.
 */
using System;
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class BaseEducationAssessmentData
    {
        public List<DrivePreparationArea> DrivePreparationAreas { get; set; }

        public List<DriveFinish> DriveFinishes { get; set; }

        public List<BaseEducationTask> SubTasks { get; set; }
    }

    public class BaseEducationFault : FaultElement
    {
        /// <summary>
        /// Each element type overrides Identifier with its own fixed key string.
        /// </summary>
        public override string Identifier => "basisausbildungaufgabe_fehler";

        /// <summary>
        /// Holds the Id of the BaseEducationTask this fault belongs to.
        /// </summary>
        public int BaseEducationTaskId { get; set; }
    }

    public class BaseEducationSubTask : DocumentationElement
    {
        public override string Identifier => "basisausbildungaufgabe";

        public int TaskId { get; set; }

        /// <summary>
        /// A caption starting with "[" marks a template entry; Caption must not be null, since
        /// StartsWith is called on it directly.
        /// </summary>
        public bool IsTemplate => Caption.StartsWith("[");
    }

    public class BaseEducationTask
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public List<BaseEducationSubTask> SubTasks { get; set; }

        public List<BaseEducationFault> Faults { get; set; }
    }

    public class BasicDrivingTask : DocumentationElement
    {
        public override string Identifier => "grundfahraufgabe";

        public bool IsTemplate => Caption.StartsWith("[");

        /// <summary>
        /// Holds the Id of the BasicDrivingTaskArea this task belongs to.
        /// </summary>
        public int AreaId { get; set; }

        public List<DrivingTaskFault> Faults { get; set; }

        public List<DrivingTaskSolution> Solutions { get; set; }
    }

    public class BasicDrivingTaskArea
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public List<BasicDrivingTask> BasicDrivingTasks { get; set; }
    }
}

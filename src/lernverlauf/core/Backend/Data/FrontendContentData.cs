/*
 * Bundles content in one object: lists of driving tasks, education drive areas, basic driving task
 * areas, base education tasks, drive finishes, drive preparation areas, observation categories and
 * examination classes. It also holds one assessment data object for each assessment kind.
 * Education drive assessments are the exception: they sit in a dictionary keyed by an int, so
 * there can be many of them.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class FrontendContentData
    {
        public List<DrivingTask> DrivingTasks { get; set; }

        public List<EducationDriveArea> EducationDriveAreas { get; set; }

        public List<BasicDrivingTaskArea> BasicDrivingTaskAreas { get; set; }

        public List<BaseEducationTask> BaseEducationTasks { get; set; }

        public List<DriveFinish> DriveFinishes { get; set; }

        public List<DrivePreparationArea> DrivePreparationAreas { get; set; }

        public List<ObservationCategory> ObservationCategories { get; set; }

        public List<ExaminationClass> ExaminationClasses { get; set; }

        public DrivingTaskAssessmentData DrivingTaskAssessment { get; set; }

        public BaseEducationAssessmentData BaseEducationAssessment { get; set; }

        public ExaminationPreparationAssessmentData ExaminationPreparationAssessment { get; set; }

        public TestDriveTransmissionAssessmentData TestDriveTransmissionAssessment { get; set; }

        public Dictionary<int, EducationDriveAssessmentData> EducationDriveAssessment { get; set; }
    }
}

/*
 * Carries the data for one candidate's overview document as a plain property bag; no member
 * computes anything, so every value comes from the code that fills it. The collections are grouped
 * in parallel by area (base education, driving tasks, basic driving tasks, education drives, drive
 * preparation, drive finish), with a documentation list, a rating list and an int list for each
 * area.
 */
using lernverlauf.core.Backend.Data;
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Document
{
    public class ImprovedOverviewDocumentData
    {
        public Candidate Candidate { get; set; }

        public int ExaminationClassId { get; set; }

        public List<DrivingTask> DrivingTasks { get; set; }
        public List<EducationDriveArea> EducationDriveAreas { get; set; }
        public List<BasicDrivingTaskArea> BasicDrivingTaskAreas { get; set; }

        public List<BaseEducationTask> BaseEducationTasks { get; set; }

        /// <summary>
        /// Documentation lists and rating lists share one element type, so only the property a list
        /// is stored in tells them apart.
        /// </summary>
        public List<CandidateDocumentation> BaseEducationDocumentation { get; set; }
        public List<CandidateDocumentation> DrivingTaskDocumentation { get; set; }
        public List<CandidateDocumentation> BasicDrivingTaskDocumentation { get; set; }
        public List<CandidateDocumentation> EducationDriveDocumentation { get; set; }
        public List<CandidateDocumentation> DrivePreparationDocumentation { get; set; }
        public List<CandidateDocumentation> DriveFinishDocumentation { get; set; }

        public List<CandidateDocumentation> BaseEducationDocumentationRating { get; set; }
        public List<CandidateDocumentation> DrivingTaskDocumentationRating { get; set; }
        public List<CandidateDocumentation> BasicDrivingTaskDocumentationRating { get; set; }
        public List<CandidateDocumentation> EducationDriveDocumentationRating { get; set; }
        public List<CandidateDocumentation> DrivePreparationDocumentationRating { get; set; }
        public List<CandidateDocumentation> DriveFinishDocumentationRating { get; set; }

        public List<int> BaseEducationCompleted { get; set; }
        public List<int> DrivingTaskCompleted { get; set; }
        public List<int> BasicDrivingTaskCompleted { get; set; }
        public List<int> EducationDriveCompleted { get; set; }
        public List<int> DrivePreparationCompleted { get; set; }
        public List<int> DriveFinishCompleted { get; set; }

        /// <summary>
        /// The end rating group covers a different set of areas than the groups above, and the test
        /// drive uses its own element type.
        /// </summary>
        public List<CandidateEndRating> BaseEducationEndRating { get; set; } 
        public List<CandidateEndRating> DrivingTaskEndRating { get; set; }
        public List<CandidateEndRating> ExaminationPreparationEndRating { get; set; }
        public List<CandidateEndRating> EducationDriveEndRating { get; set; }
        public List<CandidateTestDriveEndRating> TestDriveEndRating { get; set; }

        /// <summary>
        /// Assigns nothing, so every list starts as null until it is set; callers must fill each
        /// list or readers must check for null.
        /// </summary>
        public ImprovedOverviewDocumentData()
        {
           
        }
    }
}

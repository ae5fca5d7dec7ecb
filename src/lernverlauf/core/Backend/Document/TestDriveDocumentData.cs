/*
 * Groups one candidate's test drive data as settable properties: ids, the candidate, ratings,
 * transmission tasks as content, observation categories, assessment data and the matched examiner,
 * with no logic.
 */
using System.Collections.Generic;
using lernverlauf.core.Backend.Data;

namespace lernverlauf.core.Backend.Document
{
    public class TestDriveDocumentData
    {
        public int CandidateId { get; set; }
        public int DriveId { get; set; }
        /// <summary>
        /// Typed as object, so any kind of element can be stored here.
        /// </summary>
        public List<object> CustomUserElements { get; set; }
        public int ClassId { get; set; }
        public Candidate Candidate { get; set; }
        public CandidateEducationLevelRating TestDriveData { get; set; }
        public CandidateTestDriveEndRating EndRating { get; set; }
        public List<TestDriveTransmissionTask> ContentData { get; set; }
        public List<ObservationCategory> ObservationCategories { get; set; }
        public TestDriveTransmissionAssessmentData TestDriveTransmissionAssessment { get; set; }
        public Examiner MatchedExaminer { get; set; }

    }
}

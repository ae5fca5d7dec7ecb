/*
 * Carries the data for one candidate at one education level as plain settable properties: ids, the
 * candidate, its rating data and end rating, content data and observation categories, with no
 * logic or checks.
 */
using System.Collections.Generic;
using lernverlauf.core.Backend.Data;

namespace lernverlauf.core.Backend.Document
{
    public class EducationLevelDocumentData
    {
        public string DataKey { get; set; }
        public int CandidateId { get; set; }
        public int EducationLevelId { get; set; }
        public int ClassId { get; set; }
        public Candidate Candidate { get; set; }
        public CandidateEducationLevelRating EducationLevelRatingData { get; set; }
        public CandidateEndRating EndRating { get; set; }
        public FrontendContentData ContentData { get; set; }
        public List<ObservationCategory> ObservationCategories { get; set; }
        public int CurrentDriveType { get; set; }
    }
}

/*
 * Holds a candidate's end rating for one education level and group: data and rating-data ids, a
 * time, separate candidate, examiner and plain rating ids, two caption texts and a cancellation
 * flag, with no logic.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateEndRating
    {
        public int Id { get; set; }

        public int CandidateId { get; set; }

        public int EducationLevelId { get; set; }

        public int GroupId { get; set; }

        public int DataId { get; set; }

        public int RatingDataId { get; set; }

        public DateTime Time { get; set; }

        public int CandidateRatingId { get; set; }

        public int ExaminerRatingId { get; set; }

        public int RatingId { get; set; }

        public string Caption { get; set; }

        public string CaptionGroup { get; set; }

        public bool IsCanceled { get; set; }
    }
}

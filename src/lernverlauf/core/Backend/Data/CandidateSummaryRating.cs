/*
 * Serves both the column and the row summary lists of CandidateEducationLevelRating: an integer
 * rating for a candidate and education level, tied to data, rating-data and type ids, with a time.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateSummaryRating
    {
        public int Id { get; set; }

        public int CandidateId { get; set; }

        public int EducationLevelId { get; set; }

        public int DataId { get; set; }

        public int RatingDataId { get; set; }

        public int TypeId { get; set; }

        public DateTime Time { get; set; }

        public int Rating { get; set; }
    }
}

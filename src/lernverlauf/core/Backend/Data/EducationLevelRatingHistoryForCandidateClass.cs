/*
 * Maps string keys to lists of education level ratings for one candidate id and class id.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class EducationLevelRatingHistoryForCandidateClass
    {
        public int CandidateId { get; set; }

        public int ClassId { get; set; }

        public Dictionary<string, List<CandidateEducationLevelRating>> EducationLevelRatings { get; set; }
    }
}

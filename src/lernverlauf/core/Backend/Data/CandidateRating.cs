/*
 * Holds one integer rating Value for a data id and education level, with its time.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateRating
    {
        public int Id { get; set; }

        public int DataId { get; set; }

        public int EducationLevelId { get; set; }

        public int Value { get; set; }

        public DateTime Time { get; set; }
    }
}

/*
 * Records a data id, an education level id and a time, with no rating value attached.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateRatingDeactivation
    {
        public int Id { get; set; }

        public int DataId { get; set; }

        public int EducationLevelId { get; set; }

        public DateTime Time { get; set; }
    }
}

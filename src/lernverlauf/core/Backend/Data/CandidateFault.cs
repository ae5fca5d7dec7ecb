/*
 * Records a fault for a candidate on one education level, keyed by data, sub-data, rating-data,
 * column, fault and type ids, with a Count, a time and an optional custom element id.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateFault
    {
        public int Id { get; set; }

        public int CandidateId { get; set; }

        public int EducationLevelId { get; set; }

        public int DataId { get; set; }

        public int DataSubId { get; set; }

        public int RatingDataId { get; set; }

        public int ColumnId { get; set; }

        public int FaultId { get; set; }

        public int TypeId { get; set; }

        public int Count { get; set; }

        public DateTime Time { get; set; }

        public string CustomElementId { get; set; }
    }
}

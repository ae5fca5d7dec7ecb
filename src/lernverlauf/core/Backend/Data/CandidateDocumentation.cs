/*
 * Records one documentation entry for a candidate as plain settable properties: data, group,
 * sub-group and type ids, a time, two caption texts, an optional custom element id and an integer
 * rating.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateDocumentation
    {
        public int Id { get; set; }

        public int CandidateId { get; set; }

        public int DataId { get; set; }

        public int GroupId { get; set; }

        public int SubGroupId { get; set; }

        public int TypeId { get; set; }

        public DateTime Time { get; set; }

        public string Caption { get; set; }

        public string CaptionGroup { get; set; }

        public string CustomElementId { get; set; }

        public int Rating { get; set; }
    }
}

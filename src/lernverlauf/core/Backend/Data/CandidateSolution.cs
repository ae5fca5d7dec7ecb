/*
 * Pairs a data id with a solution id and a time.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateSolution
    {
        public int DataId { get; set; }

        public int SolutionId { get; set; }

        public DateTime Time { get; set; }
    }
}

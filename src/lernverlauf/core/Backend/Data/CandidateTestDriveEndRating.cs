/*
 * Extends a test-drive end rating with two signatures, timing values and three drive-type flags,
 * and turns the rating id and flags into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateTestDriveEndRating : CandidateEndRating
    {
        public string SignatureCandidate { get; set; }

        public string SignatureExaminer { get; set; }

        public bool IsIgo { get; set; }

        public bool IsAgo { get; set; }

        public bool IsBab { get; set; }

        public DateTime Date { get; set; }

        public string StartTime { get; set; }

        public string EndTime { get; set; }

        public int Duration { get; set; }

        /// <summary>
        /// RatingId 1 gives "Ja", 2 gives "Nein", and any other value gives "-".
        /// </summary>
        public string RatingCaption => RatingId == 2 ? "Nein" : RatingId == 1 ? "Ja" : "-";

        public string TypeCaption
        {
            get
            {
                var typeDataList = new List<string>();

                if (IsIgo) typeDataList.Add("i.g.O.");
                if (IsAgo) typeDataList.Add("a.g.O.");
                if (IsBab) typeDataList.Add("Autobahn");

                // Set flags are joined in a fixed order with ", "; for example, IsIgo and IsBab
                // give "i.g.O., Autobahn". With no flag set, the result is an empty string.
                return string.Join(", ", typeDataList);
            }
        }
    }
}

/*
 * Stores a candidate's remarks text, a separate graphics string and a page title, stamped with a
 * time.
 */
using System;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateRemarks
    {
        public int Id { get; set; }

        public int CandidateId { get; set; }

        public DateTime Time { get; set; }

        public string Remarks { get; set; }

        public string RemarksGraphics { get; set; }

        public string PageTitle { get; set; }
    }
}

/*
 * Holds one learner's locally kept record: identity, class assignment, sessions, rating history
 * and sync bookkeeping. The class list is derived so that callers always get at least one class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lernverlauf.core.Backend.Data
{
    public class Candidate
    {
        private List<ExaminationClass> _examinationClasses;

        public int Id { get; set; }

        public string Identifier { get; set; }

        public string PreName { get; set; }

        public string SurName { get; set; }

        public DateTime? Birthday { get; set; }

        public int DateCount { get; set; }

        public int ExaminerId { get; set; }

        public string ExaminationClass { get; set; }

        public int ExaminationClassId { get; set; }

        public List<ExaminationClass> ExaminationClasses 
        {
            get
            {
                // With no list set, a single class is built from the flat ExaminationClassId and
                // ExaminationClass values, so a record that only carries those still yields one
                // entry.
                if (_examinationClasses == null)
                {
                    return new List<ExaminationClass> { new ExaminationClass { Id = ExaminationClassId, Caption = ExaminationClass } };
                }
                else if (_examinationClasses.Count == 0)
                {
                    // An empty list falls back to class Id 5 captioned "B". Together with the
                    // other branches, the returned list is never empty, which the First() call in
                    // Classes relies on.
                    return new List<ExaminationClass> { new ExaminationClass { Id = 5, Caption = "B" } };
                }
                else 
                { 
                    return _examinationClasses; 
                }
            }
            set
            {
                _examinationClasses = value;
            }
        }

        public string Classes
        {
            // Joins all class captions with commas; for example, captions A and BE give "A,BE". If
            // the first caption is null, the result is "B". A value assigned through the setter is
            // never read back here.
            get { return ExaminationClasses.First().Caption != null ? string.Join(",",ExaminationClasses.Select(x => x.Caption)) : "B"; }
            // Writing only records the text under the "Classes" key of AdditionalData.
            set { this.AdditionalData["Classes"] = value; }
        }

        public Dictionary<string, object> Data { get; set; }

        public Dictionary<string, List<CandidateEducationLevelRating>> EducationLevelRatingHistory { get; set; }

        public List<CandidateSession> Sessions { get; set; }

        public Dictionary<string, string> AdditionalData { get; set; }

        public bool IsFinished { get; set; }

        /// <summary>
        /// A surname ending in "Demo" marks a demo record; a null surname counts as not demo.
        /// </summary>
        public bool IsDemo => this.SurName != null && this.SurName.EndsWith("Demo");

        public Candidate()
        {
            // Created up front because the Classes setter writes into this dictionary; if it is
            // replaced with null, that setter throws.
            this.AdditionalData = new Dictionary<string, string>();
        }

        public string SerializedData { get; set; }

        public int SyncState { get; set; }

        public string OverviewDocument { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime? SessionStartTime { get; set; }

        public int SessionType { get; set; }

        public int SessionDuration { get; set; }
    }
}

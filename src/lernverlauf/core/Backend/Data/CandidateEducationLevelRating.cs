/*
 * Gathers one rating record at a point in time: an end rating plus lists of column and row summary
 * ratings, faults, deactivations, and drive preparation and drive finish ratings. None of the
 * lists has an initializer, so each stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateEducationLevelRating
    {
        public int Id { get; set; }

        public int RatingDataId { get; set; }

        public DateTime Time { get; set; }

        public CandidateEndRating EndRating { get; set; }

        public List<CandidateSummaryRating> SummaryColumnRatings { get; set; }

        public List<CandidateSummaryRating> SummaryRowRatings { get; set; }

        public List<CandidateFault> Faults { get; set; }

        public List<CandidateRatingDeactivation> Deactivations { get; set; }

        public List<CandidateRating> DrivePreparationRatings { get; set; }

        public List<CandidateRating> DriveFinishRatings { get; set; }
    }
}

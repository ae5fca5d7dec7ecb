/*
 * Bundles, for one candidate id and class id, a rating history object with lists of education
 * level and test drive document data. The history carries its own CandidateId and ClassId, and
 * nothing here keeps them equal to these.
 */
using System.Collections.Generic;
using lernverlauf.core.Backend.Document;

namespace lernverlauf.core.Backend.Data
{
    public class CandidateClassEducationDocumentRawData
    {
        public int CandidateId { get; set; }

        public int ClassId { get; set; }

        public EducationLevelRatingHistoryForCandidateClass EducationLevelRatingHistoryForCandidateClasses { get; set; }

        public List<EducationLevelDocumentData> EducationLevelDocumentDatas { get; set; }

        public List<TestDriveDocumentData> TestDriveDocumentDatas { get; set; }
    }
}

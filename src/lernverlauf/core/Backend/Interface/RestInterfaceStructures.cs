/*
 * Shapes used for export and for the REST service. An export candidate copies a local candidate
 * and adds lesson, area and assessment lists. The Rest types carry the service's own JSON field
 * names for candidates, examination classes, custom examiner data and data-migration uploads.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Interface
{
    public class ExportCandidate : Data.Candidate
    {
        /// <summary>
        /// Copies only the listed fields from the given candidate. Values not assigned here, such
        /// as ExaminerId, Data, IsFinished and the session timing values, keep their defaults.
        /// Lists are reference types, so Sessions and DrivingLessons both refer to the source's
        /// Sessions list.
        /// </summary>
        public ExportCandidate(Data.Candidate candidate) : base()
        {
            Id = candidate.Id;
            Identifier = candidate.Identifier;
            PreName = candidate.PreName;
            SurName = candidate.SurName;
            Birthday = candidate.Birthday;
            DateCount = candidate.DateCount;
            ExaminationClassId = candidate.ExaminationClassId;
            ExaminationClass = candidate.ExaminationClass;
            // Reads through the source's getter, so a source with no class list or an empty one
            // hands over the one-entry fallback list instead of null or empty.
            ExaminationClasses = candidate.ExaminationClasses;
            // Through the Classes setter this lands only in this object's
            // AdditionalData["Classes"], which exists because base() created the dictionary.
            Classes = candidate.Classes;
            Sessions = candidate.Sessions;
            // Holds the same session list a second time, under the name DrivingLessons.
            DrivingLessons = candidate.Sessions;
            SerializedData = candidate.SerializedData;
            OverviewDocument = candidate.OverviewDocument;
            LastUpdate = candidate.LastUpdate;
        }

        public List<Data.CandidateSession> DrivingLessons { get; set; }

        public List<ExportEducationArea> EducationAreas { get; set; }

        public List<ExportEducationAssessment> EducationAssessments { get; set; }


    }

    public class ExportEducationArea
    {
        public string Name { get; set; }

        public List<ExportEducationField> EducationFields { get; set; }
    }

    public class ExportEducationAssessment
    {
        public string Name { get; set; }

        public DateTime Time { get; set; }

        public string RatingExaminer { get; set; }

        public string RatingCandidate { get; set; }
    }

    public class ExportEducationField
    {
        public string Name { get; set; }

        public List<int> Progress { get; set; }

        public bool Finished { get; set; }
    }

    /// <summary>
    /// Adds two lists of examination classes, Klassen and Vorbesitz, to the base REST candidate.
    /// </summary>
    public class RestInterfaceCandidateV2 : RestInterfaceCandidate
    {
        public List<RestExaminationClass> Klassen { get; set; }

        public List<RestExaminationClass> Vorbesitz { get; set; }
    }

    [Serializable]
    public class RestInterfaceExaminerCustomElements
    {
        public string Data { get; set; }
    }

    [Serializable]
    public class RestExaminationClass
    {
        /// <summary>
        /// Art, ErworbenAm and Aktiv keep the service's field names; ErworbenAm may be null.
        /// </summary>
        public string Art { get; set; }

        public DateTime? ErworbenAm { get; set; }

        public bool Aktiv { get; set; }
    }

    /// <summary>
    /// Upload payload for migrating one candidate: local candidate and class ids, the remote
    /// identifier, the education level and two document data objects.
    /// </summary>
    public class RestCandidateDataMigrationUpload
    {
        public int CandidateId { get; set; }
        public int ClassId { get; set; }

        public string CandidateIdentifier { get; set; }

        public RestEducationLevel EducationLevel { get; set; }

        public lernverlauf.core.Backend.Document.ImprovedOverviewDocumentData ImprovedOverviewDocumentData { get; set; }

        public lernverlauf.core.Backend.Data.CandidateClassEducationDocumentRawData CandidateClassEducationDocumentRawData { get; set; }
    }
}

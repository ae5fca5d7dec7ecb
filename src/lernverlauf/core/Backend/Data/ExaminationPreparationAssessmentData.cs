/*
 * Groups drive finishes, drive preparation areas and examination preparation tasks into the
 * examination preparation assessment.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class ExaminationPreparationAssessmentData
    {
        public List<DriveFinish> DriveFinishes { get; set; }

        public List<DrivePreparationArea> DrivePreparationAreas { get; set; }

        public List<ExaminationPreparationTask> ExaminationPreparationTasks { get; set; }
    }
}

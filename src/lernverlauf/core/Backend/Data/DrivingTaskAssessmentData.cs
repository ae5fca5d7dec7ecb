/*
 * Groups drive finishes, driving tasks and drive preparation areas into the driving task
 * assessment.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class DrivingTaskAssessmentData
    {
        public List<DriveFinish> DriveFinishes { get; set; }

        public List<DrivingTask> DrivingTasks { get; set; }

        public List<DrivePreparationArea> DrivePreparationAreas { get; set; }
    }
}

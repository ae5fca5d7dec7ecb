/*
 * Groups drive finishes, drive preparation areas and test drive transmission tasks into that
 * assessment.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class TestDriveTransmissionAssessmentData
    {
        public List<DriveFinish> DriveFinishes { get; set; }

        public List<DrivePreparationArea> DrivePreparationAreas { get; set; }

        public List<TestDriveTransmissionTask> TestDriveTransmissionTasks { get; set; }
    }
}

/*
 * Groups drive finishes, drive preparation areas and education drives into one education drive
 * assessment.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class EducationDriveAssessmentData
    {
        public List<DriveFinish> DriveFinishes { get; set; }

        public List<DrivePreparationArea> DrivePreparationAreas { get; set; }

        public List<EducationDrive> EducationDrives { get; set; }
    }
}

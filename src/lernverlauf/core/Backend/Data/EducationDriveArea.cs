/*
 * Groups education drives under an area id and caption, with solutions listed at the area level.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class EducationDriveArea
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public List<EducationDrive> EducationDrives { get; set; }

        public List<EducationDriveSolution> Solutions { get; set; }
    }
}

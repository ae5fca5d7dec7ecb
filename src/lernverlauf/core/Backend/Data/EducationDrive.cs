/*
 * Describes an education drive with activation and deletion flags, a stored user-item flag, and
 * its lists of solutions and parts, all null until assigned.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class EducationDrive
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public bool IsActivated { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsUserItem { get; set; }

        public List<EducationDriveSolution> Solutions { get; set; }

        public List<EducationDrivePart> Parts { get; set; }
    }
}

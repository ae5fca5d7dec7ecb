/*
 * Holds an id, a caption and the education drive id.
 */
namespace lernverlauf.core.Backend.Data
{
    public class EducationDriveSubPart
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public int EducationDriveId { get; set; }
    }
}

/*
 * Holds only an id and a caption for an education drive solution.
 */
namespace lernverlauf.core.Backend.Data
{
    public class EducationDriveSolution
    {
        public int Id { get; set; }

        public string Caption { get; set; }
    }
}

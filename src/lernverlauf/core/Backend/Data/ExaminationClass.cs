/*
 * Holds an examination class's id, caption, group number and active flag.
 */
namespace lernverlauf.core.Backend.Data
{
    public class ExaminationClass
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public int Group { get; set; }

        public bool IsActive { get; set; }
    }
}

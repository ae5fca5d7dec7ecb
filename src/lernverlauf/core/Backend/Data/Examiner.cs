/*
 * Holds an examiner's Id, PreName, SurName and Number as plain properties.
 */
namespace lernverlauf.core.Backend.Data
{
    public class Examiner
    {
        public int Id { get; set; }

        public string PreName { get; set; }

        public string SurName { get; set; }

        public string Number { get; set; }
    }
}

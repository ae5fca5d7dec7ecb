/*
 * Holds an observation category's id and caption, nothing more.
 */
namespace lernverlauf.core.Backend.Data
{
    public class ObservationCategory
    {
        public int Id { get; set; }

        public string Caption { get; set; }
    }
}

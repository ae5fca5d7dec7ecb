/*
 * Holds only an id and a caption for a driving task solution.
 */
namespace lernverlauf.core.Backend.Data
{
    public class DrivingTaskSolution
    {
        public int Id { get; set; }

        public string Caption { get; set; }
    }
}

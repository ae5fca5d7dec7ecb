/*
 * Holds a driving task's id, its caption and its list of sub-tasks.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class DrivingTask
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public List<DrivingSubTask> SubTasks { get; set; }
    }
}

/*
 * Holds an examination preparation task's id, caption and sub-tasks.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class ExaminationPreparationTask
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public List<ExaminationPreparationSubTask> SubTasks { get; set; }
    }
}

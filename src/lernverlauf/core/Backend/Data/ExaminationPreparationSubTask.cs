/*
 * Holds a sub-task's id, caption, activation flag and list of examination preparation faults.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class ExaminationPreparationSubTask
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public bool IsActivated { get; set; }

        public List<ExaminationPreparationFault> Faults { get; set; }
    }
}

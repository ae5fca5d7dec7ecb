/*
 * Holds a test drive transmission task's id, caption and sub-tasks.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class TestDriveTransmissionTask
    {
        public int Id { get; set; }

        public string Caption { get; set; }

        public List<TestDriveTransmissionSubTask> SubTasks { get; set; }
    }
}

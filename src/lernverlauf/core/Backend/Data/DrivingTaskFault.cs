/*
 * Fault element with its own identifier, tied to a driving task and a sub-task.
 */
namespace lernverlauf.core.Backend.Data
{
    public class DrivingTaskFault : FaultElement
    {
        public override string Identifier => "fahraufgabe_fehler";

        public int DrivingTaskId { get; set; }

        public int DrivingSubTaskId { get; set; }
    }
}

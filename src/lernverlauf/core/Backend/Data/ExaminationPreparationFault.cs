/*
 * Fault element with its own identifier, tied to a driving task id and a sub-task id.
 */
namespace lernverlauf.core.Backend.Data
{
    public class ExaminationPreparationFault : FaultElement
    {
        public override string Identifier => "pruefungsvorbereitung_fehler";

        public int DrivingTaskId { get; set; }

        public int DrivingSubTaskId { get; set; }
    }
}

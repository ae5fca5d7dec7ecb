/*
 * Fault element with its own identifier, tied to an education drive and one of its parts.
 */
namespace lernverlauf.core.Backend.Data
{
    public class EducationDriveFault : FaultElement
    {
        public override string Identifier => "ausbildungsfahrt_fehler";

        public int EducationDriveId { get; set; }

        public int EducationDrivePartId { get; set; }
    }
}

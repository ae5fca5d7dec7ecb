/*
 * Documentation element with a fixed identifier and an AreaId.
 */
namespace lernverlauf.core.Backend.Data
{
    public class DrivePreparation : DocumentationElement
    {
        public override string Identifier => "fahrtechnischevorbereitung";

        public int AreaId { get; set; }
    }
}

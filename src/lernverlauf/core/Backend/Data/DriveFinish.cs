/*
 * Adds a fixed identifier and treats a caption starting with "[" as a template.
 */
namespace lernverlauf.core.Backend.Data
{
    public class DriveFinish : DocumentationElement
    {
        public override string Identifier => "fahrtechnischerabschluss";

        public bool IsTemplate => Caption.StartsWith("[");
    }
}

/*
 * Adds a type, driving task and sub driving task ids, and the "[" caption template test.
 */
namespace lernverlauf.core.Backend.Data
{
    public class DrivingSubTaskTask : DocumentationElement
    {
        public override string Identifier => "fahraufgabe";

        public string Type { get; set; }

        public int DrivingTaskId { get; set; }

        public int SubDrivingTaskId { get; set; }

        public bool IsTemplate => Caption.StartsWith("[");
    }
}

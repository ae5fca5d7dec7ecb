/*
 * Documentation element for a part of an education drive. Unlike most data classes here, its
 * fault, sub-part and solution lists start empty rather than null, so callers can add to them at
 * once. A caption starting with "[" marks a template.
 */
using System.Collections.Generic;

namespace lernverlauf.core.Backend.Data
{
    public class EducationDrivePart : DocumentationElement
    {
        public override string Identifier => "ausbildungsfahrt";

        public int EducationDriveId { get; set; }

        public bool IsTemplate => Caption.StartsWith("[");

        public List<EducationDriveFault> Faults { get; set; } = new List<EducationDriveFault>();

        public List<EducationDriveSubPart> SubParts { get; set; } = new List<EducationDriveSubPart>();

        public List<EducationDriveSolution> Solutions { get; set; } = new List<EducationDriveSolution>();
    }
}

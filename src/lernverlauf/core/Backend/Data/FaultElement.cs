/*
 * Base for fault entries: each subclass supplies a fixed Identifier, while the shared fields cover
 * type, observation category, criticality, deletion, sort order and class. IsUserItem is true for
 * a non-empty CustomElementId. IsTemplate tests for a leading "[" and needs a non-null Caption.
 */
namespace lernverlauf.core.Backend.Data
{
    public abstract class FaultElement
    {
        public abstract string Identifier { get; }

        public int Id { get; set; }

        public string Caption { get; set; }

        public int TypeId { get; set; }

        public int ObservationCategoryId { get; set; }

        public bool IsCritical { get; set; }

        public bool IsDeleted { get; set; }

        public int Sort { get; set; }

        public int ForClassId { get; set; }

        public string CustomElementId { get; set; }

        public bool IsUserItem => !string.IsNullOrEmpty(CustomElementId);

        public bool IsTemplate => Caption.StartsWith("[");
    }
}

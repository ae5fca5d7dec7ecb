/*
 * Base for documentation items: each subclass supplies a fixed Identifier string, while the shared
 * fields cover id, caption, activation, deletion, sort order, read-only mode and class. IsUserItem
 * is true whenever CustomElementId is non-empty.
 */
namespace lernverlauf.core.Backend.Data
{
    public abstract class DocumentationElement
    {
        public abstract string Identifier { get; }

        public int Id { get; set; }

        public string Caption { get; set; }

        public bool IsActivated { get; set; }

        public bool IsDeleted { get; set; }

        public int Sort { get; set; }

        public int ReadOnlyMode { get; set; }

        public int ForClassId { get; set; }

        public string CustomElementId { get; set; }

        public bool IsUserItem => !string.IsNullOrEmpty(CustomElementId);
    }
}

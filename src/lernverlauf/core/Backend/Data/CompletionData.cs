/*
 * Pairs a caption with a flag saying whether it is completed.
 */
namespace lernverlauf.core.Backend.Data
{
    public class CompletionData
    {
        public string Caption { get; set; }

        public bool IsCompleted { get; set; }
    }
}

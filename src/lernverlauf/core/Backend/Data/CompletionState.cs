/*
 * Lists five completion states with explicit values 0 through 4, from NegativeCheck to Closed.
 */
namespace lernverlauf.core.Backend.Data
{
    public enum CompletionState
    {
        NegativeCheck = 0,

        Checked = 1,

        CheckedWithExaminerRating = 2,

        CheckedWithNegativeExaminerRating = 3,

        Closed = 4
    }
}

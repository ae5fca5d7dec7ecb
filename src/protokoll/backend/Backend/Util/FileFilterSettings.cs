/*
 * Holds a starting directory together with a file filter string.
 */
namespace protokoll.backend.Backend.Util
{
    public class FileFilterSettings
    {
        public string InitialDirectory { get; set; }
        public string FileFilter { get; set; }
    }
}

/*
 * Reads a resource named by a path, as bytes or as text.
 */
namespace protokoll.backend.Backend.Webservice
{
    public interface IResourceLoader
    {
        byte[] ReadRessource(string url);

        string ReadText(string url);
    }
}

/*
 * Declares sign-in with a user name and password, and a logout, for an authentication method.
 */
namespace lernverlauf.core.Backend.Interface
{
    public interface IAuthentificationMethod
    {
        void Authenticate(string userName, string password);

        void Logout();
    }
}

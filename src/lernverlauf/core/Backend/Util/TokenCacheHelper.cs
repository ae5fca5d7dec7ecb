using Microsoft.Identity.Client;
using System.IO;
using System.Security.Cryptography;

namespace lernverlauf.core.Backend.Util
{
    /// <summary>
    /// MSAL token cache persisted to a file in the temp directory, encrypted with ProtectedData for
    /// the current user scope.
    /// </summary>
    static class TokenCacheHelper
    {
        /// <summary>
        /// Path to the token cache
        /// </summary>
        public static readonly string CacheFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pfep.msalcache.bin");
        /// <summary>
        /// One lock shared by the read and write callbacks, so a save never overlaps a load of the
        /// same file.
        /// </summary>
        private static readonly object FileLock = new object();

        /// <summary>
        /// Prepare token cache enabling the saving of local file cache file, if present
        /// Needs to be called when instanciating the PublicClientApplication instance
        /// </summary>
        /// <param name="tokenCache">Instance of cache to set</param>
        public static void EnableSerialization(ITokenCache tokenCache)
        {
            // Both callbacks must be registered before the first token request, otherwise the
            // cache starts empty and changes are not saved.
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        /// <summary>
        /// Deserializing file if it exists
        /// </summary>
        /// <param name="args">Arguments for token deserialization</param>
        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                // If there is no file, null is passed, which leaves the cache empty. A file that
                // can no longer be decrypted makes Unprotect throw here.
                args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null,
                            DataProtectionScope.CurrentUser)
                        : null);
            }
        }

        /// <summary>
        /// If the cache has changed, overwrite the serialized data with the latest changes
        /// </summary>
        /// <param name="args">Token data to save to the cache</param>
        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // The file is written only when MSAL reports a change, which avoids rewriting it on
            // every read.
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(),
                        null, DataProtectionScope.CurrentUser));
                }
            }
        }
    }
}

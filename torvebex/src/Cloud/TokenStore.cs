/*
 * Keeps one login token in token.bin under the app data folder, encrypted with Windows DPAPI at
 * current-user scope so only the same Windows account can decrypt it. The constructor creates the
 * folder first, so SaveToken can write without checking for it. A missing file loads as null,
 * while Unprotect throws on a file written by another user or a damaged one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using torvebex.Database;

#nullable enable

namespace torvebex.Cloud
{
    public class TokenStore
    {
        /// <summary>
        /// TokenFileName is a const and is inlined at compile time, so declaring it after this
        /// initializer still gives the right name.
        /// </summary>
        private static readonly string TokenFullPath = ApplicationConstants.GetFilePathInAppData(TokenFileName);
        private const string TokenFileName = "token.bin";
        private readonly ILoggerService _logger;
        public TokenStore()
        {
            _logger = LoggerService.Instance;
            if (!Directory.Exists(ApplicationConstants.FullFolderPath))
            {
                Directory.CreateDirectory(ApplicationConstants.FullFolderPath);
            }
        }

        public void DeleteToken()
        {
            _logger.LogDebug("DeleteToken");
            if (File.Exists(TokenFullPath))
            {
                File.Delete(TokenFullPath);
            }
        }

        public void SaveToken(string token)
        {
            _logger.LogDebug("SaveToken");
            var encryptedToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenFullPath, encryptedToken);
        }

        public string? LoadToken()
        {
            _logger.LogDebug("LoadToken");
            if (!File.Exists(TokenFullPath))
            {
                return null;
            }

            var encryptedToken = File.ReadAllBytes(TokenFullPath);
            var token = ProtectedData.Unprotect(encryptedToken, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(token);
        }
    }
}

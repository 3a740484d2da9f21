// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI, package
// System.Security.Cryptography.ProtectedData), which throws on Linux. Compiled into the test project only,
// so TokenStore runs unchanged there. Protect/Unprotect are plain and reversible: the data is XORed with a
// key made from the entropy and the scope and prefixed with a marker, so foreign bytes are refused.
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private static readonly byte[] Marker = Encoding.ASCII.GetBytes("PDSI");

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            var result = new byte[Marker.Length + userData.Length];
            Marker.CopyTo(result, 0);
            Xor(userData, optionalEntropy, scope).CopyTo(result, Marker.Length);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < Marker.Length || !encryptedData.AsSpan(0, Marker.Length).SequenceEqual(Marker))
            {
                throw new CryptographicException("The data is invalid.");
            }
            return Xor(encryptedData[Marker.Length..], optionalEntropy, scope);
        }

        private static byte[] Xor(byte[] data, byte[]? entropy, DataProtectionScope scope)
        {
            var key = SHA256.HashData([.. entropy ?? [], (byte)scope]);
            var result = new byte[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[i % key.Length]);
            }
            return result;
        }
    }
}

// Stand-in for Windows DPAPI (ProtectedData), which does not run off Windows: AES keyed by user and machine.
using System.Linq;
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
  /// <summary>
  /// Entropy and scope are ignored here, while DPAPI mixes the entropy into the protection.
  /// </summary>
  public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
  {
    using Aes aes = UserAes();
    return aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(userData, 0, userData.Length)).ToArray();
  }

  public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
  {
    using Aes aes = UserAes();
    aes.IV = encryptedData.Take(16).ToArray();
    return aes.CreateDecryptor().TransformFinalBlock(encryptedData, 16, encryptedData.Length - 16);
  }

  private static Aes UserAes()
  {
    Aes aes = Aes.Create();
    aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName));
    return aes;
  }
}

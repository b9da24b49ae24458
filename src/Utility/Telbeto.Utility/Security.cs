/*
 * SHA-1 of the UTF-8 bytes is 20 bytes, which ToBase64 turns into 28 characters.
 */
using System.Text;

namespace Telbeto.Utility.Security;

public static class Hash
{
    public static byte[] SHA1(string value) => System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(value));

    public static string ToBase64(this byte[] bytes) => Convert.ToBase64String(bytes);
}

// Stand-in for the hidden string table: KX0HrYNeb returns the placeholder "S" + id, never the
// hidden text. ComputeHash is the real MD5 hash.
using System.Security.Cryptography;

namespace Resources2
{
    internal static class StringTable
    {
        internal static string KX0HrYNeb(int id)
        {
            return "S" + id;
        }

        internal static byte[] ComputeHash(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }
    }
}

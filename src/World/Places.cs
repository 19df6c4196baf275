using System.Security.Cryptography;
using System.Text;

namespace MapExpansions.World;

internal static class Places
{
    /// <summary>
    /// A name-based GUID (SHA-1, version 5 layout) of the expansion, the kind of thing and its id, so the
    /// same definition gets the same GUID on every load and every machine.
    /// </summary>
    internal static Guid StableGuid(string expansion, string kind, string id)
    {
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(expansion + "\n" + kind + "\n" + id))[..16];
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }
}

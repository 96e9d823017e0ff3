using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>Linux file capabilities, read from the security.capability extended attribute.</summary>
public static class LinuxCaps
{
    const int CapNetAdmin = 12;

    [DllImport("libc", EntryPoint = "getxattr")]
    private static extern nint GetXattr(string path, string name, byte[] value, nuint size);

    /// <summary>Whether the file's permitted set holds CAP_NET_ADMIN; false when it is missing,
    /// has no capabilities or cannot be read.</summary>
    public static bool HasNetAdmin(string path)
    {
        try
        {
            if (!OperatingSystem.IsLinux()) return false;
            // vfs_cap_data: le32 magic_etc (revision in the top byte), then le32 permitted,
            // le32 inheritable per 32 capabilities; revision 3 appends the root uid.
            var buf = new byte[24];
            var n = GetXattr(path, "security.capability", buf, (nuint)buf.Length);
            if (n < 12) return false;
            var rev = BinaryPrimitives.ReadUInt32LittleEndian(buf) >> 24;
            return rev is 1 or 2 or 3
                && (BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(4)) & (1u << CapNetAdmin)) != 0;
        }
        catch
        {
            return false;
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace CosmicRecompi.Tests;

/// <summary>
/// Writes small XDVDFS images: the partition at offset 0, the volume sector at 0x10000 (sector 32)
/// and the root directory table in sector 33. Other sectors hold what a test puts there.
/// </summary>
internal static class TestImage
{
    public const uint RootSector = 33;

    /// <summary>A directory entry: links in 4-byte units, sector, size, attributes, name length, name; padded to 4 bytes.</summary>
    public static byte[] Entry(int left, int right, uint sector, uint size, bool folder, string name)
    {
        byte[] entry = new byte[(14 + name.Length + 3) & ~3];
        BitConverter.GetBytes((ushort)left).CopyTo(entry, 0);
        BitConverter.GetBytes((ushort)right).CopyTo(entry, 2);
        BitConverter.GetBytes(sector).CopyTo(entry, 4);
        BitConverter.GetBytes(size).CopyTo(entry, 8);
        entry[12] = (byte)(folder ? 0x10 : 0x20);
        entry[13] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(entry, 14);
        return entry;
    }

    public static byte[] Join(params byte[][] entries)
    {
        using var joined = new MemoryStream();
        foreach (byte[] entry in entries) joined.Write(entry, 0, entry.Length);
        return joined.ToArray();
    }

    /// <summary>Writes the image to a new file and returns its path. endSignature false leaves byte 2028 blank.</summary>
    public static string Write(byte[] root, bool signature = true, bool endSignature = true, params (uint Sector, byte[] Data)[] sectors)
    {
        string path = Path.Combine(Path.GetTempPath(), "cosmic-" + Guid.NewGuid().ToString("N") + ".iso");
        using var file = new FileStream(path, FileMode.CreateNew);
        byte[] volume = new byte[0x800];
        byte[] magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
        if (signature) magic.CopyTo(volume, 0);
        if (endSignature) magic.CopyTo(volume, 2028);
        BitConverter.GetBytes(RootSector).CopyTo(volume, 20);
        BitConverter.GetBytes((uint)root.Length).CopyTo(volume, 24);
        file.Position = 0x10000;
        file.Write(volume, 0, volume.Length);
        file.Write(root, 0, root.Length);
        foreach (var (sector, data) in sectors)
        {
            file.Position = sector * 0x800L;
            file.Write(data, 0, data.Length);
        }
        // At least 64 sectors, so that a test's own entries lie inside the image unless it says otherwise.
        file.SetLength(Math.Max(file.Length, 0x20000));
        return path;
    }
}

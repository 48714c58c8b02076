/*
 * Reads a disc image that holds an XDVDFS volume and copies its files out. The constructor opens
 * the file read-only, finds the volume descriptor at one of four candidate partition offsets and
 * walks the directory tree once. That walk builds a flat list of file entries with absolute
 * offsets and '/'-joined names, plus the running TotalBytes. VerifySupportedGame hashes the root
 * default.xex against the supported hash, and ExtractFresh runs that check before copying every
 * entry into a new folder. All reads share one stream and seek before reading. The instance owns
 * the stream until Dispose, and a failed constructor closes it itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace CosmicRecompi;

public sealed class IsoImage : IDisposable
{
    // SHA-256 of the default.xex validated for this release
    public const string SupportedXexSha256 = "4e8c3b121081ce26fd3ec61f28e935951a755d7015ae42e23a2c7899b730dd89";
    private readonly FileStream stream;
    private readonly List<Entry> files = new();
    /// <summary>
    /// Sectors of directory tables already parsed, shared across the whole recursive walk.
    /// </summary>
    private readonly HashSet<long> directories = new();
    /// <summary>
    /// Full '/'-joined paths compared case-insensitively, so "A/b" and "a/B" count as duplicates.
    /// </summary>
    private readonly HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Byte offset of the volume within the image file, added to every sector address.
    /// </summary>
    private long partition;
    public IList<Entry> Files { get { return files.AsReadOnly(); } }
    public long TotalBytes { get; private set; }

    public IsoImage(string path)
    {
        stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            byte[] volume = null;
            foreach (long candidate in new long[] { 0L, 0x2080000L, 0xFD90000L, 0x2000000L })
            {
                // Candidates too short to hold the descriptor sector are skipped rather than
                // failing.
                if (candidate + 0x10000 + 0x800 > stream.Length) continue;
                byte[] sector = Read(candidate + 0x10000, 0x800);
                if (System.Text.Encoding.ASCII.GetString(sector, 0, 20) != "MICROSOFT*XBOX*MEDIA") continue;
                // The signature must also fill the last 20 bytes of the 2048-byte sector (2028 +
                // 20 = 2048); a good header with a bad trailer throws instead of trying the next
                // candidate.
                if (System.Text.Encoding.ASCII.GetString(sector, 2028, 20) != "MICROSOFT*XBOX*MEDIA") throw new InvalidDataException("Assinatura final XDVDFS inválida.");
                partition = candidate;
                volume = sector;
                break;
            }
            if (volume == null) throw new InvalidDataException("A ISO não contém uma partição Xbox reconhecida.");
            // Bytes 20 and 24 of the descriptor give the root table's sector and size.
            Directory(BitConverter.ToUInt32(volume, 20), BitConverter.ToUInt32(volume, 24), string.Empty, 0);
            // Nested names carry a prefix, so only a root-level default.xex passes.
            if (!names.Contains("default.xex")) throw new InvalidDataException("default.xex não encontrado na raiz da ISO.");
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private byte[] Read(long offset, int count)
    {
        // Written as offset > Length - count so the bound cannot overflow the way offset + count
        // could.
        if (offset < 0 || count < 0 || offset > stream.Length - count) throw new InvalidDataException("A ISO está truncada ou contém endereços inválidos.");
        stream.Position = offset;
        byte[] data = new byte[count];
        int total = 0;
        // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full or
        // the stream ends.
        while (total < count)
        {
            int read = stream.Read(data, total, count - total);
            if (read == 0) throw new EndOfStreamException("Leitura incompleta da ISO.");
            total += read;
        }
        return data;
    }

    private static void ValidateName(string name)
    {
        // Trailing dots and spaces are rejected because Windows strips them when creating files.
        if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".") || name.EndsWith(" "))
            throw new InvalidDataException("Nome de arquivo inválido na ISO.");
        // Only the part before the first dot is tested, so "nul.txt" gives "NUL" and "com1.bin"
        // gives "COM1", and both are rejected.
        string baseName = name.Split('.')[0].ToUpperInvariant();
        if (baseName == "CON" || baseName == "PRN" || baseName == "AUX" || baseName == "NUL" || baseName == "CONIN$" || baseName == "CONOUT$"
            || baseName.Length == 4 && (baseName.StartsWith("COM") || baseName.StartsWith("LPT")) && baseName[3] >= '0' && baseName[3] <= '9')
            throw new InvalidDataException("Nome de dispositivo Windows não permitido na ISO.");
    }

    private void Directory(uint sector, uint size, string prefix, int depth)
    {
        // Each directory sector may be parsed only once; a second visit means a cycle or a shared
        // table. Empty directories hold no table, so they may share a sector. The depth and 16 MiB
        // size caps bound both recursion and the buffer.
        if (depth > 64 || size > 16 * 1024 * 1024 || size != 0 && !directories.Add(sector)) throw new InvalidDataException("Diretório cíclico ou excessivo na ISO.");
        if (size == 0) return;
        // The cast is safe because size is capped at 16 MiB above; the checked product catches an
        // address that overflows.
        byte[] data = Read(checked(partition + (long)sector * 0x800), (int)size);
        // A table is a binary tree of entries linked by offsets. Popping left before right visits
        // each node, then its left subtree, then its right.
        Stack<int> pending = new();
        HashSet<int> visited = new();
        pending.Push(0);
        while (pending.Count != 0)
        {
            int offset = pending.Pop();
            // visited stops a left or right link from looping inside one table, and the bound
            // ensures the 14-byte entry header fits.
            if (!visited.Add(offset) || offset < 0 || offset > data.Length - 14) throw new InvalidDataException("Árvore de arquivos inválida na ISO.");
            // Entry layout: left and right links at 0 and 2, sector at 4, size at 8, attributes at
            // 12, name length at 13, name from 14.
            int nameLength = data[offset + 13];
            if (nameLength == 0 || offset + 14 + nameLength > data.Length) throw new InvalidDataException("Nome truncado na ISO.");
            for (int i = 0; i < nameLength; i++)
                if (data[offset + 14 + i] < 0x20 || data[offset + 14 + i] > 0x7E) throw new InvalidDataException("Codificação de nome não suportada nesta ISO.");
            string leaf = System.Text.Encoding.ASCII.GetString(data, offset + 14, nameLength);
            ValidateName(leaf);
            string name = string.IsNullOrEmpty(prefix) ? leaf : prefix + "/" + leaf;
            // Duplicates are refused, and the count of names is capped at 200000 across the whole
            // tree.
            if (!names.Add(name) || names.Count > 200000) throw new InvalidDataException("Arquivos duplicados ou quantidade excessiva na ISO.");
            uint childSector = BitConverter.ToUInt32(data, offset + 4);
            uint childSize = BitConverter.ToUInt32(data, offset + 8);
            long childOffset = checked(partition + (long)childSector * 0x800);
            // Checked for directories as well as files, so no entry can point past the end of the
            // image.
            if (childOffset > stream.Length - childSize) throw new InvalidDataException("Arquivo fora dos limites da ISO.");
            bool directory = (data[offset + 12] & 0x10) != 0;
            if (directory)
                Directory(childSector, childSize, name, depth + 1);
            else
            {
                files.Add(new Entry { Name = name, Offset = childOffset, Size = childSize });
                TotalBytes = checked(TotalBytes + childSize);
            }
            // Links are stored in 4-byte units, so a stored 3 means offset 12; zero means no
            // child.
            int left = BitConverter.ToUInt16(data, offset) * 4, right = BitConverter.ToUInt16(data, offset + 2) * 4;
            if (right != 0) pending.Push(right);
            if (left != 0) pending.Push(left);
        }
    }

    public void VerifySupportedGame()
    {
        Entry executable = files.Find(e => e.Name.Equals("default.xex", StringComparison.OrdinalIgnoreCase));
        // The 256 MiB cap keeps the int cast and the in-memory read below valid.
        if (executable == null || executable.Size < 0x18 || executable.Size > 256L * 1024 * 1024)
            throw new InvalidDataException("Executável Xbox ausente ou inválido.");
        byte[] image = Read(executable.Offset, (int)executable.Size);
        string digest;
        using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(image)).Replace("-", "").ToLowerInvariant();
        if (digest != SupportedXexSha256) throw new InvalidDataException("Esta edição do jogo ainda não é suportada por esta build. SHA-256 do default.xex: " + digest);
    }

    public sealed class Entry
    {
        public string Name;
        /// <summary>
        /// Absolute byte position in the image file, partition offset included.
        /// </summary>
        public long Offset;
        public long Size;
    }

    public void ExtractFresh(string destination, CancellationToken cancellation, Action<long,long,string> progress)
    {
        VerifySupportedGame();
        cancellation.ThrowIfCancellationRequested();
        // A trailing separator ensures the later prefix check cannot accept a sibling such as
        // "dest2" for "dest".
        string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (System.IO.Directory.Exists(root) || File.Exists(destination)) throw new IOException("A pasta temporária de instalação já existe; escolha uma nova pasta.");
        string parent = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        // Every existing ancestor is checked, so the destination cannot be reached through a
        // symbolic link or junction.
        while (!string.IsNullOrEmpty(parent))
        {
            if (System.IO.Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new IOException("A pasta de instalação não pode passar por links ou junções.");
            parent = Path.GetDirectoryName(parent);
        }
        System.IO.Directory.CreateDirectory(root);
        byte[] buffer = new byte[1024 * 1024];
        long extracted = 0;
        foreach (Entry entry in files)
        {
            cancellation.ThrowIfCancellationRequested();
            string output = Path.GetFullPath(Path.Combine(root, entry.Name.Replace('/', Path.DirectorySeparatorChar)));
            // Names were validated during the walk; this still confirms each resolved path stays
            // under the root.
            if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Caminho fora da instalação.");
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(output));
            stream.Position = entry.Offset;
            // CreateNew throws if the file already exists instead of overwriting it.
            using (FileStream file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                long remaining = entry.Size;
                while (remaining != 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Chunks are at most 1 MiB; a zero read means the image ended before the
                    // entry's recorded size.
                    int request = (int)Math.Min(remaining, buffer.Length), done = stream.Read(buffer, 0, request);
                    if (done == 0) throw new EndOfStreamException("ISO interrompida durante a extração.");
                    file.Write(buffer, 0, done);
                    remaining -= done;
                    extracted += done;
                    // Reports cumulative bytes across all files against TotalBytes after every
                    // chunk, along with the current entry name.
                    if (progress != null) progress(extracted, TotalBytes, entry.Name);
                }
                // Flush(true) asks the OS to write the file's data to disk before the next entry
                // starts.
                file.Flush(true);
            }
        }
    }

    public void Dispose() { stream.Dispose(); }
}

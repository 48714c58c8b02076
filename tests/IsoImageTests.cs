/*
 * Builds small XDVDFS images with TestImage and checks that IsoImage lists their files and refuses
 * unsupported or malformed ones. Game lays out a valid root table, a data subfolder and two empty
 * folders. The theory changes one entry or signature per case and expects a specific
 * InvalidDataException from the constructor alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace CosmicRecompi.Tests;

public class IsoImageTests
{
    /// <summary>
    /// 64 bytes valued 0 to 63; its SHA-256 must appear in the refusal message.
    /// </summary>
    private static readonly byte[] Xex = Enumerable.Range(0, 0x40).Select(i => (byte)i).ToArray();

    // default.xex in sector 35 and data/level.bin (100 bytes) in sector 36; the data folder's table
    // is in sector 34. The empty folders a and b both have sector 0 and size 0.
    private static string Game(string rootName = "default.xex")
    {
        byte[] data = TestImage.Entry(0, 0, 36, 100, false, "level.bin");
        // The second argument is the next entry's offset in 4-byte units: 7, 12 and 16 put entries
        // at 28, 48 and 64 bytes, and b's 0 ends the chain.
        byte[] root = TestImage.Join(TestImage.Entry(0, 7, 35, (uint)Xex.Length, false, rootName), TestImage.Entry(0, 12, 34, (uint)data.Length, true, "data"),
            TestImage.Entry(0, 16, 0, 0, true, "a"), TestImage.Entry(0, 0, 0, 0, true, "b"));
        return TestImage.Write(root, true, true, (34, data), (35, Xex), (36, new byte[100]));
    }

    [Fact]
    public void ImportListsTheImageAndRefusesAnUnsupportedEdition()
    {
        string destination = Path.Combine(Path.GetTempPath(), "cosmic-" + Guid.NewGuid().ToString("N"));
        using var iso = new IsoImage(Game());
        // Only files are listed, with folder paths joined by "/"; the empty folders add nothing,
        // so the total is 64 + 100 = 164.
        Assert.Equal(new[] { "default.xex:64", "data/level.bin:100" }, iso.Files.Select(f => f.Name + ":" + f.Size));
        Assert.Equal(164, iso.TotalBytes);
        string digest;
        using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(Xex)).Replace("-", "").ToLowerInvariant();
        // This default.xex does not match the supported edition, so extraction is refused.
        var refused = Assert.Throws<InvalidDataException>(() => iso.ExtractFresh(destination, CancellationToken.None, null));
        Assert.Equal("Esta edição do jogo ainda não é suportada por esta build. SHA-256 do default.xex: " + digest, refused.Message);
        // The refusal happens before the destination folder is created.
        Assert.False(Directory.Exists(destination));
    }

    [Theory]
    [InlineData("no signature", "A ISO não contém uma partição Xbox reconhecida.")]
    [InlineData("no end signature", "Assinatura final XDVDFS inválida.")]
    [InlineData("no default.xex", "default.xex não encontrado na raiz da ISO.")]
    [InlineData("reserved name", "Nome de dispositivo Windows não permitido na ISO.")]
    [InlineData("invalid name", "Nome de arquivo inválido na ISO.")]
    [InlineData("folder loops to root", "Diretório cíclico ou excessivo na ISO.")]
    [InlineData("entry links to itself", "Árvore de arquivos inválida na ISO.")]
    [InlineData("file past the end", "Arquivo fora dos limites da ISO.")]
    public void MalformedImagesAreRefused(string fault, string message)
    {
        byte[] xex = TestImage.Entry(0, 0, 35, 0x40, false, "default.xex");
        // default.xex, then a second entry 28 bytes (7 units) on.
        string Beside(byte[] second) => TestImage.Write(TestImage.Join(TestImage.Entry(0, 7, 35, 0x40, false, "default.xex"), second));
        string path = fault switch
        {
            "no signature" => TestImage.Write(xex, signature: false),
            "no end signature" => TestImage.Write(xex, endSignature: false),
            "no default.xex" => Game("default.bin"),
            "reserved name" => Beside(TestImage.Entry(0, 0, 35, 1, false, "nul.txt")),
            "invalid name" => Beside(TestImage.Entry(0, 0, 35, 1, false, "bad.")),
            "folder loops to root" => Beside(TestImage.Entry(0, 0, TestImage.RootSector, 48, true, "data")),
            "entry links to itself" => Beside(TestImage.Entry(7, 0, 35, 1, false, "a.bin")),
            _ => TestImage.Write(TestImage.Entry(0, 0, 35, 0x10000, false, "default.xex")),
        };
        // Opening must fail; Dispose only matters if the constructor unexpectedly succeeds.
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => new IsoImage(path).Dispose()).Message);
    }
}

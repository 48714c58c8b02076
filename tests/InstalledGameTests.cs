/*
 * Tests InstalledGame's start checks, import completion and runtime manifest checks against
 * throwaway roots. Each test gets its own temp folder. Root fills that folder with a copy of the
 * stub runtime from the test output directory, and Dispose clears the drive variable and deletes
 * the folder. Each test sets the process-wide drive variable before calling Start, so the drive
 * check passes or fails on purpose.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CosmicRecompi.Tests;

// These tests set COSMIC_RECOMPI_DRIVE for the whole process, so they stay in one class and run
// one after another.
public class InstalledGameTests : IDisposable
{
    /// <summary>
    /// Test output directory, where the build placed the stub runtime; RuntimeManifestRules expects
    /// this untouched copy to verify.
    /// </summary>
    private static readonly string Shipped = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit creates a new instance per test, so every test gets a distinct, initially absent
    /// folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "cosmic-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Cleared so a value set here cannot leak into the next test of this class.
        Environment.SetEnvironmentVariable("COSMIC_RECOMPI_DRIVE", null);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    // A root holding a copy of the stub runtime that the build put beside the tests.
    private string Root()
    {
        Directory.CreateDirectory(Path.Combine(folder, "runtime"));
        foreach (string file in Directory.GetFiles(Path.Combine(Shipped, "runtime")))
            File.Copy(file, Path.Combine(folder, "runtime", Path.GetFileName(file)));
        return folder;
    }

    [Fact]
    public void StartRefusesOffTheDriveBeforeAnythingElse()
    {
        // Root is never called, so the folder does not exist; the drive refusal must still come
        // first, ahead of any import check.
        Environment.SetEnvironmentVariable("COSMIC_RECOMPI_DRIVE", null);
        Assert.Equal("Esta distribuição deve permanecer no disco D:.", Assert.Throws<IOException>(() => InstalledGame.Start(folder, false)).Message);
    }

    [Fact]
    public void PlayNeedsAnImportAndTheSupportedExecutable()
    {
        // With "/" the drive check passes, so the failures below come from the import and
        // executable checks.
        Environment.SetEnvironmentVariable("COSMIC_RECOMPI_DRIVE", "/");
        string root = Root();
        Assert.Equal("Prepare sua ISO antes de iniciar o jogo.", Assert.Throws<IOException>(() => InstalledGame.Start(root, false)).Message);
        // After this, Ready is true and the user, cache, metadata and logs folders exist, as
        // asserted below.
        InstalledGame.CompleteImport(root);
        Directory.CreateDirectory(Path.Combine(root, "installation", "game"));
        // Arbitrary contents, so Start gets past the import check and fails the edition check.
        File.WriteAllText(Path.Combine(root, "installation", "game", "default.xex"), "not the supported edition");
        Assert.True(InstalledGame.Ready(root));
        Assert.All(new[] { "user", "cache", "metadata", "logs" }, name => Assert.True(Directory.Exists(Path.Combine(root, "installation", name))));
        Assert.Equal("O executável Xbox importado não corresponde à edição suportada.", Assert.Throws<IOException>(() => InstalledGame.Start(root, false)).Message);
    }

    [Fact]
    public void RuntimeManifestRules()
    {
        InstalledGame.VerifyRuntime(Shipped);
        string root = Root(), manifest = Path.Combine(root, "runtime", "SHA256SUMS.txt");
        string[] lines = File.ReadAllLines(manifest);
        // Rewrites the manifest with the given lines and expects VerifyRuntime to throw T with
        // exactly this message; the original lines are restored afterwards.
        void Refused<T>(string message, params string[] content) where T : Exception
        {
            File.WriteAllLines(manifest, content);
            Assert.Equal(message, Assert.Throws<T>(() => InstalledGame.VerifyRuntime(root)).Message);
        }
        Refused<IOException>("O manifesto não contém os componentes obrigatórios.", lines.Take(2).ToArray());
        // Dropping the first character of every line breaks the line format itself rather than any
        // one entry.
        Refused<InvalidDataException>("Manifesto do runtime inválido.", lines.Select(line => line.Substring(1)).ToArray());
        // Keeps the two-space separator but prefixes every listed name with runtime/, which must
        // be refused as a path.
        Refused<InvalidDataException>("Caminho inválido no manifesto.", lines.Select(line => line.Replace("  ", "  runtime/")).ToArray());
        File.WriteAllLines(manifest, lines);
        // Manifest restored, then one listed file gets extra bytes so its hash no longer matches;
        // the message names that file.
        File.AppendAllText(Path.Combine(root, "runtime", "rexruntime.dll"), "changed");
        Assert.Equal("Arquivo incompleto ou alterado: rexruntime.dll", Assert.Throws<IOException>(() => InstalledGame.VerifyRuntime(root)).Message);
    }
}

/*
 * Runs the built launcher under mono with --render-test and checks that the PNG it writes matches
 * the size of a Launcher window created in this process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace CosmicRecompi.Tests;

public class LauncherTests
{
    [Fact]
    public void RenderTestDrawsTheWindowToPng()
    {
        string directory = AppDomain.CurrentDomain.BaseDirectory, preview = Path.Combine(directory, "launcher-preview.png");
        // Removed first so a stale preview from an earlier run cannot satisfy the size check.
        File.Delete(preview);
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(directory, "CosmicRecompi.exe") + "\" --render-test") { UseShellExecute = false };
        // Set only for the child process, so the launcher's drive check passes.
        info.EnvironmentVariables["COSMIC_RECOMPI_DRIVE"] = "/";
        using (Process launcher = Process.Start(info))
        {
            // Fails if rendering takes longer than two minutes.
            Assert.True(launcher.WaitForExit(120000));
            Assert.Equal(0, launcher.ExitCode);
        }
        using var window = new Launcher();
        using var image = Image.FromFile(preview);
        Assert.Equal(window.Size, image.Size);
    }
}

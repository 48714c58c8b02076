/*
 * Checks, configures and launches an installed runtime that sits beside an imported game folder
 * under a root directory. Ready only tests that the marker, the imported executable and the
 * runtime executable exist. Start adds the content checks: the root must be on the expected drive,
 * every file listed in the runtime's manifest must hash to its listed value, and the imported
 * executable must match IsoImage's supported hash. Start then rewrites a config file, clears
 * inherited BEN10_ variables, sets its own and returns the started process. CompleteImport writes
 * the marker that Ready looks for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CosmicRecompi;

internal static class InstalledGame
{
    /// <summary>
    /// Imported game data, user data, cache, logs and config all live under root/installation,
    /// while the runtime binaries live in root/runtime.
    /// </summary>
    public static string Installation(string root) { return Path.Combine(root, "installation"); }
    /// <summary>
    /// The root that the distribution must stay on: D:\ unless COSMIC_RECOMPI_DRIVE names the root
    /// that stands for it where there are no drive letters. It is read at each check.
    /// </summary>
    public static string Drive() { return Environment.GetEnvironmentVariable("COSMIC_RECOMPI_DRIVE") ?? @"D:\"; }
    /// <summary>
    /// A cheap presence test that reads no file contents; installed.txt only appears once
    /// CompleteImport has run.
    /// </summary>
    public static bool Ready(string root)
    {
        return File.Exists(Path.Combine(Installation(root), "installed.txt"))
               && File.Exists(Path.Combine(Installation(root), "game", "default.xex"))
               && File.Exists(Path.Combine(root, "runtime", "ben10.exe"));
    }

    /// <summary>
    /// Each non-blank manifest line names one file in the runtime folder, and each named file must
    /// hash to its listed value.
    /// </summary>
    public static void VerifyRuntime(string root)
    {
        string runtime = Path.Combine(root, "runtime");
        string manifest = Path.Combine(runtime, "SHA256SUMS.txt");
        if (!File.Exists(manifest)) throw new IOException("Pacote incompleto: manifesto do runtime ausente. Extraia o ZIP inteiro antes de abrir o programa.");
        bool executable = false, graphics = false, nativeRuntime = false;
        foreach (string line in File.ReadAllLines(manifest))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Lines follow the sha256sum layout: 64 hex digits, two spaces, then the file name, so
            // the first double space must sit at index 64.
            int separator = line.IndexOf("  ", StringComparison.Ordinal);
            if (separator != 64) throw new InvalidDataException("Manifesto do runtime inválido.");
            string leaf = line.Substring(separator + 2);
            // A bare file name is required: any directory part, or a colon (drive or stream
            // syntax), is rejected, so every hashed file sits directly in the runtime folder.
            if (Path.GetFileName(leaf) != leaf || leaf.Contains(":")) throw new InvalidDataException("Caminho inválido no manifesto.");
            string file = Path.Combine(runtime, leaf);
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                // The hex digest has its dashes stripped and is compared case-insensitively, so
                // upper- or lowercase manifest digests both match.
                string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!digest.Equals(line.Substring(0, 64), StringComparison.OrdinalIgnoreCase)) throw new IOException("Arquivo incompleto ou alterado: " + leaf);
            }
            // The three flags only record that these names were listed, and so hashed; an absent
            // entry fails at the end even if the file exists on disk.
            executable |= leaf == "ben10.exe";
            graphics |= leaf == "rexgpu-xenos.dll";
            nativeRuntime |= leaf == "rexruntime.dll";
        }
        if (!executable || !graphics || !nativeRuntime) throw new IOException("O manifesto não contém os componentes obrigatórios.");
    }

    public static void VerifyImportedExecutable(string root)
    {
        string path = Path.Combine(Installation(root), "game", "default.xex");
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            // Lowercased because the supported-hash constant is lowercase and the comparison is
            // ordinal.
            string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (digest != IsoImage.SupportedXexSha256) throw new IOException("O executável Xbox importado não corresponde à edição suportada.");
        }
    }

    public static void CompleteImport(string root)
    {
        string install = Installation(root);
        Directory.CreateDirectory(Path.Combine(install, "user"));
        Directory.CreateDirectory(Path.Combine(install, "cache"));
        Directory.CreateDirectory(Path.Combine(install, "metadata"));
        Directory.CreateDirectory(Path.Combine(install, "logs"));
        // Written after the folders, so Ready only reports true once the layout exists; the second
        // line records the supported executable hash.
        File.WriteAllText(Path.Combine(install, "installed.txt"), "Cosmic Recompi test-0.1\r\n" + IsoImage.SupportedXexSha256 + "\r\n", new UTF8Encoding(false));
    }

    public static Process Start(string root, bool uncapped)
    {
        // The full path resolves relative roots before the drive root is compared with Drive(),
        // which is read again on each call.
        if (!Path.GetPathRoot(Path.GetFullPath(root)).Equals(Drive(), StringComparison.OrdinalIgnoreCase)) throw new IOException("Esta distribuição deve permanecer no disco D:.");
        if (!Ready(root)) throw new IOException("Prepare sua ISO antes de iniciar o jogo.");
        VerifyRuntime(root); VerifyImportedExecutable(root);
        string install = Installation(root);
        // Forward slashes and escaped quotes keep the path valid inside a TOML basic string, where
        // a backslash would start an escape sequence.
        string logPath = Path.Combine(install, "logs", "runtime.log").Replace('\\', '/');
        File.WriteAllText(Path.Combine(install, "runtime.toml"),
            "resolution = \"720p\"\nfullscreen = false\nmnk_mode = true\ninput_backend = \"sdl\"\n" +
            "gpu_allow_invalid_fetch_constants = true\n" +
            "log_level = \"info\"\nlog_file = \"" + logPath.Replace("\"", "\\\"") + "\"\n", new UTF8Encoding(false));
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "runtime", "ben10.exe"));
        info.UseShellExecute = false;
        info.WorkingDirectory = Path.Combine(root, "runtime");
        info.Arguments = "--gpu_plugin xenos --game_data_root \"" + Path.Combine(install, "game") + "\" --user_data_root \"" + Path.Combine(install, "user") + "\" --cache_root \"" + Path.Combine(install, "cache") + "\"";
        // Copying the parent's environment would pass on any BEN10_ settings, so all of them are
        // removed before the fixed set below is applied.
        foreach (System.Collections.DictionaryEntry item in Environment.GetEnvironmentVariables())
            if (((string)item.Key).StartsWith("BEN10_", StringComparison.OrdinalIgnoreCase)) info.EnvironmentVariables.Remove((string)item.Key);
        info.EnvironmentVariables["BEN10_PORTABLE_ROOT"] = install;
        info.EnvironmentVariables["BEN10_GRAPHICS_BACKEND"] = "d3d12";
        info.EnvironmentVariables["BEN10_RENDER_TARGET_PATH"] = "rtv";
        info.EnvironmentVariables["BEN10_RESOLUTION"] = "720p";
        info.EnvironmentVariables["BEN10_INTEL_NATIVE_STENCIL"] = "true";
        info.EnvironmentVariables["BEN10_INTEL_VIEWPORT"] = "true";
        info.EnvironmentVariables["BEN10_INTEL_STENCIL"] = "true";
        // Each name in this list becomes a BEN10_-prefixed variable set to 1.
        foreach (string optimization in new string[] { "RTV_INITIAL_DEPTH_ZERO", "RTV_UNSIGNED_TEXTURES", "RTV_ZERO_LOD", "REUSE_UPLOADS", "DIRECT_RESOLVE", "ESTIMATE_DRAW_EXTENT", "IDLE_NOTIFICATION_PACING" })
            info.EnvironmentVariables["BEN10_" + optimization] = "1";
        // When uncapped is true no pacing variable is set at all, rather than a different rate.
        if (!uncapped) info.EnvironmentVariables["BEN10_FRAME_PACING_HZ"] = "30";
        // TEMP and TMP point the child at a temp folder inside the installation, created here if
        // it is missing.
        string temporary = Path.Combine(install, "temp");
        Directory.CreateDirectory(temporary);
        info.EnvironmentVariables["TEMP"] = temporary;
        info.EnvironmentVariables["TMP"] = temporary;
        return Process.Start(info);
    }
}

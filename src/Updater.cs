/*
 * Keeps the app current in two stages. A timer periodically fetches version.json from the base
 * URL, and when the listed version is newer than the assembly's, it downloads the named zip,
 * checks its SHA-256 and extracts the first .exe entry to a fixed pending path. That pending
 * executable is the state shared by both stages: while it exists, no new check runs.
 * TryApplyPendingUpdate uses it by starting a hidden batch script that waits for this process to
 * exit, swaps the executables and relaunches the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace IxdaVia
{
    public static class Updater
    {
        /// <summary>
        /// The environment variable overrides the default. File names are appended by plain
        /// concatenation, so the value must end with a separator.
        /// </summary>
        private static readonly string BaseUrl =
            Environment.GetEnvironmentVariable("IXDAVIA_UPDATE_BASE") ?? "https://updates.example/downloads/";

        /// <summary>
        /// Falls back to 1.0.0 when the assembly carries no version.
        /// </summary>
        public static Version LocalVersion =>
            Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

        private static readonly string UpdateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AeroEye", "update");

        /// <summary>
        /// If this file exists, an update has been staged but not yet applied.
        /// </summary>
        private static readonly string PendingExe = Path.Combine(UpdateDir, "pending", "aeroeye-windows.exe");
        /// <summary>
        /// Holding the timer in a static field keeps it referenced for the life of the process.
        /// </summary>
        private static System.Threading.Timer? _timer;

        /// <summary>
        /// Returns true only once the script has been launched, and any exception yields false.
        /// </summary>
        public static bool TryApplyPendingUpdate()
        {
            try
            {
                if (!File.Exists(PendingExe)) return false;
                string? currentExe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(currentExe)) return false;

                Directory.CreateDirectory(UpdateDir);
                string batPath = Path.Combine(UpdateDir, "apply_update.bat");
                int selfPid = Environment.ProcessId;
                // tasklist filtered by PID and piped to find sets errorlevel 0 while the PID is
                // still listed, so the script sleeps one second and loops until this process is
                // gone. It then backs up the old exe to .bak, copies the pending one over it,
                // relaunches it, and deletes the script through its own path %~f0.
                string bat = string.Join("\r\n", new[] {
                    "@echo off",
                    ":wait",
                    $"tasklist /FI \"PID eq {selfPid}\" | find \"{selfPid}\" >nul",
                    "if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )",
                    $"copy /y \"{currentExe}\" \"{currentExe}.bak\" >nul",
                    $"copy /y \"{PendingExe}\" \"{currentExe}\" >nul",
                    "del \"" + PendingExe + "\" >nul 2>&1",
                    $"start \"\" /d \"{Path.GetDirectoryName(currentExe)}\" \"{currentExe}\"",
                    "del \"%~f0\" >nul 2>&1",
                    "exit",
                });
                File.WriteAllText(batPath, bat);
                // UseShellExecute false together with CreateNoWindow keeps the console hidden.
                Process.Start(new ProcessStartInfo
                {
                    FileName = batPath,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
                return true;
            }
            catch { return false; }
        }

        public static void ScheduleAutoCheck(App app)
        {
            // The first check runs 15 seconds after scheduling and then every 24 hours. The
            // returned task is discarded because TickAsync handles its own exceptions.
            _timer = new System.Threading.Timer(_ => _ = TickAsync(app), null,
                TimeSpan.FromSeconds(15), TimeSpan.FromHours(24));
        }

        private static async Task TickAsync(App app)
        {
            try
            {
                // Skips the check when there is no main window, or when its AutoUpdate setting is
                // not true.
                if (app.MainWindowInstance?.Settings.AutoUpdate != true) return;
                if (File.Exists(PendingExe)) return; // reiniciá primero
                await CheckAndDownloadAsync(app);
            }
            catch { /* silencioso */ }
        }

        private static async Task CheckAndDownloadAsync(App app)
        {
            // The 60-second timeout covers both the manifest and the zip download.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            string json = await http.GetStringAsync(BaseUrl + "version.json");
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            Version remote = new Version(root.GetProperty("version").GetString()!);
            if (remote <= LocalVersion) return;

            string file = root.GetProperty("file").GetString()!;
            // Lowercased to match the lowercased hex digest computed below.
            string expectedSha = root.GetProperty("sha256").GetString()!.ToLowerInvariant();

            Directory.CreateDirectory(UpdateDir);
            // Resolving to full paths and checking the prefix keeps the zip inside the update
            // folder. A name like "..\x.zip" resolves outside it, and the method returns.
            string updateRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(UpdateDir));
            string zipPath = Path.GetFullPath(Path.Combine(updateRoot, file));
            if (!zipPath.StartsWith(updateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;
            byte[] data = await http.GetByteArrayAsync(BaseUrl + file);
            await File.WriteAllBytesAsync(zipPath, data);
            string actualSha;
            using (FileStream fs = File.OpenRead(zipPath))
                actualSha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // On a hash mismatch the zip is deleted and nothing is staged.
            if (actualSha != expectedSha) { File.Delete(zipPath); return; }

            string pendingDir = Path.GetDirectoryName(PendingExe)!;
            // Clears leftovers so ExtractToFile, which does not overwrite, finds no existing file.
            if (Directory.Exists(pendingDir)) Directory.Delete(pendingDir, true);
            Directory.CreateDirectory(pendingDir);
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry? entry = null;
                // Takes the first entry in archive order whose leaf name ends in .exe, whatever
                // folder it sits in.
                foreach (ZipArchiveEntry e in zip.Entries)
                    if (e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { entry = e; break; }
                if (entry == null) { File.Delete(zipPath); return; }
                entry.ExtractToFile(PendingExe);
            }
            File.Delete(zipPath);

            // This runs after awaits, possibly off the UI thread, so the tray balloon is raised
            // through the dispatcher. Without a window it shows "AeroEye" with empty text.
            app.Dispatcher.Invoke(() =>
            {
                MainWindow? w = app.MainWindowInstance;
                app.ShowTrayBalloon(w?.Translate("updateReadyTitle") ?? "AeroEye",
                    w?.Translate("updateReadyText") ?? "");
            });
        }
    }
}

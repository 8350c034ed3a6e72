/*
 * Launches a browser-based game client. It reads optional key=value settings from config.ini
 * beside the executable, falling back to built-in defaults, and derives a bare server address; for
 * a non-local host it starts a WebSocketBridge first. It then searches three places for
 * palemoon.exe and two for a profile folder, deletes leftover lock and session files from the
 * profile, builds the game URL and starts the browser. When a bridge is running and reports
 * active, Main blocks until the browser exits and then stops the bridge, and each step is recorded
 * in launcher.log through Log.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ZenteLin.Client {
    static class Program {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);

        /// <summary>
        /// Stays empty until Main sets it, so Log calls made before that point write nothing.
        /// </summary>
        static string logFile = "";
        /// <summary>
        /// Appends one timestamped line per call and swallows any I/O failure, so logging can never
        /// abort the launch.
        /// </summary>
        static void Log(string msg) {
            try {
                if (!string.IsNullOrEmpty(logFile)) {
                    File.AppendAllText(logFile, $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}] {msg}\r\n");
                }
            } catch { }
        }

        [STAThread]
        static void Main(string[] args) {
            // The base directory anchors the config, log, runtime and profile lookups, so the
            // directory the launcher is started from does not matter.
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            logFile = Path.Combine(appDir, "launcher.log");
            
            // A single outer try turns any unhandled exception into a log entry plus an error
            // dialog instead of a crash.
            try {
                Log("==================================================");
                Log("dalsanex Online (The Empire of Eternity) Launcher v1.0.1");
                Log($"BaseDirectory: {appDir}");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string configPath = Path.Combine(appDir, "config.ini");
                // These defaults are used when config.ini is missing or lacks a key.
                string serverHost = "https://play.example";
                string webPort = "80";
                string gamePort = "8011";
                string zoneId = "1";
                string gameTitle = "dalsanex Online (The Empire of Eternity)";

                if (File.Exists(configPath)) {
                    Log($"Parsing config.ini: {configPath}");
                    foreach (var line in File.ReadAllLines(configPath)) {
                        string trimmed = line.Trim();
                        // Lines starting with ; or # and lines without '=' are skipped, and blank
                        // lines fall out through the '=' test.
                        if (trimmed.StartsWith(";") || trimmed.StartsWith("#") || !trimmed.Contains("=")) continue;
                        // Splitting into at most two parts keeps any later '=' in the value, so
                        // "GameTitle=A=B" gives key GameTitle and value "A=B". Unknown keys are
                        // ignored, and for a repeated key the last value wins.
                        string[] parts = trimmed.Split(new char[] { '=' }, 2);
                        string key = parts[0].Trim();
                        string val = parts[1].Trim();
                        if (key.Equals("ServerHost", StringComparison.OrdinalIgnoreCase)) serverHost = val;
                        else if (key.Equals("WebPort", StringComparison.OrdinalIgnoreCase)) webPort = val;
                        else if (key.Equals("GamePort", StringComparison.OrdinalIgnoreCase)) gamePort = val;
                        else if (key.Equals("ZoneId", StringComparison.OrdinalIgnoreCase)) zoneId = val;
                        else if (key.Equals("GameTitle", StringComparison.OrdinalIgnoreCase)) gameTitle = val;
                    }
                } else {
                    Log("config.ini not found, using default configuration");
                }

                string serverAddress = serverHost.Replace("https://", "").Replace("http://", "").TrimEnd('/');

                // Start WebSocket Bridge ONLY if serverAddress is not localhost (remote online setup)
                bool isLocalHost = serverAddress.Equals("127.0.0.1") || serverAddress.Equals("localhost", StringComparison.OrdinalIgnoreCase);
                WebSocketBridge bridge = null;
                int gamePortInt;
                // A non-numeric GamePort falls back to 8011 rather than failing.
                if (!int.TryParse(gamePort, out gamePortInt)) gamePortInt = 8011;
                
                if (!isLocalHost) {
                    // The bridge is given the Log method, so its messages land in the same log
                    // file.
                    bridge = new WebSocketBridge(gamePortInt, serverAddress, Log);
                    bridge.Start();
                } else {
                    Log("LocalHost mode detected. Native direct socket mode active.");
                }

                // Locate Pale Moon runtime
                string runtimePath = Path.Combine(appDir, "runtime", "palemoon.exe");
                Log($"Checking local runtimePath: {runtimePath} (Exists: {File.Exists(runtimePath)})");
                // Lookup order is the runtime beside the launcher, then a development tree two
                // levels up, then the default system install path. Each later check runs only if
                // the earlier ones found nothing.
                if (!File.Exists(runtimePath)) {
                    string devRuntime = Path.GetFullPath(Path.Combine(appDir, "..", "..", "YHZC_MicroClient", "runtime", "palemoon.exe"));
                    Log($"Checking dev runtimePath: {devRuntime} (Exists: {File.Exists(devRuntime)})");
                    if (File.Exists(devRuntime)) {
                        runtimePath = devRuntime;
                    }
                }
                if (!File.Exists(runtimePath)) {
                    string sysRuntime = @"C:\Program Files\Pale Moon\palemoon.exe";
                    Log($"Checking sys runtimePath: {sysRuntime} (Exists: {File.Exists(sysRuntime)})");
                    if (File.Exists(sysRuntime)) {
                        runtimePath = sysRuntime;
                    }
                }

                if (!File.Exists(runtimePath)) {
                    Log("ERROR: runtime/palemoon.exe not found anywhere!");
                    MessageBox.Show("ไม่พบไฟล์แกนหลักไมโครไคลเอนต์ (runtime/palemoon.exe)!\n\nกรุณาตรวจสอบว่าได้ทำการแตกไฟล์ ZIP ทั้งหมดเรียบร้อยแล้ว หรือดาวน์โหลดตัวเกมเวอร์ชันสมบูรณ์จาก:\nhttps://" + serverAddress + "/download/", gameTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Stops the bridge before returning, so it does not outlive a launch that
                    // cannot proceed.
                    if (bridge != null) bridge.Stop();
                    return;
                }

                // Clean profile and stale locks
                string profilePath = Path.Combine(appDir, "profile");
                Log($"Checking local profilePath: {profilePath} (Exists: {Directory.Exists(profilePath)})");
                // Uses the same local-then-development fallback as the runtime. If neither folder
                // exists, the browser is started without -profile and no cleanup runs.
                if (!Directory.Exists(profilePath)) {
                    string devProfile = Path.GetFullPath(Path.Combine(appDir, "..", "..", "YHZC_MicroClient", "profile"));
                    Log($"Checking dev profilePath: {devProfile} (Exists: {Directory.Exists(devProfile)})");
                    if (Directory.Exists(devProfile)) {
                        profilePath = devProfile;
                    }
                }
                
                if (Directory.Exists(profilePath)) {
                    try {
                        // Removes lock and session-restore files left by an earlier run, so the
                        // browser opens the profile without resuming an old session.
                        string parentLock = Path.Combine(profilePath, "parent.lock");
                        if (File.Exists(parentLock)) {
                            File.Delete(parentLock);
                            Log("Cleaned parent.lock");
                        }
                        string sessionCp = Path.Combine(profilePath, "sessionCheckpoints.json");
                        if (File.Exists(sessionCp)) {
                            File.Delete(sessionCp);
                            Log("Cleaned sessionCheckpoints.json");
                        }
                        foreach (var sessionStore in Directory.GetFiles(profilePath, "sessionstore*")) {
                            try {
                                // Each sessionstore file is deleted in its own try, so one locked
                                // file does not stop the rest. A failure on parent.lock or the
                                // checkpoint file ends cleanup and is only logged.
                                File.Delete(sessionStore);
                                Log($"Cleaned {Path.GetFileName(sessionStore)}");
                            } catch { }
                        }
                    } catch (Exception ex) {
                        Log($"Lock cleanup note: {ex.Message}");
                    }
                }

                // Determine game URL
                string gameUrl;
                if (webPort == "80" || webPort == "443" || serverHost.Contains("online")) {
                    gameUrl = $"https://{serverAddress}/client/game.php?s={zoneId}";
                } else {
                    gameUrl = $"http://{serverAddress}:{webPort}/client/game.php?s={zoneId}";
                }
                Log($"Target Game URL: {gameUrl}");

                // Launch Pale Moon
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = runtimePath;
                
                if (Directory.Exists(profilePath)) {
                    // -no-remote keeps the new process from handing the URL to an already running
                    // browser instance. The profile path and URL are quoted so spaces survive.
                    psi.Arguments = $"-no-remote -profile \"{profilePath}\" \"{gameUrl}\"";
                } else {
                    psi.Arguments = $"-no-remote \"{gameUrl}\"";
                }
                
                // Runs the browser from its own folder rather than from the launcher's folder.
                psi.WorkingDirectory = Path.GetDirectoryName(runtimePath);
                psi.UseShellExecute = true;

                Log($"Starting Process: {psi.FileName} {psi.Arguments}");

                // With UseShellExecute true, Process.Start can return null when no new process is
                // created. That case is logged and the bridge is stopped.
                Process p = Process.Start(psi);
                if (p != null) {
                    Log($"Client process started successfully with PID: {p.Id}");
                    try {
                        // Raising the priority can fail for lack of rights, and that failure is
                        // ignored.
                        p.PriorityClass = ProcessPriorityClass.High;
                    } catch { }
                    
                    // Keep bridging alive while game is actively running
                    if (bridge != null && bridge.IsActive) {
                        Log("WebSocket Bridge active. Keeping launcher background watchdog alive...");
                        // Blocking here keeps the launcher process, and with it the bridge, alive
                        // exactly as long as the browser. Without an active bridge, Main returns
                        // right after the launch.
                        p.WaitForExit(); // keep modules active until game closed
                        Log("Game window closed by user. Terminating WebSocket bridge.");
                        bridge.Stop();
                    }
                } else {
                    Log("Process.Start returned null!");
                    if (bridge != null) bridge.Stop();
                }

                Log("Launcher finished successfully.");
            } catch (Exception ex) {
                Log($"CRITICAL ERROR: {ex}");
                // The dialog shows only the exception message, while the full exception with its
                // stack trace goes to the log just above.
                MessageBox.Show("เกิดข้อผิดพลาดในการเปิดตัวเกม:\n" + ex.Message + "\n\nกรุณาตรวจสอบว่ามีโปรแกรม Pale Moon เปิดค้างอยู่หรือไม่", "dalsanex Online (The Empire of Eternity)", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

/*
 * Builds throwaway installs and tests how the launcher reads config.ini, cleans the profile, finds
 * the runtime and builds the browser's arguments and game URL. Install copies Launcher.exe into
 * Root/dev/my game and, unless told not to, a runtime with palemoon.exe and a profile directory.
 * Start writes config.ini, or leaves it absent for null, then runs Launcher.exe under mono with
 * redirected input and output, setting GAME_PORT when given. Run feeds the browser its lines,
 * closes input and returns the nonempty output lines. Tests run one at a time, so runs that fall
 * back to port 8011 do not compete for it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenteLin.Client.Tests;

/// <summary>A temporary install: Launcher.exe in Root/dev/my game, the stand-in browser as palemoon.exe in runtimeDir/runtime.</summary>
sealed class Install : IDisposable {
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "launcher " + Guid.NewGuid().ToString("N"));
    public string Dir => Path.Combine(Root, "dev", "my game");
    /// <summary>
    /// Reads the file on every access, so it shows the log as it is now; it throws while the file
    /// does not exist yet.
    /// </summary>
    public string Log => File.ReadAllText(Path.Combine(Dir, "launcher.log"));

    /// <summary>
    /// runtimeDir is relative to Root. The default puts runtime and profile beside Launcher.exe,
    /// null creates no browser at all, and "YHZC_MicroClient" puts them at Root/YHZC_MicroClient.
    /// </summary>
    public Install(string? runtimeDir = "dev/my game") {
        Directory.CreateDirectory(Dir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Launcher.exe"), Path.Combine(Dir, "Launcher.exe"));
        if (runtimeDir == null) return;
        Directory.CreateDirectory(Path.Combine(Root, runtimeDir, "runtime"));
        Directory.CreateDirectory(Path.Combine(Root, runtimeDir, "profile"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "palemoon.exe"), Path.Combine(Root, runtimeDir, "runtime", "palemoon.exe"));
    }

    public Process Start(string? config, int? gamePort = null) {
        if (config != null) File.WriteAllText(Path.Combine(Dir, "config.ini"), config);
        var psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Dir, "Launcher.exe"));
        if (gamePort != null) psi.Environment["GAME_PORT"] = gamePort.ToString();
        return Process.Start(psi)!;
    }

    /// <summary>Runs the launcher with the given lines for the stand-in browser; returns what the browser printed.</summary>
    public string[] Run(string? config, int? gamePort = null, params string[] input) {
        using var p = Start(config, gamePort);
        foreach (var line in input) p.StandardInput.WriteLine(line);
        p.StandardInput.Close();
        // Reading output asynchronously before waiting keeps a full pipe from blocking the
        // processes while the test waits for exit.
        var output = p.StandardOutput.ReadToEndAsync();
        // The output stream ends only once the launcher and the browser have both closed it, so
        // both must finish within the 60 s limits.
        Assert.True(output.Wait(60000) && p.WaitForExit(60000), "launcher or browser did not exit\n" + Log);
        // RemoveEmptyEntries drops the empty piece after the final newline.
        return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Binding port 0 makes the system assign an unused port, and stopping releases it for the
    /// caller to use.
    /// </summary>
    public static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => Directory.Delete(Root, true);
}

public class LaunchTests {
    [Fact]
    public void StartsBrowserWithProfileAndGameUrlAfterCleaningStaleFiles() {
        using var install = new Install();
        string profile = Path.Combine(install.Dir, "profile");
        // All five start empty; the assertion at the end expects only prefs.js to survive.
        foreach (var name in new[] { "parent.lock", "sessionCheckpoints.json", "sessionstore.js", "sessionstore-backups", "prefs.js" })
            File.WriteAllText(Path.Combine(profile, name), "");

        var output = install.Run("ServerHost=localhost\nWebPort=8080\nZoneId=7\n");

        Assert.Equal($"\"-no-remote\" \"-profile\" \"{profile}\" \"http://localhost:8080/client/game.php?s=7\"", output.Single());
        Assert.Matches(@"(?m)^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] LocalHost mode detected", install.Log);
        Assert.Equal(new[] { "prefs.js" }, Directory.GetFiles(profile).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("ServerHost=localhost\nWebPort=443\n", "https://localhost/client/game.php?s=1")]
    [InlineData("ServerHost=http://online.localhost\nWebPort=8080\n", "https://online.localhost/client/game.php?s=1")]
    public void HttpsWithoutPortForPort443OrOnlineHost(string config, string url) {
        using var install = new Install();
        Assert.EndsWith($" \"{url}\"", install.Run(config + "GamePort=" + Install.FreePort()).Single());
    }

    [Fact]
    public void DefaultsWithoutConfigIni() {
        using var install = new Install();
        var output = install.Run(null);
        Assert.EndsWith(" \"https://play.example/client/game.php?s=1\"", output.Single());
        Assert.Contains("config.ini not found, using default configuration", install.Log);
        Assert.Contains("WebSocketBridge listening on 127.0.0.1:8011 -> wss://ws.play.example/", install.Log);
    }

    [Fact]
    public void SkipsCommentsLinesWithoutEqualsAndUnknownKeys() {
        using var install = new Install();
        // Lines starting with ; or #, the section header and the unknown key must be ignored.
        // Spaces around = are trimmed, and only the first = splits, so ZoneId is "a=b".
        var output = install.Run("; ServerHost=wrong\n# ZoneId=9\n[Client]\nUnknown=1\nServerHost = localhost\nWebPort=8080\nZoneId=a=b\n");
        Assert.EndsWith(" \"http://localhost:8080/client/game.php?s=a=b\"", output.Single());
    }

    [Fact]
    public void UsesDevTreeRuntimeAndProfileWhenNoneBesideExe() {
        // Nothing exists beside Launcher.exe, so both the profile and palemoon.exe must come from
        // Root/YHZC_MicroClient.
        using var install = new Install("YHZC_MicroClient");
        var output = install.Run("ServerHost=localhost\n");
        string dev = Path.Combine(install.Root, "YHZC_MicroClient");
        Assert.StartsWith($"\"-no-remote\" \"-profile\" \"{dev}/profile\"", output.Single());
        Assert.Contains($"Starting Process: {dev}/runtime/palemoon.exe", install.Log);
    }

    [Fact]
    public void NoBrowserAnywhereLogsErrorAndStartsNothing() {
        using var install = new Install(null);
        using var p = install.Start("ServerHost=localhost\n");
        // The error dialog waits for the player, so the launcher is ended once the error is logged.
        for (int i = 0; i < 300 && !(File.Exists(Path.Combine(install.Dir, "launcher.log")) && install.Log.Contains("ERROR: runtime/palemoon.exe not found anywhere!")); i++)
            Thread.Sleep(100);
        p.Kill();
        Assert.Contains("ERROR: runtime/palemoon.exe not found anywhere!", install.Log);
        Assert.DoesNotContain("Starting Process", install.Log);
    }
}

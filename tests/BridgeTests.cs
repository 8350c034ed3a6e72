using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZenteLin.Client.Tests;

/// <summary>The stand-in game server on 127.0.0.2 with its certificate trusted by mono.</summary>
public sealed class GameServer : IDisposable {
    public int Port { get; } = Install.FreePort();
    readonly Process server;

    public GameServer() {
        // The port in the file name keeps servers started for different runs from sharing one PEM
        // file.
        string pem = Path.Combine(Path.GetTempPath(), $"gameserver-{Port}.pem");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "gameserver.dll"), "127.0.0.2", Port.ToString(), pem })
            psi.ArgumentList.Add(arg);
        server = Process.Start(psi)!;
        // gameserver.dll writes its PEM before it starts listening, so reading this line
        // guarantees the file exists for cert-sync.
        Assert.StartsWith("Listening on", server.StandardOutput.ReadLine());
        // cert-sync --user adds the certificate to the current user's Mono store; an exit code
        // other than 0 fails the fixture.
        using var sync = Process.Start("cert-sync", new[] { "--user", pem });
        sync.WaitForExit();
        Assert.Equal(0, sync.ExitCode);
    }

    public void Dispose() => server.Kill();
}

public class BridgeTests : IClassFixture<GameServer> {
    readonly GameServer server;
    public BridgeTests(GameServer server) => this.server = server;

    [Fact]
    public void RelaysGameLinesThroughServerUntilBrowserExits() {
        using var install = new Install();
        int gamePort = Install.FreePort();
        var output = install.Run($"ServerHost=https://127.0.0.2:{server.Port}\nGamePort={gamePort}\n", gamePort, "hello", "world");

        // Skip(1) drops the quoted argument line the browser prints first; the server echoes each
        // line unchanged, so the rest must be exactly hello, world.
        Assert.True(new[] { "hello", "world" }.SequenceEqual(output.Skip(1)), install.Log);
        string log = install.Log;
        int failed = log.IndexOf($"Failed connecting to wss://ws.127.0.0.2:{server.Port}/");
        int connected = log.IndexOf($"WebSocket connected successfully to wss://127.0.0.2:{server.Port}/game-ws");
        int closed = log.IndexOf("Game window closed by user. Terminating WebSocket bridge.");
        int stopped = log.IndexOf("WebSocketBridge stopped.");
        // IndexOf gives -1 for a missing entry, which breaks the chain: the ws. host must fail
        // first, then the plain address with /game-ws connects, then the browser's exit closes the
        // bridge, then it stops.
        Assert.True(failed >= 0 && failed < connected && connected < closed && closed < stopped, log);
    }

    [Fact]
    public void ClosesGameConnectionWhenNoServerListens() {
        using var install = new Install();
        int gamePort = Install.FreePort();
        // A freshly freed port has nothing listening, so the browser's one line gets no reply and
        // it prints "connection closed" last.
        var output = install.Run($"ServerHost=https://127.0.0.2:{Install.FreePort()}\nGamePort={gamePort}\n", gamePort, "hello");

        Assert.Equal("connection closed", output.Last());
        Assert.Contains("ERROR: Could not establish WebSocket bridge connection to server.", install.Log);
    }

    [Fact]
    public void TakenGamePortLeavesBridgeOffAndLauncherExitsAtOnce() {
        using var install = new Install();
        // Port 0 lets the system pick a port; the listener stays open until finally, so GamePort
        // is taken for the whole run.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        using var p = install.Start($"ServerHost=https://127.0.0.2:{server.Port}\nGamePort={((IPEndPoint)taken.LocalEndpoint).Port}\n");
        try {
            // The browser's input stays open, so it runs on while the launcher exits.
            Assert.True(p.WaitForExit(30000), "launcher waited for the browser");
            Assert.Contains("already in use", install.Log);
            Assert.Contains("Launcher finished successfully.", install.Log);
        } finally {
            // Closing input makes the browser's ReadLine return null so it exits, and reading
            // output to the end waits for that.
            p.StandardInput.Close();
            p.StandardOutput.ReadToEnd();
            taken.Stop();
        }
    }

    [Fact]
    public void GamePortThatIsNotANumberGivesBridgeOnDefaultPort() {
        using var install = new Install();
        // "80a" does not parse as a port, so the log must show 8011; no input lines means the
        // browser exits without connecting.
        install.Run($"ServerHost=https://127.0.0.2:{server.Port}\nGamePort=80a\n");
        Assert.Contains($"WebSocketBridge listening on 127.0.0.1:8011 -> wss://ws.127.0.0.2:{server.Port}/", install.Log);
    }
}

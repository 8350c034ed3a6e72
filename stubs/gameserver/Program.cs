// Stand-in for the game's WebSocket server, a host that is not rebuilt. Usage:
//   dotnet gameserver.dll <loopback address> <port> <file for the certificate's PEM>
// It makes a self-signed certificate for the address at start and writes its PEM to the file,
// listens with TLS, accepts a WebSocket on any path, prints each message and sends it back.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

string host = args[0];
var address = IPAddress.Parse(host);
int port = int.Parse(args[1]);

// A subject of its own each start: cert-sync files certificates by subject in Mono's store, and one
// with the subject of an earlier one removes both from it.
var request = new CertificateRequest($"CN={host}, OU={Guid.NewGuid()}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
// Mono's TLS wants a DNS entry with the address's text beside the IP entry.
names.AddDnsName(host);
names.AddIpAddress(address);
request.CertificateExtensions.Add(names.Build());
var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
File.WriteAllText(args[2], cert.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o => o.Listen(address, port, l => l.UseHttps(cert)));
var app = builder.Build();
app.UseWebSockets();
app.Run(async context => {
    if (!context.WebSockets.IsWebSocketRequest) {
        context.Response.StatusCode = 400;
        return;
    }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[8192];
    while (true) {
        var message = new MemoryStream();
        WebSocketReceiveResult result;
        do {
            result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close) break;
        Console.WriteLine("Received on " + context.Request.Path + ": " + Encoding.UTF8.GetString(message.ToArray()).TrimEnd('\n'));
        await ws.SendAsync(message.ToArray(), result.MessageType, true, CancellationToken.None);
    }
});
await app.StartAsync();
Console.WriteLine($"Listening on wss://{host}:{port}/");
await app.WaitForShutdownAsync();

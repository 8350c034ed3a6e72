// Stand-in for the Pale Moon browser that the launcher starts from runtime/palemoon.exe; it is a host
// program and is not rebuilt. It prints the arguments it was started with, each in quotes, then does
// what the game page's Flash client does: each line of standard input goes over one TCP connection to
// 127.0.0.1:GAME_PORT (default 8011) and the reply is printed. It exits at the end of its input.
using System;
using System.IO;
using System.Net.Sockets;

namespace ZenteLin.Client.Stubs {
    static class Program {
        static void Main(string[] args) {
            Console.WriteLine("\"" + string.Join("\" \"", args) + "\"");
            Console.Out.Flush();
            int port = int.Parse(Environment.GetEnvironmentVariable("GAME_PORT") ?? "8011");
            TcpClient client = null;
            StreamReader reader = null;
            StreamWriter writer = null;
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (client == null) {
                    client = new TcpClient("127.0.0.1", port);
                    reader = new StreamReader(client.GetStream());
                    writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                }
                writer.WriteLine(line);
                string reply = reader.ReadLine();
                Console.WriteLine(reply ?? "connection closed");
                Console.Out.Flush();
                if (reply == null) break;
            }
            if (client != null) client.Close();
        }
    }
}

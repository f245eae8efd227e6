// Stand-in for the Kairos Online host, not its code: the file host over HTTP and the game server's UDP answer, on 127.0.0.1.
// It serves a folder: GameFiles/<path> is that file, and GameFiles/manifest_<OS>.json is computed from GameFiles/Kairos_Online_<OS>/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class GameHost : IDisposable
{
    readonly string folder;
    readonly HttpListener http = new HttpListener();
    readonly UdpClient udp;

    public readonly string baseUrl;
    public readonly int udpPort;

    // A port of 0 takes a free one.
    public GameHost(string folder, int httpPort = 0, int udpPort = 0)
    {
        this.folder = folder;
        if (httpPort == 0)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        baseUrl = "http://127.0.0.1:" + httpPort + "/";
        http.Prefixes.Add(baseUrl);
        http.Start();
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        this.udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        _ = ServeFiles();
        _ = AnswerPings();
    }

    async Task ServeFiles()
    {
        while (true)
        {
            HttpListenerContext context = await http.GetContextAsync();
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            byte[] body = path == "" ? Array.Empty<byte>() : Read(path);
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            context.Response.Close();
        }
    }

    byte[] Read(string path)
    {
        if (path.StartsWith("GameFiles/manifest_") && path.EndsWith(".json"))
        {
            string tree = Path.Combine(folder, "GameFiles", "Kairos_Online_" + path["GameFiles/manifest_".Length..^".json".Length]);
            if (!Directory.Exists(tree))
                return null;
            return JsonSerializer.SerializeToUtf8Bytes(Directory.GetFiles(tree, "*", SearchOption.AllDirectories).ToDictionary(
                file => Path.GetRelativePath(tree, file).Replace('\\', '/'),
                file => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))));
        }
        string served = Path.Combine(folder, path);
        return path.StartsWith("GameFiles/") && File.Exists(served) ? File.ReadAllBytes(served) : null;
    }

    async Task AnswerPings()
    {
        while (true)
        {
            UdpReceiveResult datagram = await udp.ReceiveAsync();
            await udp.SendAsync(Encoding.ASCII.GetBytes("pong"), datagram.RemoteEndPoint);
        }
    }

    public void Dispose()
    {
        http.Close();
        udp.Close();
    }
}

/*
 * Serves in-memory files over HTTP on the loopback address so tests can read a feed without a
 * network. The constructor binds the listener to Address and starts a background loop that answers
 * one request at a time; tests fill Files, keyed by absolute path such as
 * "/macos/releases.osx.json", and may set Gzip, both of which the loop reads on every request.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace Jalronor.Sdk.Desktop.Velopack.Tests;

/// <summary>
/// A static feed served by <see cref="HttpListener"/> on 127.0.0.1, at a free port; paths under
/// /moved/ redirect to the same path at the root.
/// </summary>
internal sealed class FeedServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Files { get; } = [];
    /// <summary>
    /// The port is chosen by FreePort when the instance is created; the trailing '/' is needed
    /// because HttpListener prefixes must end in one.
    /// </summary>
    public Uri Address { get; } = new($"http://127.0.0.1:{FreePort()}/");

    /// <summary>
    /// Sends every file gzip-compressed, whatever the client accepts.
    /// </summary>
    public bool Gzip { get; set; }

    public FeedServer()
    {
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        // The loop runs unawaited and ends when Dispose closes the listener.
        _ = ServeAsync();
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port; disposing the socket releases it for the
        // listener.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            var response = context.Response;
            // For example, "/moved/macos/releases.osx.json" is cut to "macos/releases.osx.json"
            // and resolved against Address, so the redirect points to the same file at the root.
            if (path.StartsWith("/moved/"))
                response.Redirect(new Uri(Address, path["/moved/".Length..]).ToString());
            else if (Files.TryGetValue(path, out var body))
            {
                if (Gzip)
                {
                    using var compressed = new MemoryStream();
                    // The GZipStream is disposed before ToArray so its final block is written into
                    // the buffer.
                    using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
                        gzip.Write(body);
                    body = compressed.ToArray();
                    response.AddHeader("Content-Encoding", "gzip");
                }
                await response.OutputStream.WriteAsync(body);
            }
            else
                response.StatusCode = 404;
            // Closing sends the response, including a redirect or a 404 with an empty body.
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

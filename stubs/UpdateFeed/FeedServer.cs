// Stand-in for the Lorrotia update server, which cannot be had here (no URL in the code; LORROTIA_UPDATE_URL
// names the feed). It serves one folder as static files on 127.0.0.1: the manifest JSON
// ({"version","url","sha256"}) and the zipped .app it names. Tests start it in-process on a free port.
using System.Net;
using System.Net.Sockets;

namespace Lorrotia.Stubs.UpdateFeed;

/// <summary>Serves the files of one folder over HTTP on 127.0.0.1 until disposed.</summary>
public sealed class FeedServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    /// <summary>Where the folder is served, e.g. <c>http://127.0.0.1:5123/</c>.</summary>
    public string BaseUrl { get; }

    /// <summary>Starts serving <paramref name="folder"/>; port 0 takes a free one.</summary>
    public FeedServer(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; } // stopped

            using var response = context.Response;
            var path = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'))));
            if (!path.StartsWith(_folder + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
            await using var file = File.OpenRead(path);
            response.ContentLength64 = file.Length;
            try { await file.CopyToAsync(response.OutputStream); }
            catch (HttpListenerException) { } // the client went away
        }
    }

    public void Dispose() => _listener.Close();
}

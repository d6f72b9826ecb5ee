/*
 * Test helpers: an in-process HTTP server for download tests and a synchronous progress recorder.
 * It also holds setup that puts the repository's stub executables first on PATH with a fresh
 * PNPUTIL_STORE, and that writes minimal INF driver folders for them.
 */
using System.Net;
using System.Net.Sockets;

namespace BrivaVio.Tests;

/// <summary>Serves one file at one path on 127.0.0.1; any other path gets 404.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; }

    public LocalServer(string path, byte[] body)
    {
        // Binding to port 0 lets the OS choose a free port, which is read and then released for
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The accept loop runs in the background. Once Dispose closes the listener,
        // GetContextAsync throws and the loop returns.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                if (context.Request.Url!.AbsolutePath == path)
                {
                    // The length is set before the body is written. Any other path gets a 404 with
                    // no body.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Records reports synchronously, unlike Progress&lt;T&gt;, which posts them later.</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Values { get; } = new();
    /// <summary>
    /// The lock guards the list when reports arrive from several threads.
    /// </summary>
    public void Report(T value) { lock (Values) Values.Add(value); }
}

internal static class Stubs
{
    /// <summary>Puts the repository's stubs/ first on PATH and points PNPUTIL_STORE at a new store.</summary>
    public static string UseNewStore()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var stubs = Path.Combine(dir, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Uses a colon-separated, Unix-style PATH; the check keeps repeated calls from prepending
        // stubs again.
        if (!path.StartsWith(stubs + ":")) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        var store = Directory.CreateTempSubdirectory("brivavio-store-").FullName;
        Environment.SetEnvironmentVariable("PNPUTIL_STORE", store);
        return store;
    }

    public static string WriteInf(string folder, string name, string cls, string provider)
    {
        Directory.CreateDirectory(folder);
        var inf = Path.Combine(folder, name);
        // Provider is written as %Mfg% and resolved in [Strings]. A .sys file with the same base
        // name is written beside the INF.
        File.WriteAllText(inf, $"[Version]\r\nSignature=\"$WINDOWS NT$\"\r\nClass={cls}\r\nProvider=%Mfg%\r\n"
            + $"DriverVer=01/02/2024,1.2.3.4\r\n\r\n[Strings]\r\nMfg=\"{provider}\"\r\n");
        File.WriteAllText(Path.Combine(folder, Path.ChangeExtension(name, ".sys")), "driver");
        return inf;
    }
}

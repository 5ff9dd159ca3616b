/*
 * Runs a Python server script as a child process over a folder and exposes the folder, the
 * server's base address and its request log. The constructor walks up from the test binary folder
 * until it finds the script, then starts it with the folder as its argument. It takes the first
 * output line as Url, so it blocks until the server prints that line. Dispose kills the process.
 */
using System.Diagnostics;

namespace ZaltaVan.App.Service.Tests;

/// <summary>The web stand-in, stubs/web/server.py, serving and storing into Folder.</summary>
public sealed class WebStandIn : IDisposable
{
    private readonly Process _process;

    public WebStandIn(string folder)
    {
        Folder = Directory.CreateDirectory(folder).FullName;
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        // If no ancestor holds the script, Parent becomes null past the root and the loop throws.
        while (!File.Exists(Path.Combine(repo.FullName, "stubs", "web", "server.py")))
        {
            repo = repo.Parent!;
        }

        _process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(repo.FullName, "stubs", "web", "server.py"), Folder },
            RedirectStandardOutput = true
        })!;
        Url = _process.StandardOutput.ReadLine()!;
    }

    public string Folder { get; }

    /// <summary>The base address, http://127.0.0.1:PORT.</summary>
    public string Url { get; }

    /// <summary>The request lines the stand-in has seen.</summary>
    public string Requests()
    {
        var log = Path.Combine(Folder, "requests.log");
        // Empty until the server has logged its first request.
        return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

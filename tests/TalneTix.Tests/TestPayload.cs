/*
 * Builds a small test payload in a fresh temp folder and serves it over loopback HTTP. Each zip
 * entry is recorded in the manifest with its size and SHA-256, each zip with its own size and
 * hash, and the manifest bytes are hashed so installs can be pinned to them. A background loop
 * serves any file in the folder by its URL path and logs each requested name. Options builds a
 * quiet command line whose install targets all sit inside the temp folder, and Dispose closes the
 * listener and deletes everything.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TalneTix.Installer;
using TalneTix.Setup;

namespace TalneTix.Tests;

/// <summary>
/// A sample payload (manifest.json + client.zip + launcher.zip) made in a temp folder and served on
/// 127.0.0.1, plus the folders one test installs into.
/// </summary>
internal sealed class TestPayload : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Dir { get; } = Directory.CreateTempSubdirectory("talnetix-").FullName;
    public Uri Base { get; }
    public string ManifestSha { get; }
    public List<string> Requests { get; } = new();

    /// <param name="extraClientEntry">adds an entry to client.zip that the manifest does not list.</param>
    public TestPayload(Action<ZipArchive>? extraClientEntry = null)
    {
        var chunks = new List<object>();
        var files = new List<object>();
        AddChunk("client.zip", "client", new() { ["data/maps.txt"] = "maps", ["trickster.ico"] = "icon" }, extraClientEntry, chunks, files);
        AddChunk("launcher.zip", "launcher", new() { ["tPoseidon.exe"] = "launcher" }, null, chunks, files);
        var raw = JsonSerializer.SerializeToUtf8Bytes(new { launcherExecutable = "tPoseidon.exe", clientIcon = "trickster.ico", chunks, files });
        File.WriteAllBytes(Path.Combine(Dir, "manifest.json"), raw);
        // The hash is taken over the exact bytes written to disk, so it matches what the server
        // returns for manifest.json.
        ManifestSha = PayloadManifest.Sha256Hex(raw);

        // Port 0 makes the OS choose a free loopback port, which is read and then released so
        // HttpListener can register a prefix on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Base.ToString());
        _listener.Start();
        // The serve loop runs unawaited for the object's lifetime and ends when the listener is
        // closed.
        _ = ServeAsync();
    }

    public string Root => Path.Combine(Dir, "Game");
    public string StartMenu => Path.Combine(Dir, "start");
    public string Desktop => Path.Combine(Dir, "desktop");
    public string Settings => Path.Combine(Dir, "tPoseidon", "launcher.json");

    /// <summary>Parses the quiet command line the way Program does; the pin normally comes from build metadata.</summary>
    public InstallOptions Options(params string[] extra)
    {
        Directory.CreateDirectory(Desktop);
        var command = SetupCommandLine.Parse(["--quiet", "--install-root", Root, "--payload-base", Base.ToString(),
            "--start-menu-root", StartMenu, "--desktop-dir", Desktop, "--launcher-settings", Settings, "--no-uninstall-entry", .. extra]);
        // Setting the pin after parsing replaces whatever the command line produced, so installs
        // verify against this manifest.
        command.Options.PinnedManifestSha256 = ManifestSha;
        return command.Options;
    }

    public Task<InstallResult> InstallAsync(InstallOptions? options = null) => new InstallEngine(options ?? Options()).InstallAsync();

    private void AddChunk(string name, string target, Dictionary<string, string> content, Action<ZipArchive>? extra,
        List<object> chunks, List<object> files)
    {
        var path = Path.Combine(Dir, name);
        // The archive must be disposed before its length and hash are read below, because the
        // zip's central directory is only written on close.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (rel, text) in content)
            {
                // StreamWriter's default UTF-8 writes no BOM, so the entry bytes equal
                // Encoding.UTF8.GetBytes of the same text and the listed hash matches.
                using (var writer = new StreamWriter(zip.CreateEntry(rel).Open()))
                    writer.Write(text);
                var bytes = Encoding.UTF8.GetBytes(text);
                files.Add(new { path = rel, size = bytes.Length, sha256 = PayloadManifest.Sha256Hex(bytes), chunk = name, target });
            }
            // Extra entries are written after the listing loop, so they end up in the zip but
            // never in files.
            extra?.Invoke(zip);
        }
        chunks.Add(new { name, size = new FileInfo(path).Length, sha256 = PayloadManifest.Sha256File(path), target });
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, this call throws and the loop returns.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // A request for /client.zip maps to client.zip inside Dir.
            var name = context.Request.Url!.AbsolutePath.TrimStart('/');
            // The list is locked because the loop runs on thread-pool threads while tests read it.
            lock (Requests) Requests.Add(name);
            var file = Path.Combine(Dir, name);
            if (File.Exists(file))
            {
                var bytes = File.ReadAllBytes(file);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync fail, ending the serve loop,
        // before the payload and all install folders inside Dir are removed.
        _listener.Close();
        Directory.Delete(Dir, true);
    }
}

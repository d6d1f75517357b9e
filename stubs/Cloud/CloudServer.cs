// Stand-in of the cloud that the service's cloud clients call (base address: the setting that
// ServiceHelpers.GetCloudBaseUrl reads), and of the telemetry and error-report receivers (their addresses:
// settings pointed here too), so that nothing leaves the machine. It serves from the files of its data folder:
//   GET  /update?packageType=<type>           the newest update in data/updates/<type>/<version>/: version,
//                                             download address, size, SHA-256 and release notes (release-notes.txt)
//   GET  /files/<path>                        a file of the data folder (update and package downloads, icons)
//   GET  /api/marketplace/packages?<filters>  the marketplace list, made from the packages in data/marketplace/
//   GET  /api/marketplace/[<filter>/]packages/<name>[/]   one package's entry (CloudMarketplace.cs)
//   GET  /plugins/api/v3.1[_prerelease]/packages?packageName=<name>   the same entry, for the plugin installer
//   GET  /apps/apis/v1/zalbevan_storage/<key> the storage key kept in data/storage/<key>
//   POST /ec/..., /api/<project>/...           telemetry batches and error reports: each is kept as a file in
//                                             the inbox folder (telemetry/, errors/) and answered 200.
namespace Zalbevan.Stubs.Cloud
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class CloudServer : IDisposable
    {
        private readonly String _dataDirectory;

        private readonly String _inboxDirectory;

        private readonly HttpListener _listener = new HttpListener();

        private Int32 _inboxCounter;

        public CloudServer(String dataDirectory, String inboxDirectory)
        {
            this._dataDirectory = Path.GetFullPath(dataDirectory);
            this._inboxDirectory = Path.GetFullPath(inboxDirectory);
        }

        public String BaseUrl { get; private set; }

        public void Start(Int32 port)
        {
            this.BaseUrl = $"http://127.0.0.1:{port}";
            this._listener.Prefixes.Add(this.BaseUrl + "/");
            this._listener.Start();
            Task.Run(this.AcceptLoop);
        }

        public void Dispose()
        {
            this._listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (this._listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this._listener.GetContextAsync();
                }
                catch (Exception) when (!this._listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var segments = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                var query = ParseQuery(request.Url.Query);
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");

                if (request.HttpMethod == "POST" && segments.Length > 1 && (segments[0] == "ec" || segments[0] == "api"))
                {
                    this.KeepInInbox(segments[0] == "ec" ? "telemetry" : "errors", request);
                    WriteJson(response, 200, new Dictionary<String, String>());
                }
                else if (request.HttpMethod != "GET")
                {
                    WriteStatus(response, 405);
                }
                else if (segments.Length == 1 && segments[0] == "update")
                {
                    WriteJson(response, 200, this.GetUpdateInfo(query.GetValueOrDefault("packageType")));
                }
                else if (segments.Length > 1 && segments[0] == "files")
                {
                    this.WriteFile(response, String.Join('/', segments.Skip(1)));
                }
                else if (segments.Length == 5 && segments[0] == "apps" && segments[3] == "zalbevan_storage")
                {
                    var keyPath = this.GetDataPath("storage", segments[4]);
                    if (keyPath != null && File.Exists(keyPath))
                    {
                        WriteBytes(response, 200, "text/plain", Encoding.UTF8.GetBytes(File.ReadAllText(keyPath).Trim()));
                    }
                    else
                    {
                        WriteStatus(response, 404);
                    }
                }
                else if (segments.Length == 4 && segments[0] == "plugins" && segments[1] == "api" && segments[3] == "packages" && query.TryGetValue("packageName", out var packageName))
                {
                    this.HandleMarketplace(response, new[] { "packages", packageName }, segments[2].EndsWith("_prerelease", StringComparison.Ordinal) ? "?included=prereleases" : "");
                }
                else if (segments.Length >= 3 && segments[0] == "api" && segments[1] == "marketplace")
                {
                    this.HandleMarketplace(response, segments.Skip(2).ToArray(), request.Url.Query);
                }
                else
                {
                    WriteStatus(response, 404);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{request.Url}: {ex}");
                WriteStatus(response, 500);
            }
        }

        private void HandleMarketplace(HttpListenerResponse response, String[] segments, String query)
        {
            // "packages" alone is the list; "[<filter>/]packages/<name>" one entry. The filters ("included=prereleases",
            // "excluded=prereleases", "prereleases") come in the query or as the path segment before "packages".
            var packagesIndex = Array.IndexOf(segments, "packages");
            if (packagesIndex < 0 || packagesIndex > 1 || segments.Length > packagesIndex + 2)
            {
                WriteStatus(response, 404);
                return;
            }

            var filter = packagesIndex == 1 ? segments[0] : "";
            var includePrereleases = (query + "&" + filter).Contains("included=prereleases", StringComparison.OrdinalIgnoreCase)
                                     || filter.Equals("prereleases", StringComparison.OrdinalIgnoreCase);
            var packages = CloudMarketplace.ReadPackages(Path.Combine(this._dataDirectory, "marketplace"), this.BaseUrl + "/files/marketplace/", includePrereleases);
            if (segments.Length == packagesIndex + 1)
            {
                WriteJson(response, 200, packages);
                return;
            }

            var package = packages.FirstOrDefault(p => String.Equals(p.PackageName, segments[packagesIndex + 1], StringComparison.OrdinalIgnoreCase));
            if (package != null)
            {
                WriteJson(response, 200, package);
            }
            else
            {
                WriteJson(response, 404, new Dictionary<String, String> { ["Type"] = "Error", ["Title"] = "Package not found", ["Status"] = "404", ["TraceId"] = Guid.NewGuid().ToString() });
            }
        }

        /// <summary>The newest version folder of the package type, or an empty answer (no update).</summary>
        private Dictionary<String, Object> GetUpdateInfo(String packageType)
        {
            var typeDirectory = this.GetDataPath("updates", packageType ?? "");
            if (String.IsNullOrEmpty(packageType) || typeDirectory == null || !Directory.Exists(typeDirectory))
            {
                return new Dictionary<String, Object>();
            }

            var newest = Directory.GetDirectories(typeDirectory)
                .Select(d => (Directory: d, Version: Version.TryParse(Path.GetFileName(d), out var v) ? v : null))
                .Where(d => d.Version != null)
                .OrderByDescending(d => d.Version)
                .Select(d => d.Directory)
                .FirstOrDefault(d => Directory.GetFiles(d).Any(f => Path.GetFileName(f) != ReleaseNotesFileName));
            if (newest == null)
            {
                return new Dictionary<String, Object>();
            }

            var packageFile = Directory.GetFiles(newest).First(f => Path.GetFileName(f) != ReleaseNotesFileName);
            var notesFile = Path.Combine(newest, ReleaseNotesFileName);
            var relativePath = Path.GetRelativePath(this._dataDirectory, packageFile).Replace(Path.DirectorySeparatorChar, '/');
            using (var stream = File.OpenRead(packageFile))
            {
                return new Dictionary<String, Object>
                {
                    ["Version"] = Path.GetFileName(newest),
                    ["DownloadUrl"] = this.BaseUrl + "/files/" + String.Join('/', relativePath.Split('/').Select(Uri.EscapeDataString)),
                    ["FileSize"] = stream.Length,
                    ["Hash"] = SHA256.HashData(stream),
                    ["ReleaseInfo"] = File.Exists(notesFile) ? File.ReadAllText(notesFile) : null,
                };
            }
        }

        private const String ReleaseNotesFileName = "release-notes.txt";

        private void WriteFile(HttpListenerResponse response, String relativePath)
        {
            var path = this.GetDataPath(relativePath.Split('/'));
            if (path == null || !File.Exists(path))
            {
                WriteStatus(response, 404);
                return;
            }

            var contentType = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".json" => "application/json",
                ".txt" => "text/plain",
                _ => "application/octet-stream",
            };
            using (var file = File.OpenRead(path))
            {
                response.StatusCode = 200;
                response.ContentType = contentType;
                response.ContentLength64 = file.Length;
                file.CopyTo(response.OutputStream);
            }

            response.Close();
        }

        private void KeepInInbox(String kind, HttpListenerRequest request)
        {
            var directory = Path.Combine(this._inboxDirectory, kind);
            Directory.CreateDirectory(directory);
            var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref this._inboxCounter)}";
            using (var file = File.Create(Path.Combine(directory, name + ".body")))
            {
                request.InputStream.CopyTo(file);
            }

            var headers = request.Headers.AllKeys.Select(k => $"{k}: {request.Headers[k]}");
            File.WriteAllLines(Path.Combine(directory, name + ".head"), new[] { $"{request.HttpMethod} {request.Url.PathAndQuery}" }.Concat(headers));
        }

        /// <summary>A path inside the data folder, or null for a path that would leave it.</summary>
        private String GetDataPath(params String[] parts)
        {
            var path = Path.GetFullPath(Path.Combine(new[] { this._dataDirectory }.Concat(parts).ToArray()));
            return path.StartsWith(this._dataDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
        }

        /// <summary>Reads "a=1&amp;b=2" leniently (the clients also put "?" and empty parts inside the query).</summary>
        private static Dictionary<String, String> ParseQuery(String query)
        {
            var result = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in query.Split('&', '?'))
            {
                var separator = part.IndexOf('=');
                if (separator > 0)
                {
                    result[Uri.UnescapeDataString(part.Substring(0, separator))] = Uri.UnescapeDataString(part.Substring(separator + 1));
                }
            }

            return result;
        }

        private static void WriteJson(HttpListenerResponse response, Int32 status, Object value)
        {
            WriteBytes(response, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
        }

        private static void WriteStatus(HttpListenerResponse response, Int32 status)
        {
            WriteBytes(response, status, "text/plain", Encoding.UTF8.GetBytes(status.ToString()));
        }

        private static void WriteBytes(HttpListenerResponse response, Int32 status, String contentType, Byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
            response.Close();
        }
    }
}

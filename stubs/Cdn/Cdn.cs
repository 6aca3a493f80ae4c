// Stand-in for the launcher's CDN at https://launcher.example, which can't be reached here.
// "serve" is an HTTP proxy on 127.0.0.1 that accepts only CONNECT launcher.example:443, answers TLS
// with the self-signed certificate in stubs/cert and serves a content folder by URL path: GET and
// HEAD, single byte ranges (206 with Content-Range), 404 for anything missing. The "publish-*"
// commands write into that folder the signed documents and archives the launcher reads, signed
// with the private keys in stubs/keys.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite.Stubs
{
    public static class Cdn
    {
        public const string Origin = "https://launcher.example";
        static string Stubs(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", name); }

        static int Main(string[] args)
        {
            switch (args.Length == 0 ? "" : args[0])
            {
                case "serve": Serve(int.Parse(args[1]), args[2]); Console.WriteLine("Stand-in CDN: https_proxy=http://127.0.0.1:" + args[1]); Thread.Sleep(Timeout.Infinite); return 0;
                case "publish-game": PublishGame(args[1], args[2], args[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), args.Skip(4).ToArray()); return 0;
                case "publish-addons": PublishAddons(args[1], args.Skip(2).ToArray()); return 0;
                case "publish-lite": PublishLite(args[1], args[2], args[3]); return 0;
                default:
                    Console.Error.WriteLine("usage: Cdn.exe serve PORT CONTENT | publish-game CONTENT VERSION RETIRED,... FOLDER-OR-FILE... | publish-addons CONTENT (ID TITLE VERSION FOLDER TARGET=SOURCE,...)... | publish-lite CONTENT BUILD-FOLDER VERSION");
                    return 2;
            }
        }

        public static TcpListener Serve(int port, string content)
        {
            var certificate = new X509Certificate2(Stubs("launcher.example.pfx"), "");
            var listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
            new Thread(() => { while (true) { TcpClient client; try { client = listener.AcceptTcpClient(); } catch (Exception) { return; } ThreadPool.QueueUserWorkItem(_ => Handle(client, content, certificate)); } }) { IsBackground = true }.Start();
            return listener;
        }

        static void Handle(TcpClient client, string content, X509Certificate2 certificate)
        {
            using (client)
            using (var network = client.GetStream())
            {
                try
                {
                    var connect = ReadHead(network);
                    if (connect == null || !connect.StartsWith("CONNECT launcher.example:443 ", StringComparison.Ordinal)) { Send(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return; }
                    Send(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (var tls = new SslStream(network))
                    {
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        for (var request = ReadHead(tls); request != null; request = ReadHead(tls)) Answer(tls, request, content);
                    }
                }
                catch (Exception error) when (error is IOException || error is AggregateException || error is AuthenticationException || error is ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Reads a request line and its headers up to the blank line; null when the peer closes first.
        /// </summary>
        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder(); int value;
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if ((value = stream.ReadByte()) < 0) return null;
                head.Append((char)value);
            }
            return head.ToString();
        }

        static void Send(Stream stream, string text) { var bytes = Encoding.ASCII.GetBytes(text); stream.Write(bytes, 0, bytes.Length); stream.Flush(); }

        static void Answer(Stream stream, string head, string content)
        {
            var line = head.Substring(0, head.IndexOf("\r\n", StringComparison.Ordinal)).Split(' ');
            var path = Uri.UnescapeDataString(line[1].Split('?')[0]).TrimStart('/');
            var file = Path.Combine(content, path.Replace('/', Path.DirectorySeparatorChar));
            // This stub parses only the forms "bytes=N-" and "bytes=N-M". A suffix range such as
            // "bytes=-500", or a list of ranges, fails the match, so the stub answers 200 with the
            // whole file. A server that honours those forms answers 206 with just the requested
            // bytes.
            var range = Regex.Match(head, @"\r\nRange: bytes=([0-9]+)-([0-9]*)\r\n", RegexOptions.IgnoreCase);
            string status = "200 OK", extra = "";
            if ((line[0] != "GET" && line[0] != "HEAD") || path.Split('/').Contains("..") || !File.Exists(file)) status = "404 Not Found";
            else
            {
                long size = new FileInfo(file).Length, from = 0, to = size - 1;
                if (range.Success)
                {
                    from = long.Parse(range.Groups[1].Value); if (range.Groups[2].Value != "") to = Math.Min(to, long.Parse(range.Groups[2].Value));
                    if (from > to) status = "416 Range Not Satisfiable"; else { status = "206 Partial Content"; extra = "Content-Range: bytes " + from + "-" + to + "/" + size + "\r\n"; }
                }
                if (status[0] == '2')
                {
                    Console.WriteLine(line[0] + " /" + path + " " + status.Substring(0, 3) + (range.Success ? " from " + from : ""));
                    Send(stream, "HTTP/1.1 " + status + "\r\n" + extra + "Content-Type: application/octet-stream\r\nContent-Length: " + (to - from + 1) + "\r\n\r\n");
                    if (line[0] == "GET")
                        using (var input = File.OpenRead(file))
                        {
                            input.Position = from; var buffer = new byte[65536]; long left = to - from + 1; int count;
                            while (left > 0 && (count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0) { stream.Write(buffer, 0, count); left -= count; }
                        }
                    stream.Flush(); return;
                }
            }
            Console.WriteLine(line[0] + " /" + path + " " + status.Substring(0, 3));
            Send(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\n\r\n");
        }

        static string Hash(string file) { return FileInspection.HashAsync(file, CancellationToken.None).GetAwaiter().GetResult(); }

        static string Sign(JToken payload, string key)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(File.ReadAllText(Stubs(key + ".private.xml")));
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(SignedJson.Canonical(payload)), "SHA256"));
            }
        }

        static void Write(string content, string path, JObject document)
        {
            var target = Path.Combine(content, path); Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, document.ToString(), new UTF8Encoding(false));
        }

        static string[] FilesBelow(string folder) { return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray(); }

        /// <summary>
        /// Zips every file of folder under root/, or at the top when root is null; returns the zip's URL.
        /// </summary>
        static string Zip(string content, string path, string folder, string root)
        {
            var target = Path.Combine(content, path); Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var zip = new ZipArchive(File.Create(target), ZipArchiveMode.Create))
                foreach (var file in FilesBelow(folder))
                    using (var input = File.OpenRead(Path.Combine(folder, file))) using (var output = zip.CreateEntry(root == null ? file : root + "/" + file).Open()) input.CopyTo(output);
            return Origin + "/" + path;
        }

        /// <summary>
        /// Copies the game files (every file below each folder, or a single file at the top) into content and writes the signed manifest.json.
        /// </summary>
        public static void PublishGame(string content, string version, string[] retired, params string[] sources)
        {
            var files = new JArray();
            foreach (var source in sources)
                foreach (var path in File.Exists(source) ? new[] { Path.GetFileName(source) } : FilesBelow(source))
                {
                    var from = File.Exists(source) ? source : Path.Combine(source, path); var to = Path.Combine(content, path);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(from, to, true);
                    files.Add(new JObject { ["path"] = path, ["size"] = new FileInfo(to).Length, ["sha256"] = Hash(to) });
                }
            var manifest = new JObject { ["version"] = version, ["timestamp"] = DateTime.UtcNow.ToString("O"), ["files"] = files, ["delete"] = new JArray(retired) };
            Write(content, "manifest.json", new JObject { ["manifest"] = manifest, ["signature_rsa"] = Sign(manifest, "manifest") });
        }

        /// <summary>
        /// Writes a zip for each add-on, given as five arguments (id, title, version, source folder,
        /// "target=source,..." mappings), and the signed addons/catalog.json listing exactly these.
        /// </summary>
        public static void PublishAddons(string content, params string[] specs)
        {
            var packages = new JArray();
            for (int i = 0; i + 4 < specs.Length; i += 5)
            {
                string id = specs[i], version = specs[i + 2], path = "addons/" + id + "-" + version + ".zip", url = Zip(content, path, specs[i + 3], id);
                var folders = new JArray(specs[i + 4].Split(',').Select(m => new JObject { ["target_name"] = m.Split('=')[0], ["source_path"] = m.Split('=')[1] }));
                packages.Add(new JObject { ["id"] = id, ["title"] = specs[i + 1], ["version"] = version, ["archive_url"] = url, ["archive_sha256"] = Hash(Path.Combine(content, path)), ["folders"] = folders });
            }
            var catalog = new JObject { ["schema"] = 1, ["updated_at"] = DateTime.UtcNow.ToString("O"), ["packages"] = packages };
            catalog["signature"] = Sign(catalog, "addons"); catalog["signed_at"] = DateTime.UtcNow.ToString("O");
            Write(content, "addons/catalog.json", catalog);
        }

        /// <summary>
        /// Zips a launcher build folder as a release of the given version and writes the signed lite/latest.json.
        /// </summary>
        public static void PublishLite(string content, string build, string version)
        {
            var path = "lite/brabeRex-Lite-" + version + ".zip"; var url = Zip(content, path, build, null); var zip = Path.Combine(content, path);
            var release = new JObject { ["schema"] = 1, ["product"] = "braberex-lite-win7-x86", ["framework"] = "net48", ["version"] = version, ["url"] = url, ["size"] = new FileInfo(zip).Length, ["sha256"] = Hash(zip) };
            Write(content, "lite/latest.json", new JObject { ["release"] = release, ["signature_rsa"] = Sign(release, "manifest") });
        }
    }
}

/*
 * Shared test helpers: fresh temp folders, file writing, finding the repository's keys, and
 * SHA-256 hex. TestKey signs canonical JSON with a throwaway RSA key. StandInCdn starts the stub
 * CDN on a free local port and points https_proxy at it. The "cdn" collection gives that one
 * server to every test class that joins it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BrabeRex.Lite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    static class Support
    {
        /// <summary>
        /// A new GUID folder per call keeps tests from sharing files.
        /// </summary>
        public static string Temp() { var path = Path.Combine(Path.GetTempPath(), "braberex-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
        /// <summary>
        /// Parent folders are created, so nested relative paths such as "c/d.txt" work.
        /// </summary>
        public static string Write(string root, string relative, string text) { var path = Path.Combine(root, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); return path; }
        public static string Repo(params string[] parts)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "BrabeRexLite.slnx"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(new[] { folder }.Concat(parts).ToArray());
        }
        public static string Key(string name) { return File.ReadAllText(Repo("BrabeRexLite", "keys", name + ".xml")); }
        /// <summary>
        /// Lowercase hex without dashes, 64 characters.
        /// </summary>
        public static string Hash(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
    }

    /// <summary>
    /// A key made by the test, for documents signed here rather than by the stand-in CDN.
    /// </summary>
    sealed class TestKey
    {
        /// <summary>
        /// PersistKeyInCsp false keeps the key from being stored in the machine's key container.
        /// </summary>
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        public string Public { get { return rsa.ToXmlString(false); } }
        /// <summary>
        /// The signature covers the UTF-8 bytes of the canonical text, so it matches what
        /// SignedJson.Verify checks.
        /// </summary>
        public string Sign(JToken payload) { return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(SignedJson.Canonical(payload)), "SHA256")); }
    }

    /// <summary>
    /// The stand-in CDN from stubs/, serving a fresh content folder; the launcher's code reaches it
    /// through https_proxy and TLS as it would reach https://launcher.example.
    /// </summary>
    public sealed class StandInCdn : IDisposable
    {
        public readonly string Content = Support.Temp();
        readonly TcpListener listener;
        public StandInCdn()
        {
            // Binding to port 0 lets the OS pick a free port, which is then released for the stub
            // to take.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); var port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            listener = Stubs.Cdn.Serve(port, Content);
            // The variable is set for the whole process, so every request from the launcher code
            // goes through the stub.
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + port);
        }
        public void Dispose() { listener.Stop(); }
    }

    /// <summary>
    /// Classes in this collection share one StandInCdn and do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("cdn")]
    public sealed class CdnCollection : ICollectionFixture<StandInCdn> { }
}

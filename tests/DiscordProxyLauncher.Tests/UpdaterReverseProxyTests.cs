using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    /// <summary>
    /// The update server cannot be had here, so the relay's upstream proxy port is closed: every
    /// fetch it makes fails, and its own rules are seen in what it answers before and after that.
    /// </summary>
    public class UpdaterReverseProxyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so token registrations and the 4096 cap never
        /// carry over between tests.
        /// </summary>
        private readonly UpdaterReverseProxy _relay = new UpdaterReverseProxy();

        public UpdaterReverseProxyTests()
        {
            // Nothing listens on this free port, so a request that passes every check ends in 502
            // rather than a real download.
            _relay.Start(new ProxySettings { UpstreamHost = "127.0.0.1", UpstreamPort = Loopback.FreePort(), Username = "u", Password = "p" });
        }

        public void Dispose()
        {
            _relay.Dispose();
        }

        [Fact]
        public void RewritesManifestUrlsToTokenPathsItServes()
        {
            object manifest = new JavaScriptSerializer().DeserializeObject(
                "{\"full\":{\"url\":\"https://dl.discordapp.net/a.distro\"},\"deltas\":[{\"url\":\"https://dl.discordapp.net/a.distro\"},{\"url\":\"https://updates.discord.com/b?x=1\",\"size\":3}]}");

            // Every URL occurrence is counted, including the repeated one.
            Assert.Equal(3, Rewrite(manifest));

            string[] tokens = Tokens(manifest);
            Assert.Equal(3, tokens.Length);
            // The same URL always maps to the same token, and different URLs get different tokens.
            Assert.Equal(tokens[0], tokens[1]);
            Assert.NotEqual(tokens[0], tokens[2]);
            // A registered token is fetched upstream (unreachable here: 502); an unknown one is not.
            Assert.Equal("HTTP/1.1 502 Bad Gateway", Status("GET /__dpl_fetch/" + tokens[2] + " HTTP/1.1\r\nHost: {host}\r\n\r\n"));
            // Sixty-four zeros have a token's shape but were never registered, so the relay
            // answers 404 without fetching.
            Assert.Equal("HTTP/1.1 404 Not Found", Status("GET /__dpl_fetch/" + new string('0', 64) + " HTTP/1.1\r\nHost: {host}\r\n\r\n"));
        }

        /// <summary>
        /// Only a request that clears every check reaches the upstream and gets 502. HEAD is
        /// refused on the manifest path but allowed on fetch paths. An upper-cased token is
        /// unknown. The last row sends 5 + 32763 = 32768 bytes with no line end.
        /// </summary>
        [Theory]
        [InlineData("GET /distributions/app/manifests/latest?channel=stable HTTP/1.1\r\nHost: {host}\r\n\r\n", "502 Bad Gateway")]
        [InlineData("HEAD /distributions/app/manifests/latest HTTP/1.1\r\nHost: {host}\r\n\r\n", "405 Method Not Allowed")]
        [InlineData("HEAD /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\n\r\n", "502 Bad Gateway")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\nRange: bytes=-500\r\nIf-Range: \"e1\"\r\n\r\n", "502 Bad Gateway")]
        [InlineData("GET /__dpl_fetch/{TOKEN} HTTP/1.1\r\nHost: {host}\r\n\r\n", "404 Not Found")]
        [InlineData("GET /distributions/app/manifests/other HTTP/1.1\r\nHost: {host}\r\n\r\n", "404 Not Found")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: localhost\r\n\r\n", "400 Bad Request")]
        [InlineData("POST /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.0\r\nHost: {host}\r\n\r\n", "400 Bad Request")]
        [InlineData("GET //updates.discord.com/ HTTP/1.1\r\nHost: {host}\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\nContent-Length: 5\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\nX_Name: 1\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\nRange: bytes=0-1,5-6\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\nRange: bytes=9-2\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\nRange: bytes=-0\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /__dpl_fetch/{token} HTTP/1.1\r\nHost: {host}\r\nIf-Range: \"e1\"\r\n\r\n", "400 Bad Request")]
        [InlineData("GET /{32 KiB}", "400 Bad Request")]
        public void AnswersWithTheStatusTheCodeWrites(string request, string status)
        {
            object manifest = Manifest("\"https://dl.discordapp.net/a.distro\"");
            Rewrite(manifest);
            string token = Tokens(manifest)[0];

            Assert.Equal("HTTP/1.1 " + status, Status(request.Replace("{token}", token).Replace("{TOKEN}", token.ToUpperInvariant())
                .Replace("{32 KiB}", new string('a', 32 * 1024 - 5))));
        }

        /// <summary>
        /// One bad URL refuses the whole manifest. Plain http, a port, another host, an IP literal,
        /// user info, a relative path, blank text and a non-string value are all refused.
        /// </summary>
        [Theory]
        [InlineData("\"http://dl.discordapp.net/a\"")]
        [InlineData("\"https://dl.discordapp.net:8443/a\"")]
        [InlineData("\"https://evildiscord.com/a\"")]
        [InlineData("\"https://127.0.0.1/a\"")]
        [InlineData("\"https://user@dl.discordapp.net/a\"")]
        [InlineData("\"/distributions/a\"")]
        [InlineData("\" \"")]
        [InlineData("5")]
        public void ManifestWithAnyUrlOutsideOfficialHttpsIsRefused(string urlJson)
        {
            Assert.IsType<InvalidDataException>(Record.Exception(() => Rewrite(Manifest(urlJson))));
        }

        /// <summary>
        /// After 4096 URLs, an already registered URL still rewrites, but a new one is refused.
        /// </summary>
        [Fact]
        public void RegistersAtMost4096DownloadUrlsPerRun()
        {
            object manifest = new JavaScriptSerializer().DeserializeObject(
                "[" + string.Join(",", Enumerable.Range(0, 4096).Select(i => "{\"url\":\"https://dl.discordapp.net/" + i + "\"}")) + "]");

            Assert.Equal(4096, Rewrite(manifest));
            Assert.Equal(1, Rewrite(Manifest("\"https://dl.discordapp.net/7\"")));
            Assert.IsType<InvalidDataException>(Record.Exception(() => Rewrite(Manifest("\"https://dl.discordapp.net/new\""))));
        }

        private static object Manifest(string urlJson)
        {
            return new JavaScriptSerializer().DeserializeObject("{\"packages\":[{\"url\":" + urlJson + "}]}");
        }

        private int Rewrite(object manifest)
        {
            // RewriteManifestUrls is non-public, so it is reached through reflection.
            MethodInfo rewrite = typeof(UpdaterReverseProxy).GetMethod("RewriteManifestUrls", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                return (int)rewrite.Invoke(_relay, new[] { manifest });
            }
            catch (TargetInvocationException ex)
            {
                // Invoke wraps what the method throws, so the inner exception is rethrown for
                // IsType checks to see.
                throw ex.InnerException;
            }
        }

        private string[] Tokens(object manifest)
        {
            // Tokens are read in document order as 64 lowercase hex digits after the relay's base
            // URL.
            string pattern = "\"url\":\"" + Regex.Escape(_relay.LocalBaseUrl) + "__dpl_fetch/([0-9a-f]{64})\"";
            return Regex.Matches(new JavaScriptSerializer().Serialize(manifest), pattern).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private string Status(string request)
        {
            byte[] answer = Loopback.Exchange(_relay.LocalPort, Encoding.ASCII.GetBytes(request.Replace("{host}", "127.0.0.1:" + _relay.LocalPort)));
            string text = Encoding.ASCII.GetString(answer);
            // Only the status line is kept. An answer without CRLF yields an empty string, because
            // Math.Max turns IndexOf's -1 into 0.
            return text.Substring(0, Math.Max(0, text.IndexOf("\r\n", StringComparison.Ordinal)));
        }
    }
}

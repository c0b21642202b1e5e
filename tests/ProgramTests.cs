/*
 * These tests start the server as a separate process, wait until it answers HTTP, send requests
 * with one shared client, and then stop it with a keypress. Each test uses its own temporary
 * folder and a port chosen at construction. Start must run before Serve's polling or Stop, and
 * Stop collects the console output that the assertions check. Dispose cleans up any process left
 * running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SimpleHttpFileServer.Tests
{
    // Runs the built exe under Mono as a user does: in a terminal (script gives it one), stopped by a key.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The served root is a "www" folder inside a new temporary folder, so "../secret.txt"
        /// lands beside the root and outside it, unique to this test.
        /// </summary>
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "www")).FullName;
        private readonly int _port = FreePort();
        private readonly HttpClient _client;
        private Process _server;

        /// <summary>
        /// This string is concatenated into a shell command line in Start, not passed as separate
        /// arguments.
        /// </summary>
        private string Arguments => "-d " + _root + " -p " + _port;

        public ProgramTests()
        {
            // Cookies are turned off so that a Set-Cookie from one request is not stored and sent
            // back with the next request in the same test.
            _client = new HttpClient(new HttpClientHandler { UseCookies = false })
            {
                BaseAddress = new Uri("http://localhost:" + _port + "/"),
                Timeout = TimeSpan.FromSeconds(10),
            };
        }

        public void Dispose()
        {
            // Killing the whole tree also ends the mono child that script started, for tests that
            // fail before Stop runs.
            _server?.Kill(true);
        }

        [Fact]
        public async Task StartPrintsTheFolderAndThePrefixAndListens()
        {
            await Serve(_port, Arguments);

            var output = Stop();
            // The expected output has a backslash appended to the folder path.
            Assert.Contains("source directory: " + _root + "\\", output);
            Assert.Contains("listening at: http://*:" + _port + "/", output);
        }

        [Fact]
        public async Task WithoutDirectoryItEndsAndWithoutPortItListensOn12345()
        {
            Start("");
            Assert.True(_server.WaitForExit(10000));
            Assert.Contains("No source directory for files was specified using the '-d' parameter.", _server.StandardOutput.ReadToEnd());

            // With no -p, readiness is polled on port 12345 through an absolute URL, not on the
            // client's base port.
            await Serve(12345, "-d " + _root);
            Assert.Contains("No port was specified using the '-p' parameter.", Stop());
        }

        [Fact]
        public async Task ServesFilesUnderTheFolderWithTheirContentTypes()
        {
            Directory.CreateDirectory(Path.Combine(_root, "sub"));
            File.WriteAllText(Path.Combine(_root, "sub", "a.css"), "body {}");
            // A name with a space and a non-ASCII letter checks that percent-encoded request paths
            // are decoded back to the file name.
            File.WriteAllText(Path.Combine(_root, "b ü.json"), "{}");
            File.WriteAllText(Path.Combine(_root, "c.svg"), "<svg/>");
            await Serve(_port, Arguments);

            foreach (var (path, type, body) in new[] { ("sub/a.css", "text/css", "body {}"), ("b ü.json", "application/json", "{}"), ("c.svg", "image/svg+xml", "<svg/>") })
            {
                var response = await _client.GetAsync(path);
                Assert.Equal(type, response.Content.Headers.ContentType.MediaType);
                Assert.Equal(body, await response.Content.ReadAsStringAsync());
            }
            Stop();
        }

        [Fact]
        public async Task MissingFilesAndFilesOutsideTheFolderAnswer400()
        {
            File.WriteAllText(Path.Combine(_root, "..", "secret.txt"), "secret");
            await Serve(_port, Arguments);

            Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("missing.txt")).StatusCode);
            // %5c is an encoded backslash, so the server sees "..\secret.txt" and must refuse it
            // even though the file exists.
            Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("..%5csecret.txt")).StatusCode);
            var output = Stop();
            Assert.Contains("!!! http://localhost:" + _port + "/missing.txt FILE NOT FOUND", output);
            Assert.Contains("--- " + Path.Combine(_root, "missing.txt"), output);
        }

        [Fact]
        public async Task CookiesQueryGivesOneSetCookieHeaderAPair()
        {
            File.WriteAllText(Path.Combine(_root, "a.txt"), "a");
            await Serve(_port, Arguments);

            // The query value decodes to "a=1&b=2", and each pair is expected as its own
            // Set-Cookie header, in order.
            var cookies = (await _client.GetAsync("a.txt?cookies=a%3D1%26b%3D2")).Headers.GetValues("Set-Cookie").ToArray();
            Assert.Equal(2, cookies.Length);
            Assert.StartsWith("a=1; Max-Age=600; Expires=", cookies[0]);
            Assert.StartsWith("b=2; Max-Age=600; Expires=", cookies[1]);
            Assert.EndsWith(" GMT;", cookies[0]);
            // An empty list, or a pair with an empty value, must produce no Set-Cookie header.
            Assert.False((await _client.GetAsync("a.txt?cookies=")).Headers.Contains("Set-Cookie"));
            Assert.False((await _client.GetAsync("a.txt?cookies=a%3D")).Headers.Contains("Set-Cookie"));
            Stop();
        }

        [Fact]
        public async Task AKeyPressEndsIt()
        {
            await Serve(_port, Arguments);

            Stop();
            // After the keypress the process has exited, so the connection fails rather than
            // returning a status.
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetAsync(""));
        }

        private void Start(string arguments)
        {
            // For a base directory like tests/bin/Debug/<framework>/, bin is "Debug", and the exe
            // is looked up under src/bin/Debug/net48.
            var bin = new DirectoryInfo(AppContext.BaseDirectory).Parent;
            var exe = Path.Combine(bin.Parent.Parent.Parent.FullName, "src", "bin", bin.Name, "net48", "SimpleHttpFileServer.exe");
            // script runs the command on a pseudo-terminal: -q suppresses its banners, -f flushes,
            // -e returns the child's exit code, and /dev/null discards the transcript.
            var info = new ProcessStartInfo("script", new[] { "-qfec", "mono " + exe + " " + arguments, "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all makes Mono map backslash separators and letter case onto the Unix
            // file system.
            info.Environment["MONO_IOMAP"] = "all";
            _server = Process.Start(info);
        }

        private async Task Serve(int port, string arguments)
        {
            Start(arguments);
            // Any response, whatever its status, counts as ready. Connection errors are retried
            // every 100 ms. Once i reaches 100 the filter no longer matches, so the exception
            // escapes and fails the test.
            for (var i = 0; ; i++)
            {
                try
                {
                    await _client.GetAsync("http://localhost:" + port + "/");
                    return;
                }
                catch (HttpRequestException) when (i < 100)
                {
                    await Task.Delay(100);
                }
            }
        }

        private string Stop()
        {
            // The key goes through script's terminal to the server, which should then exit within
            // ten seconds.
            _server.StandardInput.Write('x');
            _server.StandardInput.Flush();
            Assert.True(_server.WaitForExit(10000));
            return _server.StandardOutput.ReadToEnd();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped right away so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

/*
 * Runs the download program in-process against two ZwsServer instances on background tasks. One
 * instance needs user/secret and the other is open, and both serve files from one temp folder.
 * Each test writes a source file under Root, calls Download with an argument array, and checks the
 * exit code, the saved copy under Root/out, or the log. Download isolates one run's log by reading
 * the shared log file before and after the call. All tests share Root and the out folder, so each
 * one uses its own file names.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DownloadHelper.Tests
{
    // Runs the program through its entry point against the stand-in in stubs/ZwsServer.
    public class DownloadTests
    {
        /// <summary>
        /// Static initializers run in textual order, so Root must stay above the Serve calls that
        /// read it.
        /// </summary>
        static readonly string Root = Directory.CreateTempSubdirectory().FullName;
        static readonly int Secured = Serve("user", "secret"), Open = Serve();
        // The log file that src/Program.cs names under the temp path; its folder must exist before a run.
        static readonly string LogFile = Path.Combine(Path.GetTempPath(), Regex.Match(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Program.cs")),
            "GetTempPath\\(\\), \"([^\"]+)\"").Groups[1].Value, "dwhelper.txt");

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, and stopping the probe frees it for
        /// the server or leaves it unused for the no-server case.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static int Serve(params string[] credentials)
        {
            int port = FreePort();
            // Built here, as the server's thread can't read this class's fields while they are set.
            object[] args = { new[] { Root, port.ToString() }.Concat(credentials).ToArray() };
            Assembly server = Assembly.Load("ZwsServer");
            // The server's Main loops forever and never returns, so it runs on a pool task for the
            // test process's lifetime.
            Task.Run(() => server.EntryPoint.Invoke(null, args));
            // Polls until the server accepts a connection. Once i reaches 100, the filter no
            // longer catches the SocketException, so startup fails after about ten seconds.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); return port; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        static int Download(out string log, string password, string authorizationType, string downloadType, int port, string name)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            Directory.CreateDirectory(Path.Combine(Root, "out"));
            // Substring(before.Length) then returns only the text this run appended, assuming the
            // log is only ever extended.
            string before = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
            // Arguments are username, password, authorization type, download type, URL and target
            // path. The target mirrors the URL path, so "graphics/tool.png" lands in out/graphics.
            string[] args = { "user", password, authorizationType, downloadType, "http://127.0.0.1:" + port + "/" + name, Path.Combine(Root, "out", name) };
            // The program's exit code is returned as the test result: 0 on success, the HTTP
            // status on refusal, -1 when nothing answers.
            int exit = (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            log = File.ReadAllText(LogFile).Substring(before.Length);
            return exit;
        }

        [Fact]
        public void GraphicIsSavedByteForByteIntoANewFolder()
        {
            byte[] data = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x00, 0xFF };
            Directory.CreateDirectory(Path.Combine(Root, "graphics"));
            File.WriteAllBytes(Path.Combine(Root, "graphics", "tool.png"), data);

            Assert.Equal(0, Download(out _, "secret", "2", "GRAPHIC", Secured, "graphics/tool.png"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Root, "out", "graphics", "tool.png")));
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("2", true)]
        [InlineData("0", false)]
        public void TextIsSavedAsUtf8WithALineBreakForEachAuthorizationType(string authorizationType, bool secured)
        {
            // The name includes the authorization type, so theory cases do not overwrite each
            // other's files in the shared folders.
            string name = "tool" + authorizationType + ".nc";
            File.WriteAllText(Path.Combine(Root, name), "G01 X10 Ø");

            Assert.Equal(0, Download(out _, "secret", authorizationType, "NC", secured ? Secured : Open, name));
            // The expected text adds a trailing Environment.NewLine, and the non-ASCII character
            // must survive the round trip.
            Assert.Equal("G01 X10 Ø" + Environment.NewLine, File.ReadAllText(Path.Combine(Root, "out", name)));
        }

        [Fact]
        public void FailuresGiveTheHttpStatusOrMinusOne()
        {
            File.WriteAllText(Path.Combine(Root, "fail.nc"), "G00");

            Assert.Equal(401, Download(out string log, "wrong", "1", "NC", Secured, "fail.nc"));
            Assert.Contains("ErrorResponse: ", log);
            // Type 0 sends no Authorization header, so a server that asks for one refuses it, and
            // the file already at the target stays as it was.
            File.WriteAllText(Path.Combine(Root, "out", "fail.nc"), "G01");
            Assert.Equal(401, Download(out _, "secret", "0", "NC", Secured, "fail.nc"));
            Assert.Equal("G01", File.ReadAllText(Path.Combine(Root, "out", "fail.nc")));
            Assert.Equal(-1, Download(out _, "secret", "1", "NC", FreePort(), "fail.nc"));
        }

        [Fact]
        public void LogHoldsTheRunButNeverThePassword()
        {
            File.WriteAllText(Path.Combine(Root, "log.nc"), "G00");
            // A fresh random password makes its absence from the whole log file meaningful; the
            // open server ignores it.
            string password = "p" + Guid.NewGuid().ToString("N");

            Assert.Equal(0, Download(out string log, password, "1", "GRAPHIC", Open, "log.nc"));
            Assert.Contains("Username: user", log);
            Assert.EndsWith("Response OK" + Environment.NewLine, log);
            Assert.DoesNotContain(password, File.ReadAllText(LogFile));
        }
    }
}

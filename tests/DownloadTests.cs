/*
 * Tests the preinstaller's download path against a small HTTP server on the loopback port. Each
 * test copies only the preinstaller into its fresh folder, points TMPDIR at a temp subfolder and
 * runs it through mono. Each LoopbackServer is disposed before the next one is made, so the port
 * is free again. Afterwards the temp folder must be empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests that download from 127.0.0.1:8109, where the stand-in build's DownloadUrl points. The
// tests of one class run one at a time, so only one server holds the port.
public class DownloadTests : PreinstallerRun
{
    /// <summary>
    /// Sits inside the per-test Folder, so it is fresh for each test and deleted with it.
    /// </summary>
    private readonly string temp;

    public DownloadTests()
    {
        // The preinstaller's own TMPDIR, so the SelsalinSetup-<guid> folder can be seen.
        temp = Directory.CreateDirectory(Path.Combine(Folder, "temp")).FullName;
    }

    private (int ExitCode, string Output) RunInTemp(string exe, params string[] args)
    {
        // TMPDIR steers the download folder into temp. STANDIN_EXIT_CODE makes any installer that
        // is started exit with 6, so a 6 shows that installer's code was handed back.
        return Run(exe, args, ("TMPDIR", temp), ("STANDIN_EXIT_CODE", "6"));
    }

    [Fact]
    public void VerifyOnlineDownloadsChecksAndDeletesTheInstaller()
    {
        string exe = Copy("ProgramPreinstaller.exe");
        // With no server listening, the download fails: exit 1, with nothing printed.
        Assert.Equal((1, ""), RunInTemp(exe, "--verify-online"));
        // The cases are the intact installer, a redirect, a body one byte short with a matching
        // Content-Length, and a full-length body with one bit flipped. The short body makes a
        // complete HTTP response, so only the content check can reject it. The server repeats the
        // redirect for any follow-up request.
        foreach ((string status, int length, byte[] body, int exitCode) in new[]
        {
            ("200 OK", Installer.Length, Installer, 0),
            ("302 Found\r\nLocation: http://127.0.0.1:8109/elsewhere", 0, new byte[0], 1),
            ("200 OK", Installer.Length - 1, Installer.Take(Installer.Length - 1).ToArray(), 1),
            ("200 OK", Installer.Length, ChangedInstaller(), 1)
        })
        {
            using (new LoopbackServer(status, length, body, false))
            {
                Assert.Equal((exitCode, ""), RunInTemp(exe, "--verify-online"));
            }
            // Whether the check passes or fails, the download and its folder must be gone.
            Assert.Empty(Directory.GetFileSystemEntries(temp));
        }
    }

    [Fact]
    public void InstallsFromATempFolderWhenNoInstallerIsBesideIt()
    {
        string exe = Copy("ProgramPreinstaller.exe");
        using (new LoopbackServer("200 OK", Installer.Length, Installer, false))
        {
            (int exitCode, string output) = RunInTemp(exe);
            Assert.Equal(6, exitCode);
            // The installer's working folder is SelsalinSetup- plus 32 lowercase hex digits under
            // TMPDIR, and no scope argument is added.
            Assert.Matches("^" + Regex.Escape(StartedWith + " in " + temp + "/SelsalinSetup-") + "[0-9a-f]{32}$", output);
        }
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public async Task EscapeInTheProgressWindowCancelsTheDownload()
    {
        string exe = Copy("ProgramPreinstaller.exe");
        using (new LoopbackServer("200 OK", Installer.Length, Installer, true))
        {
            Task<(int ExitCode, string Output)> run = Task.Run(() => RunInTemp(exe));
            // --sync blocks until the progress window exists and prints its id. The server has
            // stalled after 1024 bytes, so the download is still under way.
            string window = Execute("xdotool", new[] { "search", "--sync", "--name", "Selsalin Desktop" }).Output;
            Assert.Single(Directory.GetDirectories(temp, "SelsalinSetup-*"));
            Execute("xdotool", new[] { "key", "--window", window, "Escape" });
            // 1223, cut to the 8 bits that Linux keeps.
            Assert.Equal((1223 & 0xFF, ""), await run);
        }
        // Cancelling also removes the partly downloaded folder.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public async Task AChangedInstallerIsReportedInAMessageBox()
    {
        string exe = Copy("ProgramPreinstaller.exe");
        // With a file beside the preinstaller, that file is checked, and one flipped bit makes the
        // check fail.
        File.WriteAllBytes(Path.Combine(Folder, "SelsalinDesktop.exe"), ChangedInstaller());
        Task<(int ExitCode, string Output)> run = Task.Run(() => RunInTemp(exe));
        // The "·" of the title does not match in xdotool's pattern, so the search names the package.
        string window = Execute("xdotool", new[] { "search", "--sync", "--name", "Pracownia Ortopedyczna" }).Output;
        Assert.Equal("Pracownia Ortopedyczna · Selsalin Desktop", Execute("xdotool", new[] { "getwindowname", window }).Output);
        // Return closes the message box, after which the run exits with 1.
        Execute("xdotool", new[] { "key", "--window", window, "Return" });
        Assert.Equal((1, ""), await run);
    }

    // Answers every request with the given status, Content-Length and body. A stalling server
    // sends the first bytes of the body and then nothing until it is disposed.
    private sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Start throws if another server still holds port 8109.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 8109);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Task serving;

        /// <summary>
        /// With stall set, body must hold at least 1024 bytes, since that slice is sent.
        /// </summary>
        internal LoopbackServer(string status, int length, byte[] body, bool stall)
        {
            listener.Start();
            serving = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    // Connections are served one after another, and the using blocks close each
                    // one, matching the Connection: close header.
                    using (TcpClient client = await listener.AcceptTcpClientAsync(stop.Token))
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader request = new StreamReader(stream))
                    {
                        // The request's lines end with an empty one; what it asks for doesn't matter.
                        while (!string.IsNullOrEmpty(await request.ReadLineAsync(stop.Token)))
                        {
                        }
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + length + "\r\nConnection: close\r\n\r\n");
                        await stream.WriteAsync(head, stop.Token);
                        await stream.WriteAsync(stall ? body.AsMemory(0, 1024) : body, stop.Token);
                        if (stall)
                        {
                            // Holds the connection open with the body unfinished until Dispose
                            // cancels.
                            await Task.Delay(Timeout.Infinite, stop.Token);
                        }
                    }
                }
            });
        }

        public void Dispose()
        {
            // Cancelling ends a stalled delay, which Stop alone would not, so Wait can return.
            stop.Cancel();
            listener.Stop();
            try
            {
                // The cancellation surfaces wrapped in AggregateException, which is ignored here.
                serving.Wait();
            }
            catch (AggregateException)
            {
            }
        }
    }
}

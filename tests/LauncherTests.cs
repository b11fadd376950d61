/*
 * Integration tests that copy the built launcher into a fresh temporary folder, point its Domain
 * setting at a loopback address, run it under mono and judge it by its Launcher.log and the files
 * it leaves behind. The update test serves a manifest and files with a python3 http.server and
 * uses stub Updater.exe and BlockStarPlanet.exe taken from the repository's stubs folder. Both
 * tests share only the helpers below, and every folder and port is fresh per test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BlockStarPlanet_Launcher.Tests
{
    // Each test starts the built Launcher.exe as users do: mono Launcher.exe in its own folder
    public class LauncherTests
    {
        static readonly string buildFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void StartsLogsAFailedManifestDownloadAndLaunchesTheGame()
        {
            // A free port with no server behind it makes the manifest request fail, so the
            // launcher must log the error and still start the game.
            string folder = NewLauncherFolder("http://127.0.0.1:" + FreePort() + "/");

            string log = RunLauncher(folder, "");

            Assert.Contains("Getting version data", log);
            Assert.Contains("System.Net.WebException", log);
            Assert.Contains("Launching the Game", log);
        }

        [Fact]
        public void UpdatesThroughTheUpdaterThenPlaysWithTheToken()
        {
            int port = FreePort();
            string served = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string folder = NewLauncherFolder("http://127.0.0.1:" + port + "/");
            // outside.txt sits beside the launcher folder, in the random parent made for this test
            // only, so its absence proves "../outside.txt" was not written.
            string outside = Path.Combine(Path.GetDirectoryName(folder), "outside.txt");
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old content");
            // A leftover temp file must also be gone after the update, not just the ones this run
            // creates.
            File.WriteAllText(Path.Combine(folder, "TempFile1.tmp"), "left from before");
            foreach (string stub in new[] { "Updater.exe", "BlockStarPlanet.exe" })
            {
                File.Copy(Path.Combine(RepoFolder(), "stubs", stub), Path.Combine(folder, stub));
            }

            string newEntry = Serve(served, "sub/new.txt", "new file");
            string oldEntry = Serve(served, "old.txt", "new content");
            string exeEntry = Serve(served, "tool.exe", "a program");
            string outsideEntry = Serve(served, "../outside.txt", "outside");
            // Inserting "x" makes the hash 33 characters long, so it can never match the served
            // bytes and bad.txt must be refused.
            string badEntry = Serve(served, "bad.txt", "served bytes").Replace("|files/bad.txt", "x|files/bad.txt");
            WriteManifest(served, newEntry, oldEntry, exeEntry, outsideEntry, badEntry);

            using (Process server = StartServer(served, port))
            {
                try
                {
                    string log = RunLauncher(folder, "debug");

                    Assert.Equal("new file", File.ReadAllText(Path.Combine(folder, "sub", "new.txt")));
                    Assert.Equal("new content", File.ReadAllText(Path.Combine(folder, "old.txt")));
                    // tool.exe is placed by the Updater process after the launcher exits, so the
                    // test polls instead of checking once.
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(folder, "tool.exe"))), "the Updater did not move tool.exe");
                    Assert.Equal("a program", File.ReadAllText(Path.Combine(folder, "tool.exe")));
                    Assert.False(File.Exists(outside));
                    Assert.False(File.Exists(Path.Combine(folder, "bad.txt")));
                    Assert.True(WaitFor(() => Directory.GetFiles(folder, "TempFile*.tmp").Length == 0), "temp files are left");
                    // Single requires exactly one Updater call line, whose arguments must end with
                    // the exe name and the passed-on "debug" flag.
                    string updaterLine = log.Split('\n').Single(line => line.StartsWith("With arguments: TempFile"));
                    Assert.EndsWith("tool.exe debug", updaterLine.Trim());
                    Assert.DoesNotContain("Launching the Game", log);

                    // Second run: all is up to date; a malformed last line is logged and the game still starts
                    WriteManifest(served, newEntry, oldEntry, exeEntry, outsideEntry, "not a manifest line");
                    // Same manifest and hashes as the first run, so nothing should download, and
                    // the bad final line must not stop the launch.
                    log = RunLauncher(folder, "alpha beta");

                    Assert.DoesNotContain("Downloading file", log);
                    Assert.Contains("IndexOutOfRangeException", log);
                    string gameArgs = Path.Combine(folder, "game-args.txt");
                    Assert.True(WaitFor(() => File.Exists(gameArgs)), "the game was not started");
                    // The stub game is expected to write its arguments here: the token followed by
                    // the launcher's own arguments.
                    Assert.Equal("YOUR_LAUNCH_TOKEN alpha beta", File.ReadAllText(gameArgs).Trim());
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        static string NewLauncherFolder(string domain)
        {
            // The extra random level gives each launcher folder a parent of its own.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "launcher");
            Directory.CreateDirectory(folder);
            // Launcher.exe needs the System.*.dll files from the build output next to it when run
            // from the copy.
            foreach (string file in Directory.GetFiles(buildFolder, "System.*.dll").Append(Path.Combine(buildFolder, "Launcher.exe")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(folder, "Launcher.exe.config"),
                "<configuration><appSettings><add key=\"Domain\" value=\"" + domain + "\" /></appSettings></configuration>");
            return folder;
        }

        static string RunLauncher(string folder, string args)
        {
            var info = new ProcessStartInfo("mono", "Launcher.exe " + args) { WorkingDirectory = folder, UseShellExecute = false };
            using (Process launcher = Process.Start(info))
            {
                // Fails the test if the launcher waits for input or hangs past 60 seconds.
                Assert.True(launcher.WaitForExit(60000), "the launcher did not exit by itself");
            }
            return File.ReadAllText(Path.Combine(folder, "Launcher.log"));
        }

        // Puts a file under files/ of the served folder; returns its manifest line
        static string Serve(string served, string relativePath, string content)
        {
            // Only the file name is kept under files/, so "sub/new.txt" and "../outside.txt" are
            // served as files/new.txt and files/outside.txt.
            string file = Path.Combine(served, "files", Path.GetFileName(relativePath));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            using (var md5 = MD5.Create())
            {
                // File.WriteAllText writes UTF-8 without a byte order mark, so hashing the UTF-8
                // bytes gives the MD5 of the served file.
                string hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
                // Line format is path|md5|url|length; with the ASCII contents used here, Length
                // equals the byte count, for example "new file" gives 8.
                return relativePath + "|" + hash + "|files/" + Path.GetFileName(relativePath) + "|" + content.Length;
            }
        }

        static void WriteManifest(string served, params string[] lines)
        {
            Directory.CreateDirectory(Path.Combine(served, "launcher", "v4"));
            // Lines are CRLF-separated with a trailing CRLF, at the launcher/v4/content.txt path
            // under the served root.
            File.WriteAllText(Path.Combine(served, "launcher", "v4", "content.txt"), string.Join("\r\n", lines) + "\r\n");
        }

        static Process StartServer(string served, int port)
        {
            Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + served) { UseShellExecute = false });
            // Polls until a TCP connection succeeds, since the server process starts listening
            // some time after it starts.
            Assert.True(WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }), "the test server did not start");
            return server;
        }

        static bool WaitFor(Func<bool> condition)
        {
            // At most 100 failed checks 100 ms apart, about 10 seconds, then one final check
            // decides.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped so the port can be
            // taken by the server or left idle.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string RepoFolder()
        {
            string folder = buildFolder;
            // Walks up from the build output until a folder containing stubs is found.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }
    }
}

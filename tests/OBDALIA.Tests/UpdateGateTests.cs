using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OBDALIA.Game;
using UnityEngine.StandIn;
using Xunit;

namespace OBDALIA.Tests
{
    /// <summary>The replacement update server, served by python's own file server on a free loopback port.</summary>
    public sealed class UpdateServer : IDisposable
    {
        readonly Process _server;
        public readonly int Port;

        public UpdateServer()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped so that
            // Python can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Goes up five directories from the test binaries to reach the stubs/update-server
            // folder that gets served.
            string folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/update-server"));
            _server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + Port + " --bind 127.0.0.1 --directory " + folder)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Polls up to 100 times, 50 ms apart (about five seconds), and returns on the first
            // connection that succeeds; if none does, the constructor throws.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            throw new InvalidOperationException("Le serveur de mise à jour n'a pas démarré.");
        }

        public void Dispose()
        {
            // Waiting for exit after Kill means the process has really ended before the next
            // fixture or test run uses the port.
            _server.Kill();
            _server.WaitForExit();
        }
    }

    /// <summary>The game started on a stand-in device, Android unless named, against the replacement server.</summary>
    public class UpdateGateTests : IClassFixture<UpdateServer>
    {
        readonly UpdateServer _server;

        public UpdateGateTests(UpdateServer server)
        {
            _server = server;
        }

        /// <summary>Plays the gate with these device settings; what the device printed comes back.</summary>
        string Play(Action<PlayedGame> steps, string installed, string allowed = "1", int port = 0, string platform = "Android")
        {
            Settings.Set("OBDALIA_PLATFORM", platform);
            Settings.Set("OBDALIA_ANDROID_VERSION_CODE", installed);
            Settings.Set("OBDALIA_ANDROID_INSTALL_ALLOWED", allowed);
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                using (var game = new PlayedGame())
                {
                    Settings.Set("OBDALIA_CACHE_PATH", game.Folder.Path);
                    // Off Android, the installed build is the one the build stamp file names.
                    File.WriteAllText(game.Folder.File(UpdateGate.BuildStampFile), installed);
                    Settings.Set("OBDALIA_APP_PATH", game.Folder.Path);
                    // A port of 0 means the fixture's server; any other value sends the gate to
                    // that port instead.
                    Settings.Set("OBDALIA_URL_MAP", UpdateGate.BaseUrl + "=http://127.0.0.1:" + (port == 0 ? _server.Port : port) + "/");
                    OBDALIA.Player.Player.Start();
                    // Gives the gate 0.2 s to contact the server before the test's steps run.
                    game.Do("wait 0.2");
                    steps(game);
                }
            }
            finally
            {
                Console.SetOut(console);
                foreach (string name in new[] { "OBDALIA_PLATFORM", "OBDALIA_ANDROID_VERSION_CODE", "OBDALIA_ANDROID_INSTALL_ALLOWED", "OBDALIA_CACHE_PATH", "OBDALIA_APP_PATH" })
                    Settings.Set(name, null);
            }
            return printed.ToString();
        }

        static void WaitFor(PlayedGame game, Func<bool> done)
        {
            // Gives up after 100 waits of 0.05 s, about five seconds of game time, and the final
            // Assert.True then fails the test.
            for (int i = 0; i < 100 && !done(); i++) game.Do("wait 0.05");
            Assert.True(done());
        }

        /// <summary>
        /// True once the gate has moved on to SampleScene.
        /// </summary>
        static bool OnBoard => Engine.CurrentScene == "SampleScene";

        [Fact]
        public void OlderBuildDownloadsAndOpensTheInstaller()
        {
            string apk = null;
            string printed = Play(game =>
            {
                game.Shown("Version 1.1 (build 2).\nVous avez le build 1.");
                game.Click("Oui");
                apk = Path.Combine(game.Folder.Path, "OBDALIA-1.1.apk");
                WaitFor(game, () => Engine.Shown.Any(d => d.Text == "Ouverture de l'installeur…") && File.Exists(apk));
                // The file on disk must be exactly 119 bytes.
                Assert.Equal(119, new FileInfo(apk).Length);
            }, "1");
            // The install intent must point at the cached APK through the file provider content
            // URI.
            Assert.Contains("startActivity action=android.intent.action.VIEW data=content://fr.obdalia.game.fileprovider/cache/OBDALIA-1.1.apk"
                            + " type=application/vnd.android.package-archive flags=0x10000001", printed);
        }

        [Fact]
        public void RefusedPermissionOpensTheSettingsAndLetsThePlayerIn()
        {
            string printed = Play(game =>
            {
                game.Click("Oui");
                WaitFor(game, () => Engine.Shown.Any(d => d.Text == "Continuer sans mettre à jour"));
                game.Click("Continuer sans mettre à jour");
                game.Do("wait 0.1");
                Assert.True(OnBoard);
            }, "1", allowed: "0");
            Assert.Contains("startActivity action=android.settings.MANAGE_UNKNOWN_APP_SOURCES data=package:fr.obdalia.game", printed);
        }

        [Fact]
        public void NoEntersTheBoard()
        {
            string printed = Play(game =>
            {
                game.Click("Non");
                game.Do("wait 0.1");
                Assert.True(OnBoard);
            }, "1");
            // Declining must launch no activity at all.
            Assert.DoesNotContain("startActivity", printed);
        }

        [Fact]
        public void OlderDesktopBuildOpensTheDownloadPage()
        {
            string printed = Play(game =>
            {
                game.Shown("Version 1.1 (build 2).\nVous avez le build 1.");
                game.Click("Ouvrir la page");
                game.Do("wait 0.1");
                Assert.True(OnBoard);
            }, "1", platform: "LinuxPlayer");
            Assert.Contains("OpenURL " + UpdateGate.BaseUrl, printed);
        }

        [Fact]
        public void GateLetsThePlayerInWhenNoUpdateIsOffered()
        {
            // With build 2 installed, or with the gate pointed at port 9 instead of the fixture's
            // server, the gate goes straight to the board.
            Play(game => Assert.True(OnBoard), "2");
            Play(game => Assert.True(OnBoard), "1", port: 9);
        }
    }
}

/*
 * Tests the launcher's Game class against a throwaway install folder. Each start test copies
 * GameClient.exe from the test output to the path Game expects, starts it, and reads back the
 * record file that Run waits for. The fullscreen test changes real registry state through Game.
 * The port test uses a loopback listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Reborn.Launcher;
using Xunit;

namespace Reborn.Tests
{
    /// <summary>Game z Admin.cs se stand-inem klienta (GameClient.exe) jako reexe.exe a Test2021/RagexeRE.exe.</summary>
    public sealed class GameTests : IDisposable
    {
        /// <summary>
        /// The Guid in the name gives every test instance its own folder, so tests cannot see each
        /// other's files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "reborn-game-" + Guid.NewGuid().ToString("N"));

        public GameTests()
        {
            // File.Copy does not create folders, so Test2021 must exist before the test client is
            // copied to Game.TestExe(dir).
            Directory.CreateDirectory(Path.Combine(dir, "Test2021"));
        }

        public void Dispose()
        {
            // An IOException is ignored, so a file that a client process still holds does not fail
            // the cleanup.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        static string Client { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameClient.exe"); } }

        /// <summary>Čeká na záznam stand-inu: pracovní složka a argumenty.</summary>
        static string[] Run(string exe)
        {
            string rec = Path.ChangeExtension(exe, ".run.txt");
            // Polls up to 200 times at 50 ms, about 10 seconds. If the file never appears,
            // ReadAllLines throws and the test fails.
            for (int i = 0; i < 200 && !File.Exists(rec); i++) Thread.Sleep(50);
            // Gives the writer time to finish the file after it first shows up.
            Thread.Sleep(100);
            string[] lines = File.ReadAllLines(rec);
            // Deleting the record lets a later start in the same test wait for a fresh one.
            File.Delete(rec);
            return lines;
        }

        [Fact]
        public void Start_RunsClientWithArgumentsAndFolder()
        {
            string exe = Path.Combine(dir, "reexe.exe");
            File.Copy(Client, exe);
            Game.Start(dir, false);
            Assert.Equal(new[] { dir, "" }, Run(exe));
            Game.Start(dir, true);
            Assert.Equal(new[] { dir, "-Replay" }, Run(exe));

            File.Copy(Client, Game.TestExe(dir));
            Game.StartTest(dir);
            Assert.Equal(new[] { Path.Combine(dir, "Test2021"), "1sak1" }, Run(Game.TestExe(dir)));
        }

        [Fact]
        public void Start_MissingClientThrows()
        {
            Assert.Equal("Chybí reexe.exe – spusť opravu instalace.",
                Assert.Throws<FileNotFoundException>(() => Game.Start(dir, false)).Message);
            Assert.Contains("Testovací klient není nainstalovaný",
                Assert.Throws<FileNotFoundException>(() => Game.StartTest(dir)).Message);
        }

        [Fact]
        public void Fullscreen_RoundTripsAndResetRemovesKey()
        {
            Game.SetFullscreen(true);
            Assert.True(Game.GetFullscreen());
            Game.SetFullscreen(false);
            Assert.False(Game.GetFullscreen());
            // ResetRegistry returns a count that must include the fullscreen value. After that,
            // GetFullscreen reports null.
            Assert.True(Game.ResetRegistry() >= 1);
            Assert.Null(Game.GetFullscreen());
        }

        [Fact]
        public void TestPort_OpenAndClosed()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            Assert.True(Game.TestPort("127.0.0.1", port));
            l.Stop();
            // After Stop nothing listens on that port, so the connection attempt must report
            // closed.
            Assert.False(Game.TestPort("127.0.0.1", port));
        }
    }
}

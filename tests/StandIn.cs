using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PBZSaveTool.Tests
{
    /// <summary>
    /// A fresh data folder for one test: LocalApplicationData points into it (Mono reads
    /// XDG_DATA_HOME), so discovery, settings and default backups see only what the test puts
    /// there; xunit.runner.json therefore runs the tests one at a time. Saves are written by the
    /// stand-in game from the sample records in stubs/saves.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pbz-test-" + Guid.NewGuid().ToString("N"));
        public string Data { get { return Path.Combine(Root, "data"); } }
        public string Backups { get { return Path.Combine(Root, "backups"); } }

        public Sandbox()
        {
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        }

        /// <summary>
        /// Records are given as NAME=SAMPLE, SAMPLE naming a file of stubs/saves without ".json".
        /// </summary>
        public string WriteSave(string relativePath, params string[] records)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string arguments = "write \"" + path + "\"";
            foreach (string record in records) { string[] parts = record.Split('='); arguments += " \"" + parts[0] + "=" + Path.Combine(Stubs, "saves", parts[1] + ".json") + "\""; }
            using (Process game = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "PBZ"), arguments) { UseShellExecute = false }))
            {
                game.WaitForExit();
                Assert.Equal(0, game.ExitCode);
            }
            return path;
        }

        public string WriteSampleSave(string relativePath)
        {
            return WriteSave(relativePath, "SaveGameInfo=SaveGameInfo", "ManualSave0=AlreadyCollected", "AutoSave0=NeedsRepair", "AutoSave1=AlreadyEligible");
        }

        /// <summary>
        /// The stand-in game with no arguments runs as the process PBZ until it is killed.
        /// </summary>
        public static Process StartGame()
        {
            Process game = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "PBZ")) { UseShellExecute = false });
            for (int i = 0; i < 100 && !BackupService.IsGameRunning(); i++) System.Threading.Thread.Sleep(20);
            return game;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static string FindStubs()
        {
            for (DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
                if (File.Exists(Path.Combine(directory.FullName, "stubs", "PBZ.c"))) return Path.Combine(directory.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ not found above the test folder.");
        }
    }
}

/*
 * Runs the built Updater.exe as a child process, either alone or through MainStub.exe, and checks
 * exit codes, standard output, updater.log in the binary folder and the files under a new random
 * temp folder. Update points the stub at paths inside that folder. It passes /usr/bin/touch as the
 * program to start and dir/started as its argument, so a successful start shows up as a new file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace CybeZo.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// The trailing slash lets executable and log names be appended directly.
        /// </summary>
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory + "/";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder,
        /// which is not removed afterwards.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private string output;

        private int Run(string exe, string args)
        {
            var info = new ProcessStartInfo(bin + exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            using (var process = Process.Start(info))
            {
                // Closing stdin gives the child end-of-input at once; stdout is read fully before
                // WaitForExit so a full pipe cannot stall the child.
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private int Update(string zip)
        {
            // With dir D and zip update.zip, this runs MainStub with "<bin>Updater.exe demo D/app
            // D/store D/update.zip /usr/bin/touch D/started", and the stub forwards args 2 to 6 to
            // Update.
            return Run("MainStub.exe", string.Format("{0}Updater.exe demo {1}/app {1}/store {1}/{2} /usr/bin/touch {1}/started", bin, dir, zip));
        }

        [Fact]
        public void ExitsWithoutName()
        {
            Assert.Equal(1, Run("Updater.exe", ""));
        }

        [Fact]
        public void ExitsWhenMainProgramDoesNotListen()
        {
            // Nothing is hosted at the demo address, so the updater's call fails with a refused
            // connection.
            Assert.Equal(1, Run("Updater.exe", "demo"));
            Assert.Contains("Connection refused", output);
        }

        [Fact]
        public void UpdateCopiesTheZipOverTheInstallFolderAndStartsTheProgram()
        {
            Directory.CreateDirectory(dir + "/store/Extract/sub");
            Directory.CreateDirectory(dir + "/app");
            // The zip holds a.txt and sub/b.txt, and app already holds an older a.txt that must be
            // overwritten.
            File.WriteAllText(dir + "/store/Extract/a.txt", "new");
            File.WriteAllText(dir + "/store/Extract/sub/b.txt", "b");
            File.WriteAllText(dir + "/app/a.txt", "old");
            ZipFile.CreateFromDirectory(dir + "/store/Extract", dir + "/update.zip");
            Assert.Equal(0, Update("update.zip"));
            Assert.Equal("new", File.ReadAllText(dir + "/app/a.txt"));
            Assert.Equal("b", File.ReadAllText(dir + "/app/sub/b.txt"));
            // The started program runs on its own, so this polls for its file for up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(dir + "/started"), 5000));
            var log = File.ReadAllText(bin + "updater.log");
            Assert.Contains(string.Format("ParamReceived : {0}/app , {0}/store , {0}/update.zip, /usr/bin/touch , {0}/started", dir), log);
            Assert.Contains("Copy - " + dir + "/app/a.txt", log);
            Assert.Contains("Copy - " + dir + "/app/sub/b.txt", log);
        }

        [Fact]
        public void UpdateWithoutZipCopiesAndStartsNothing()
        {
            Assert.Equal(1, Update("missing.zip"));
            Assert.Contains("missing.zip", output);
            // The pause gives any stray process time to create files before the folder is checked
            // for being empty.
            Thread.Sleep(500);
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CybeZo.Tests
{
    public class UpdaterTests
    {
        private static string output;

        private static int Run(string exe, string args)
        {
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            using (var process = Process.Start(info))
            {
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ExitsWithoutName()
        {
            Assert.Equal(1, Run("Updater.exe", ""));
        }

        [Fact]
        public void ExitsWhenMainProgramDoesNotListen()
        {
            Assert.Equal(1, Run("Updater.exe", "demo"));
            Assert.Contains("Connection refused", output);
        }
    }
}

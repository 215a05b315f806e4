using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Syvara.PcRemote.Tests
{
    /// <summary>The command-line modes, through Program.Main as a user starts them.</summary>
    public class ModeTests
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        static int Start(string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "Syvara.PcRemote.exe") + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void SelfTestPrintsItsChecksAndPasses()
        {
            string output;
            Assert.Equal(0, Start("--self-test", out output));
            Assert.Contains("pairing key: ok", output);
            Assert.Equal(6, output.Trim().Split('\n').Length);
        }

        [Fact]
        public void ControlledWindowTestReadsItsSubtitleLine()
        {
            string output, jpeg = Path.Combine(Path.GetTempPath(), "syvara-controlled-" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                Assert.Equal(0, Start("--controlled-window-test \"" + jpeg + "\"", out output));
                Assert.True(new FileInfo(jpeg).Length > 0, output);
            }
            finally { File.Delete(jpeg); }
        }

        [Fact]
        public void UiSmokeWritesThePreview()
        {
            string output, preview = Path.Combine(Folder, "ui-preview.png");
            File.Delete(preview);
            Assert.Equal(0, Start("--ui-smoke", out output));
            Assert.True(File.Exists(preview));
        }
    }
}

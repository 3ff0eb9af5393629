/*
 * End-to-end tests that launch the built SrtFlexVlc.exe under mono with a chosen registry
 * directory, then check its exit code and standard output. The run helper points
 * MONO_REGISTRY_PATH at either the checked-in stub registry or a temporary one. It reads output
 * asynchronously and can press Return on the missing-VLC dialog through xdotool. Tests that need
 * their own registry create a temporary directory with tempRegistry and delete it when they
 * finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SrtFlexVlc.Tests
{
    public class SrtFlexVlcTests
    {
        /// <summary>
        /// Four levels up from the test output directory. It serves as the working directory, so
        /// relative paths such as stubs/registry and stubs/vlc.exe resolve.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        static int run(string registry, string args, out string output, bool pressDialog = false)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SrtFlexVlc.exe") + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = Root;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(info))
            {
                try
                {
                    // Reading starts before any waiting, so the child cannot block on a full
                    // output pipe while the test waits for it to exit.
                    var read = process.StandardOutput.ReadToEndAsync();
                    if (pressDialog)
                    {
                        // Waits up to 30 seconds for a window titled "VLC was not found" and sends
                        // Return to it. A nonzero exit from xdotool fails the test.
                        Process xdotool = Process.Start("timeout", "30 xdotool search --sync --name \"VLC was not found\" key --window %1 Return");
                        xdotool.WaitForExit();
                        Assert.Equal(0, xdotool.ExitCode);
                    }
                    Assert.True(process.WaitForExit(30000) && read.Wait(30000));
                    output = read.Result;
                    return process.ExitCode;
                }
                finally
                {
                    // Runs even when an assertion throws, so a hung child does not outlive the
                    // test.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }

        static string tempRegistry()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void OpensStreamInVlc()
        {
            Assert.Equal(0, run("stubs/registry", "\"srtflex://127.0.0.1:9000?passphrase=se cr=et\\\"x&latency=200&nocache\"", out string output));
            // The passphrase keeps its space, '=' and escaped quote as one argument, and the
            // valueless nocache parameter is not passed to VLC.
            Assert.EndsWith("Executing VLC: stubs/vlc.exe\n--passphrase\nse cr=et\"x\n--latency\n200\nsrt://127.0.0.1:9000\n", output);
        }

        [Theory]
        [InlineData("", "")]
        [InlineData("http://127.0.0.1:9000?passphrase=abc", "Argument need to be a valid srtflex url")]
        [InlineData("srtflex://127.0.0.1:9000?latency=200", "Url does not contain a passphrase")]
        [InlineData("srtflex://127.0.0.1:9000/passphrase=abc", "No parameters in url")]
        public void PrintsUsageOnBadInput(string args, string reason)
        {
            // Every bad-input case exits with 255, and the reason is the last output line, after a
            // tab.
            Assert.Equal(255, run("stubs/registry", args, out string output));
            Assert.Contains("USAGE: SrtFlexVlc.exe", output);
            Assert.EndsWith("\t" + reason + "\n", output);
            Assert.DoesNotContain("Executing VLC", output);
        }

        [Fact]
        public void ShowsErrorWhenVlcIsMissing()
        {
            string registry = tempRegistry();
            // An empty registry yields no VLC path; pressDialog dismisses the error dialog so the
            // process can exit.
            Assert.Equal(255, run(registry, "srtflex://127.0.0.1:9000?passphrase=abc", out string output, true));
            Assert.DoesNotContain("Executing VLC", output);
            Directory.Delete(registry, true);
        }

        [Fact]
        public void FindsVlcInWow6432Node()
        {
            string registry = tempRegistry();
            string key = Path.Combine(registry, "LocalMachine/software/wow6432node/videolan/vlc");
            Directory.CreateDirectory(key);
            // The empty name marks the key's default value, which holds the absolute stub VLC
            // path.
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"\" type=\"string\">" + Path.Combine(Root, "stubs/vlc.exe") + "</value></values>");
            Assert.Equal(0, run(registry, "srtflex://127.0.0.1:9000?passphrase=abc", out string output));
            Assert.EndsWith("\nsrt://127.0.0.1:9000\n", output);
            Directory.Delete(registry, true);
        }
    }
}

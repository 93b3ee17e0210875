/*
 * Runs each part's built console program under `script` with the libraries in stubs/ and a set of
 * sensors, feeds its prompts and checks the text it prints. Run builds the path and environment
 * and returns the captured output; each test picks a part and input and matches expected lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ConsoleApplication1.Tests
{
    /// <summary>
    /// Starts each built program on the VISA stand-in in stubs/, types the answers at its
    /// prompts and a key, and checks what it prints.
    /// </summary>
    public class ProgramTests
    {
        // tests/bin/<configuration>/net10.0/
        static readonly DirectoryInfo outputDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        /// <summary>
        /// Four levels up from the net10.0 folder (configuration, bin, tests) is the folder that
        /// holds the parts and stubs/.
        /// </summary>
        static readonly string root = outputDir.Parent.Parent.Parent.Parent.FullName;

        static string Run(string part, string input)
        {
            // Reuses the test build's configuration name, so a Debug test run starts the Debug
            // build of each part.
            string dll = Path.Combine(root, part, "src", "ConsoleApplication1", "bin", outputDir.Parent.Name, "net10.0", "ConsoleApplication1.dll");
            // `script -qec` runs the command inside a pseudo-terminal, so the program sees a
            // terminal rather than a pipe; -e passes on the child's exit code, which the assertion
            // below checks.
            var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet \"" + dll + "\"", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The loader searches stubs/ first, so the program loads the libraries there.
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");
            start.Environment["VISA_STUB_SENSORS"] = "PLS-06:4440001,PLS-50:5550123";
            start.Environment["VISA_STUB_INPUT_DBM"] = "-12.5";
            using (Process process = Process.Start(start))
            {
                // The answers at the prompts, then the key that ends the program.
                process.StandardInput.Write(input + "x");
                process.StandardInput.Close();
                // Reading all output before waiting keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void Part001PrintsIdentityUnitsAndFiveReadings()
        {
            string output = Run("001_ConsoleApplication1", "5550123\n3\n");

            // 5550123 matches the PLS-50 entry in the sensor list set above.
            Assert.Contains("IDN: Stand-in,PLS-50,5550123,", output);
            Assert.Contains("units: DBM", output);
            Assert.Equal(5, Regex.Matches(output, "power = -12.50").Count);
            Assert.Equal(2, Regex.Matches(output, "Error: 0,").Count);
        }

        [Fact]
        public void Part002DecodesTheTraceAndFetchesTheResult()
        {
            string output = Run("002_ConsoleApplication1", "4440001\n");

            Assert.Contains("IDN: Stand-in,PLS-06,4440001,", output);
            Assert.Equal(100, Regex.Matches(output, "-12.5 ").Count);
            Assert.Contains("Result: -12.50", output);
            Assert.Contains("0,\"No error\"", output);
        }

        /// <summary>
        /// 7770001 is not in the sensor list, so opening it fails and no identity is printed.
        /// </summary>
        [Theory]
        [InlineData("001_ConsoleApplication1", "7770001\n1\n")]
        [InlineData("002_ConsoleApplication1", "7770001\n")]
        public void SensorNotAttachedShowsTheOpenStatus(string part, string input)
        {
            string output = Run(part, input);

            Assert.Contains("viOpen: VI_ERROR_RSRC_NFOUND", output);
            Assert.DoesNotContain("IDN:", output);
        }
    }
}

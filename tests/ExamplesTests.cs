using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Examples.Tests
{
    // Each test runs one built example as a user would, against the instrument stand-in started on a
    // loopback address of its own, and checks what the example prints or writes.
    public class ExamplesTests
    {
        private const string Identity = "VnaSim,VNA stand-in,000001,1.0";

        // tests/bin/<configuration>/net10.0/
        private static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Four parents up from tests/bin/&lt;configuration&gt;/net10.0/ is the folder that holds
        /// tests and the example folders.
        /// </summary>
        private static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;

        private static Process Start(string folder, string name, string workingDirectory, params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Each project's dll is looked up under its own bin folder for the configuration the
            // tests were built in, which is the name of Output.Parent.
            start.ArgumentList.Add(Path.Combine(Root, folder, "bin", Output.Parent.Name, "net10.0", name + ".dll"));
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            Process process = Process.Start(start);
            // Closing input at once means any read of standard input by the process meets its end
            // instead of waiting.
            process.StandardInput.Close();
            return process;
        }

        // Runs the example in an empty folder of its own, under the tests' output, and returns what it printed and that folder.
        // The instrument lacks the commands named in lacking.
        private static (string Printed, string Folder) Run(string folder, string name, int host, bool withInstrument = true, params string[] lacking)
        {
            string address = "127.0.0." + host;
            string workingDirectory = Path.Combine(Output.FullName, "run" + host);
            if (Directory.Exists(workingDirectory))
            {
                // Removing leftovers from an earlier run keeps an old file from satisfying a file
                // assertion.
                Directory.Delete(workingDirectory, true);
            }
            Directory.CreateDirectory(workingDirectory);
            Process instrument = withInstrument ? Start("stubs/VnaSim", "VnaSim", workingDirectory, [address, .. lacking]) : null;
            try
            {
                if (instrument != null)
                {
                    Assert.StartsWith("VnaSim listening on " + address, instrument.StandardOutput.ReadLine());
                }
                Process example = Start(folder, name, workingDirectory, "TCPIP0::" + address + "::INSTR");
                // The read to the end starts before the wait, so a full output pipe cannot stall
                // the example while the test waits for it to exit.
                var printed = example.StandardOutput.ReadToEndAsync();
                bool ended = example.WaitForExit(60000);
                if (!ended)
                {
                    example.Kill();
                }
                Assert.True(ended, name + " did not end");
                return (printed.Result, workingDirectory);
            }
            finally
            {
                instrument?.Kill();
            }
        }

        private static string[] Lines(string folder, string file)
        {
            return File.ReadAllLines(Path.Combine(folder, file));
        }

        // Against an instrument that lacks the command, the example prints the error queue, ends without a failure and writes no file.
        private static void AssertTheErrorQueueAndNoFile(string folder, string name, int host, string command, string file)
        {
            (string printed, string workingDirectory) = Run(folder, name, host, true, command);
            Assert.Contains("Error Queue: undefined command " + command, printed);
            Assert.DoesNotContain("Something didn't work!!", printed);
            // Run created the folder empty, so any such file could only have come from the
            // example.
            Assert.False(File.Exists(Path.Combine(workingDirectory, file)));
        }

        [Fact]
        public void Example1PrintsTheIdentity()
        {
            Assert.Contains("Response to *IDN?:\n" + Identity + "\n", Run("001_Example1", "Example1", 2).Printed);
        }

        [Fact]
        public void Example2PrintsRepliesAndTheErrorQueue()
        {
            string printed = Run("002_Example2", "Example2", 3).Printed;
            Assert.Contains("Response to *IDN?:\n" + Identity + "\n", printed);
            Assert.Contains("Response to OID:\nVNA stand-in 1.0\n", printed);
            Assert.Contains("Response to *OPT?:\nNONE\n", printed);
            Assert.Contains("Test ABC:\nError Queue: undefined command ABC\n", printed);
            Assert.Contains("Test CH3:\nOK\n", printed);
        }

        [Fact]
        public void Example3ListsTheCommands()
        {
            string[] list = Lines(Run("006_Example3", "Example3", 4).Folder, "List.txt");
            Assert.Contains("LIST", list);
            Assert.Contains("OFD", list);
            AssertTheErrorQueueAndNoFile("006_Example3", "Example3", 9, "LIST", "List.txt");
        }

        [Fact]
        public void Example4WritesTheSmithChartInBothLanguages()
        {
            string[] lines = Lines(Run("003_Example4", "Example4", 5).Folder, "OFD.txt");
            int lightning = Array.IndexOf(lines, "Lightning Results");
            Assert.Equal("Native Results", lines[0]);
            // The lines between the two headings are the native values, ten of them. The lines
            // after Lightning Results must match them one for one.
            double[] native = lines[1..lightning].Select(line => double.Parse(line, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(10, native.Length);
            Assert.Equal(native, lines[(lightning + 1)..].Select(line => double.Parse(line, CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void Example5WritesMagnitudeAndPhaseFromBinaryDoubles()
        {
            string[] lines = Lines(Run("004_Example5", "Example5", 6).Folder, "OFD.txt");
            Assert.Equal("Native Results (Mag-Phase)", lines[0]);
            double[] values = lines[1..].Select(double.Parse).ToArray();
            Assert.Equal(16, values.Length);
            Assert.All(values, value => Assert.True(double.IsFinite(value)));
            // Values alternate magnitude and phase, so the odd indexes hold phases: 16 values make
            // eight pairs.
            Assert.All(values.Where((value, index) => index % 2 == 1), phase => Assert.InRange(phase, -180, 180));
        }

        [Fact]
        public void Example7aSavesTheScreenAsABitmap()
        {
            byte[] bitmap = File.ReadAllBytes(Path.Combine(Run("005_Example7a", "Example7a", 7).Folder, "VS.bmp"));
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bitmap, 0, 2));
            // Bytes 2 to 5 of a bitmap's file header hold the file size, which must equal the
            // number of bytes read.
            Assert.Equal(bitmap.Length, BitConverter.ToInt32(bitmap, 2));
            // A bitmap's 14-byte file header and 40-byte info header fill the first 54 bytes. The
            // pixel data after them must not repeat one byte value throughout.
            Assert.True(bitmap.Skip(54).Distinct().Count() > 1, "the screen is one colour throughout");
            AssertTheErrorQueueAndNoFile("005_Example7a", "Example7a", 10, "OBMP", "VS.bmp");
        }

        [Fact]
        public void ExampleReportsAnInstrumentThatIsNotThere()
        {
            Assert.Contains("Visa caught an error!!", Run("001_Example1", "Example1", 8, false).Printed);
        }
    }
}

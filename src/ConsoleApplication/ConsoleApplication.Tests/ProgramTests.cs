/*
 * Runs the built console program as its own dotnet process inside a fresh temporary folder tree
 * and checks the CSV files it leaves behind. Each test prepares its input files under the
 * temporary root, starts the program three folders below that root, and then reads the program's
 * output from the root's Reports folder. The root is deleted recursively in Dispose. One test
 * lists bundles to install and expects one report row for each. The other gives no list and
 * expects the error file instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace ConsoleApplication.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty root and
        /// never sees another test's files.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        // Starts the built program three folders below the root, as from bin/Debug, and presses Enter.
        private void Run()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ConsoleApplication.dll"))
            {
                WorkingDirectory = Directory.CreateDirectory(Path.Combine(root, "a", "b", "c")).FullName,
                RedirectStandardInput = true
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.WriteLine();
                // Waiting at most 60 seconds makes a program that never exits fail the test
                // instead of hanging the run.
                Assert.True(process.WaitForExit(60000));
            }
        }

        [Fact]
        public void InstallsEachListedBundleAndReportsARowEach()
        {
            string bundle = Path.Combine(root, "bundle.zip");
            using (var archive = ZipFile.Open(bundle, ZipArchiveMode.Create))
            {
                archive.CreateEntry("form.xml");
            }
            string broken = Path.Combine(root, "broken.zip");
            File.WriteAllText(broken, "no bundle");
            string missing = Path.Combine(root, "missing.zip");
            Directory.CreateDirectory(Path.Combine(root, "CSVCodes"));
            // The list holds one valid zip with a single empty entry, a blank line, a file that is
            // not a zip, and a path to a file that does not exist.
            File.WriteAllLines(Path.Combine(root, "CSVCodes", "BundlesLocations.csv"), new[] { bundle, "", broken, missing });

            Run();

            string[] report = File.ReadAllLines(Path.Combine(root, "Reports", "BundleInstallerReport.csv"));
            // The report has a header plus three rows, so the blank line must produce no row.
            Assert.Equal(4, report.Length);
            Assert.Equal("Code,Installed,Error", report[0]);
            // A successful install is written with ", " separators, the value true, and an empty
            // error column.
            Assert.Equal(bundle + ", true, ", report[1]);
            // Failed bundles must carry false and a non-empty error text.
            Assert.Matches("^" + Regex.Escape(broken) + ", false, .+", report[2]);
            Assert.Matches("^" + Regex.Escape(missing) + ", false, .+", report[3]);
        }

        [Fact]
        public void WritesTheErrorFileWhenTheRunFails()
        {
            // No CSVCodes/BundlesLocations.csv exists here, so the run is expected to fail and
            // name that file in the error report.
            Run();

            Assert.Contains("BundlesLocations.csv", File.ReadAllText(Path.Combine(root, "Reports", "c#Error.csv")));
        }
    }
}

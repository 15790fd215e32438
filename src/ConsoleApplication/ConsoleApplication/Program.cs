/*
 * Reads a list of bundle file paths from a CSV under a root folder, installs each bundle onto a
 * Select server one at a time, and logs each result to a report CSV. Main starts one InstallBundle
 * call per path. Each call waits on the shared Data.activeInstallation flag, so the next install
 * begins only after the previous one clears it. Every outcome (authentication failure, success or
 * exception) increments Data.completedInstallCount, and Main polls that count against
 * totalInstallCount to know when to exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoftPro.ClientModel;
using SoftPro.Select.Client;
using SoftPro.Select.Client.Bundles;
using System.Security;
using System.Threading;
using System.IO;
using System.Security.Cryptography;




namespace ConsoleApplication1
{
    class Program
    {
        static DirectoryInfo myDirectory = new DirectoryInfo(Environment.CurrentDirectory);
        /// <summary>
        /// Three levels above the working directory: running from /work/Root/Proj/bin/Debug gives
        /// /work/Root. The CSVCodes input folder and the Reports output folder are resolved under
        /// it.
        /// </summary>
        static string rootDirectory = myDirectory.Parent.Parent.Parent.FullName;

        static void Main()
        {
            Console.WriteLine(rootDirectory);
            // Shows the root that will be used, then waits for Enter before any work starts.
            Console.ReadLine();
            try
            {
                Console.WriteLine("Starting Installer");
                Console.WriteLine(" Pulling Data");
                Data data = new Data();

                SetData(data);

                foreach (string bundle in data.bundles)
                {
                   // Not awaited: each call runs on this thread until its first await, so the next
                   // call blocks in its wait loop until the pending install finishes and clears
                   // the flag.
                   InstallBundle(data, bundle);
                }
                
                // Loops until every listed bundle has reported an outcome; with no lines in the
                // CSV both counts are 0 and this exits at once.
                while(data.completedInstallCount != data.totalInstallCount)
                {
                    Thread.Sleep(4000);
                    Console.WriteLine(" -Install Progress: " + data.completedInstallCount + " of " + data.totalInstallCount + " Complete");
                }

            }
            catch (Exception ex)
            {
                string reportPath = rootDirectory + @"/Reports";
                string fileName = @"/c#Error.csv";
                string fullPath = reportPath + fileName;

                Directory.CreateDirectory(reportPath);
                // Overwrites any earlier error file with only the message of the failure, such as
                // a missing bundle list.
                File.WriteAllText(fullPath, ex.Message);
            }
        }
        private static void ss_ChooseProfile(object sender, ChooseProfileEventArgs e)
        {
            // Picks the profile whose Path is exactly Default; if none matches, SelectedProfile is
            // left unchanged.
            var profile = e.AvailableProfiles.Where(t => t.Path == "Default").FirstOrDefault();

            if (profile != null)
            {
                e.SelectedProfile = profile;
                Console.WriteLine("Entered Profile: " + profile);
            }
        }

        private static void SetData(Data data)
        {
            using (StreamReader sr = new StreamReader(rootDirectory + @"/CSVCodes/BundlesLocations.csv"))
            {
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    // Only completely empty lines are skipped; whitespace-only lines and
                    // duplicates are kept, and each one is installed.
                    if (line != "")
                    {
                        data.bundles.Add(line);
                    }
                }
            }

            // Set once after reading, so Main's loop compares against the number of kept lines.
            data.totalInstallCount = data.bundles.Count;
        }

        private async static void InstallBundle(Data data, string bundleLocation)
        {
            // Polls the shared flag so only one install runs against the server at a time.
            while (data.activeInstallation)
            {
                Thread.Sleep(4000);
            }

            data.activeInstallation = true;
            Console.WriteLine(" - - Attempting install: " + bundleLocation);
            using (var ss = new SelectServer(new Uri("http://localhost:8094/Dev_KVSelect")))
            {
                ss.ChooseProfile += ss_ChooseProfile;
                string message;
                if (!ss.TryAuthenticate(out message))
                {
                    Console.WriteLine(" - - - Authentication Failed");

                    data.UnsuccessfulInstalls.Add(bundleLocation);
                    // The failed bundle still counts as completed and releases the flag; otherwise
                    // Main's wait loop and the next InstallBundle call would never end.
                    data.completedInstallCount++;
                    data.activeInstallation = false;

                    return;
                }

                Environment.SetEnvironmentVariable("SPS_DISABLECERTPIN", "1", EnvironmentVariableTarget.Process);

                try
                {
                    ss.EnsureAuthenticated();
                    Stream src = File.Open(bundleLocation, System.IO.FileMode.Open);

                    var manager = ss.GetService<IBundleManager>();
                    var p = new Progress<ProgressEventArgs>(ev => Console.WriteLine(ev.Message + " " + ev.Value));
                    var ct = new CancellationToken();

                    // Control returns to the caller here; the remaining lines run as a
                    // continuation once the install finishes.
                    await manager.InstallAsync(src, p, ct);

                    Program.AddCSVLine(bundleLocation + ", true, ");           

                    data.completedInstallCount++;
                    data.activeInstallation = false;
                    Console.WriteLine(" - - - Successful");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(String.Format("Exception: {0}", ex.Message));
                    // Failures are logged with the exception message in the Error column and still
                    // counted, so Main can finish.
                    Program.AddCSVLine(bundleLocation + ", false, " + ex.Message);
                    data.activeInstallation = false;
                    data.completedInstallCount++;
                }
            }
        }     

        private static void AddCSVLine(string line)
        {
            string reportPath = rootDirectory + @"/Reports";
            string fileName = @"/BundleInstallerReport.csv";
            string fullPath = reportPath + fileName;

            bool exists = System.IO.Directory.Exists(reportPath);

            if (!exists)
            {
                Directory.CreateDirectory(reportPath);
            }

            // Create a file to write to.  
            if (!File.Exists(fullPath))
            {
                // The header has no trailing newline because every appended row starts with one,
                // giving header, then a newline and row 1, then a newline and row 2.
                File.WriteAllText(fullPath, "Code,Installed,Error");
            }

            File.AppendAllText(fullPath, "\n" + line);
        }
    }

    class Data
    {
        public int totalInstallCount = 0;
        public List<string> bundles = new List<string>();
        public List<string> SuccessfulInstalls = new List<string>();
        public List<string> UnsuccessfulInstalls = new List<string>();
        public bool activeInstallation = false;

        public int completedInstallCount = 0;
        public bool installationsComplete = false;
    }
}

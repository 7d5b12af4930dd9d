using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Tests
{
    // Runs a built tool under mono as a user does, on this test's own copy of the sample WMI
    // repository and its own Mono registry.
    public abstract class ToolTest : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected string Repository => Path.Combine(Folder, "wmi-repository.xml");

        protected ToolTest()
        {
            Directory.CreateDirectory(Folder);
            // Tools write to this copy, so the sample repository stays unchanged across tests.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi-repository.xml"), Repository);
        }

        protected string Run(string exe, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // These variables point the tool at this test's copies of the repository and the Mono
            // registry.
            start.EnvironmentVariables["WMI_REPOSITORY"] = Repository;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the tool
                // while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        protected XElement[] Instances(string className) => XDocument.Load(Repository).Root.Elements(className).ToArray();

        public void Dispose() => Directory.Delete(Folder, true);
    }
}

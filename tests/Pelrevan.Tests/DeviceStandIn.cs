/*
 * Test helper that starts stubs/device.py under python3 with a port path and blocks until the
 * script prints its first line. Dispose stops the script with kill and waits for it to exit.
 * RepositoryRoot finds the script by climbing up from the test binaries' folder, and TemporaryPort
 * makes a new path for each instance.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Pelrevan.Tests
{
    /// <summary>
    /// Runs stubs/device.py, the controller stand-in, on a pseudo-terminal linked at Port.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        private readonly Process _process;

        public DeviceStandIn(string port)
        {
            Port = port;
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepositoryRoot(), "stubs", "device.py") + "\" \"" + port + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The first output line serves as the ready signal; null means standard output ended
            // before any line came.
            if (_process.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("the controller stand-in did not start");
            }
        }

        public string Port { get; private set; }

        public static string RepositoryRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "device.py")))
            {
                // Trimming the trailing slash first makes GetDirectoryName return the parent
                // folder rather than the same folder.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        public static string TemporaryPort()
        {
            // A GUID in the name gives each test its own link path in the temporary folder.
            return Path.Combine(Path.GetTempPath(), "pelrevan-port-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            // SIGTERM lets the stand-in remove its link.
            Process.Start("kill", _process.Id.ToString()).WaitForExit();
            _process.WaitForExit();
        }
    }
}

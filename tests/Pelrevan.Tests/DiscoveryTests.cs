/*
 * Discovery tests that feed rows to the System.Management searcher. The searcher answers a query
 * from <Class>.tsv in the folder named by WMI_DATA, so each test instance creates its own
 * temporary folder, points WMI_DATA at it, and clears both in Dispose. The tests cover which
 * device rows Discover turns into controllers, Utils.ScanProcess against process rows, and the
 * Utils helpers for PIDs and paths.
 */
using System;
using System.IO;
using System.Linq;
using Pelrevan.Communication.VCP;
using Xunit;

namespace Pelrevan.Tests
{
    public class DiscoveryTests : IDisposable
    {
        private readonly string _wmiData = Path.Combine(Path.GetTempPath(), "pelrevan-wmi-" + Guid.NewGuid().ToString("N"));

        public DiscoveryTests()
        {
            Directory.CreateDirectory(_wmiData);
            Environment.SetEnvironmentVariable("WMI_DATA", _wmiData);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", null);
            Directory.Delete(_wmiData, true);
        }

        private void WriteClass(string className, params string[] lines)
        {
            // The first line passed is the header of tab-separated property names, and each later
            // line is one instance.
            File.WriteAllLines(Path.Combine(_wmiData, className + ".tsv"), lines);
        }

        [Fact]
        public void DiscoverListsTheControllersBehindTheFtdiDriver()
        {
            // Only the COM7 and COM8 rows may come back. The test expects four rows to be dropped:
            // the row without a Name, the VID_0403 PID 6001 row, the USB-form row at COM5, and the
            // row whose Name has no port.
            WriteClass("Win32_PNPEntity",
                "DeviceID\tName",
                @"USB\VID_104D&PID_3002\UNNAMED",
                @"FTDIBUS\VID_104D+PID_3002+A1B2C3D4A\0000" + "\tUSB Serial Port (COM7)",
                @"FTDIBUS\VID_0403+PID_6001+A9Z8Y7X6A\0000" + "\tUSB Serial Port (COM9)",
                @"USB\VID_104D&PID_3002\A1B2C3D4A" + "\tUSB Serial Converter (COM5)",
                @"FTDIBUS\VID_104D+PID_3002+C3D4E5F6A\0000" + "\tUSB Serial Converter",
                @"FTDIBUS\VID_104D+PID_3003+B2C3D4E5F\0000" + "\tUSB Serial Port (COM8)");

            IInstrumentDiscovery[] found = new VCPWrap().Discover();

            Assert.Equal(new[] { "COM7", "COM8" }, found.Select(i => i.ComPort).ToArray());
            Assert.Equal(new[] { "CONEX-CC", "CONEX-PP" }, found.Select(i => i.InstumentType).ToArray());
            // The key joins port, type and the serial part of the DeviceID, which keeps its
            // backslash suffix.
            Assert.Equal(@"COM7: CONEX-CC (A1B2C3D4A\0000)", found[0].InstumentKey);
            Assert.Equal(@"B2C3D4E5F\0000", found[1].Serialnumber);
            Assert.All(found, i => Assert.Equal("VCP", i.PluginName));
            Assert.All(found, i => Assert.Equal("USB", i.CommunicationChannel));
        }

        [Fact]
        public void ScanProcessFindsTheProcessesThatRun()
        {
            // The second name contains a single quote. The shown searcher parses a quoted WHERE
            // value only when such a quote is escaped with a backslash, and it compares values
            // ignoring case.
            WriteClass("Win32_Process", "ProcessId\tName", "412\tgateway.exe", "977\tit's here.exe");

            Assert.True(Utils.ScanProcess("gateway.exe"));
            Assert.True(Utils.ScanProcess("it's here.exe"));
            Assert.False(Utils.ScanProcess("missing.exe"));
        }

        [Fact]
        public void UtilsRules()
        {
            Assert.Equal("AGILIS", Utils.GetControllerTypeFromPID(Utils.PID_AGILIS_UC2));
            Assert.Equal("ESP301", Utils.GetControllerTypeFromPID(Utils.PID_ESP301));
            Assert.Equal("CONEX-AGP", Utils.GetControllerTypeFromPID(Utils.PID_CONEX_AGP));
            Assert.Equal("POWER METER", Utils.GetControllerTypeFromPID(Utils.PID_POWER_METER));
            Assert.Equal("", Utils.GetControllerTypeFromPID("6001"));
            Assert.Equal("", Utils.GetControllerTypeFromPID(""));

            Assert.All(new[] { "3002", "3003", "3004", "3005", "3006" }, pid => Assert.True(Utils.IsCONEX(pid)));
            // IsCONEX accepts 3002 through 3006 and rejects the neighbours 3000 and 3001, the
            // other PIDs and an empty string.
            Assert.DoesNotContain(new[] { "3000", "3001", "CEC7", "6001", "" }, Utils.IsCONEX);

            Assert.Equal(@"C:\Program Files\", Utils.GetParentFolder(@"C:\Program Files\Pelrevan\"));
            Assert.Equal(@"C:\Program Files\", Utils.GetParentFolder(@"C:\Program Files\Pelrevan"));

            // The folder ends with a backslash and is a prefix of the full path of the running
            // assembly.
            string folder = Utils.GetExeFolder();
            Assert.EndsWith(@"\", folder);
            Assert.StartsWith(folder, Utils.GetExePath());
            Assert.EndsWith("Pelrevan.dll", Utils.GetExePath());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Diagnostics.Logging.Applet;
using Xunit;

namespace Pelrevan.Tests
{
    public class LoggingTests : IDisposable
    {
        private readonly string _folder;

        public LoggingTests()
        {
            LogManager.Reset();
            _folder = Path.Combine(Path.GetTempPath(), "pelrevan-log-" + Guid.NewGuid().ToString("N")) + "/";
            LogManager.Instance.SetBaseProperty(FileLoggingMethod.LOG_FILE_PATH_PROPERTY, _folder);
        }

        public void Dispose()
        {
            LogManager.Reset();
            Directory.Delete(_folder, true);
        }

        private string[] Entries()
        {
            return Directory.GetFiles(_folder).SelectMany(File.ReadAllLines).Where(l => l.StartsWith("<LogMessage ")).ToArray();
        }

        [Fact]
        public void NamedLogWritesEntriesAtOrAboveTheDefaultLevel()
        {
            Log log = LogManager.Instance.GetLog("Motion");
            log.Warning("Stage", "axis near its limit");
            log.Error("Stage", "axis stopped");
            log.Info("Stage", "axis homed");
            LogManager.Instance.Shutdown();

            string[] lines = Entries();
            Assert.Contains(lines, l => l.Contains("source=\"Stage\"") && l.Contains("logname=\"Motion\"")
                && l.Contains("severity=\"Warning\"") && l.EndsWith("<![CDATA[axis near its limit]]></LogMessage>"));
            Assert.Contains(lines, l => l.Contains("severity=\"Error\"") && l.Contains("<![CDATA[axis stopped]]>"));
            Assert.DoesNotContain(lines, l => l.Contains("axis homed"));
        }
    }
}

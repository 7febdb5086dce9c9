/*
 * Tests of the LogManager singleton and its file logging methods, each run against a new temporary
 * folder. The constructor resets the manager and restores the file properties. Each test sets what
 * it needs, writes entries, calls Shutdown and then reads the files back, and Dispose resets the
 * manager again and deletes the folder. Entries are matched as single lines starting with
 * <LogMessage, so the assertions check attributes such as severity and logname and the CDATA text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Diagnostics.Logging.Applet;
using Xunit;

namespace Pelrevan.Tests
{
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// Full class name of the single-file method; the logging-method property takes class
        /// names, separated by semicolons when there are several.
        /// </summary>
        private const string SINGLE_FILE_METHOD = "Diagnostics.Logging.Applet.SingleFileLoggingMethod";
        private readonly string _folder;

        public LoggingTests()
        {
            LogManager.Reset();
            // The trailing slash matters, because file paths below are built by appending a file
            // name to this folder.
            _folder = Path.Combine(Path.GetTempPath(), "pelrevan-log-" + Guid.NewGuid().ToString("N")) + "/";
            Set(FileLoggingMethod.LOG_FILE_PATH_PROPERTY, _folder);
            // Reset keeps the file properties that earlier tests set.
            Set(FileLoggingMethod.ROLLOVERONSIZE_PROPERTY, FileLoggingMethod.DEFAULT_ROLLOVERONSIZE.ToString());
            // Age and count limits go back to 0 here, and only the tests that exercise a limit
            // raise it.
            Set(FileLoggingMethod.ROLLOVERAGELIMIT_PROPERTY, "0");
            Set(FileLoggingMethod.ROLLOVERFILECOUNTLIMIT_PROPERTY, "0");
        }

        public void Dispose()
        {
            LogManager.Reset();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private static void Set(string name, string value)
        {
            LogManager.Instance.SetBaseProperty(name, value);
        }

        private string[] Entries()
        {
            return Directory.GetFiles(_folder).SelectMany(File.ReadAllLines).Where(l => l.StartsWith("<LogMessage ")).ToArray();
        }

        /// <summary>
        /// Matches the stem plus the stamp pattern that CreateRolledFile writes. Sorting by name
        /// sorts by time because the stamp is fixed-width and runs from year down to second, and
        /// Regex.Escape keeps a dot in the stem literal.
        /// </summary>
        private string[] RolledFiles(string stem)
        {
            return Directory.GetFiles(_folder).Select(Path.GetFileName)
                .Where(f => Regex.IsMatch(f, "^" + Regex.Escape(stem) + @"\d{8}-\d{6}\.log$")).OrderBy(f => f).ToArray();
        }

        private void CreateRolledFile(string stem, DateTime stamp)
        {
            // Creates the folder, since no log may have written to it yet.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(_folder + stem + stamp.ToString("yyyyMMdd-HHmmss") + ".log", "rolled\n");
        }

        [Fact]
        public void NamedLogWritesEntriesAtOrAboveTheDefaultLevel()
        {
            Log log = LogManager.Instance.GetLog("Motion");
            log.Warning("Stage", "axis near its limit");
            log.Error("Stage", "axis stopped");
            log.Info("Stage", "axis homed");
            // Shutdown closes the logs before their files are read back, as in the other tests.
            LogManager.Instance.Shutdown();

            string[] lines = Entries();
            Assert.Contains(lines, l => l.Contains("source=\"Stage\"") && l.Contains("logname=\"Motion\"")
                && l.Contains("severity=\"Warning\"") && l.EndsWith("<![CDATA[axis near its limit]]></LogMessage>"));
            Assert.Contains(lines, l => l.Contains("severity=\"Error\"") && l.Contains("<![CDATA[axis stopped]]>"));
            // Info lies below the default level, while Warning and Error pass.
            Assert.DoesNotContain(lines, l => l.Contains("axis homed"));
        }

        [Fact]
        public void AlwaysLogWritesWhileTheLevelFiltersEverythingElse()
        {
            Set(LogManager.PROPERTY_LOGGING_LEVEL, Log.LOG_LEVEL_CRITICAL_ERROR.ToString());
            Log log = LogManager.Instance.GetLog("Always");
            log.Error("Stage", "filtered error");
            // AlwaysLog bypasses the level: with CRITICAL_ERROR set, the Error above is filtered,
            // yet this entry is written with severity Always.
            log.AlwaysLog("Stage", "firmware 2.1 connected");
            LogManager.Instance.Shutdown();

            string[] lines = Entries();
            Assert.Contains(lines, l => l.Contains("severity=\"Always\"") && l.Contains("<![CDATA[firmware 2.1 connected]]>"));
            Assert.DoesNotContain(lines, l => l.Contains("filtered error"));
        }

        [Fact]
        public void LevelsComeFromGlobalAndPerLogPropertiesAndChangeAtRunTime()
        {
            Set(LogManager.PROPERTY_LOGGING_LEVEL, Log.LOG_LEVEL_ERROR.ToString());
            // A per-log property for Chatty overrides the global level, while Quiet has none and
            // follows the global one.
            LogManager.Instance.SetBaseProperty("Chatty", LogManager.PROPERTY_LOGGING_LEVEL, Log.LOG_LEVEL_EQUIPMENT_MESSAGE.ToString());
            Log chatty = LogManager.Instance.GetLog("Chatty");
            Log quiet = LogManager.Instance.GetLog("Quiet");
            Assert.Equal(Log.LOG_LEVEL_EQUIPMENT_MESSAGE, chatty.LoggingLevel);
            Assert.Equal(Log.LOG_LEVEL_ERROR, quiet.LoggingLevel);

            chatty.EquipmentMessage("Stage", "1VA12.5", "1");
            quiet.Info("Stage", "info before");
            // Raising the global level at run time reaches Quiet, which logs a notice of its new
            // level. It does not reach Chatty, whose own property still holds.
            Set(LogManager.PROPERTY_LOGGING_LEVEL, Log.LOG_LEVEL_INFO.ToString());
            quiet.Info("Stage", "info after");
            LogManager.Instance.Shutdown();

            Assert.Equal(Log.LOG_LEVEL_EQUIPMENT_MESSAGE, chatty.LoggingLevel);
            string[] lines = Entries();
            Assert.Contains(lines, l => l.Contains("severity=\"Instrument Message\"") && l.Contains("1VA12.5"));
            Assert.DoesNotContain(lines, l => l.Contains("info before"));
            Assert.Contains(lines, l => l.Contains("info after"));
            Assert.Contains(lines, l => l.Contains("<![CDATA[Log Quiet is logging at level 3]]>"));
        }

        [Fact]
        public void DeactivatingALogDropsEntriesUntilAnActiveLevelReopensIt()
        {
            // Deactivated through its property, Off is never opened and leaves no entry at all.
            LogManager.Instance.SetBaseProperty("Off", LogManager.PROPERTY_LOGGING_LEVEL, Log.LOG_LEVEL_DEACTIVATE.ToString());
            Assert.False(LogManager.Instance.GetLog("Off").Open);
            Log log = LogManager.Instance.GetLog("Toggle");
            // Setting the level to DEACTIVATE closes the log and writes a closing notice. Entries
            // are then dropped until an active level such as WARNING reopens the log.
            log.LoggingLevel = Log.LOG_LEVEL_DEACTIVATE;
            Assert.False(log.Open);
            log.CriticalError("Stage", "while closed");
            log.LoggingLevel = Log.LOG_LEVEL_WARNING;
            log.Warning("Stage", "after reopening");
            // Values outside the accepted range, here 8 and -1, throw instead of changing the
            // level.
            Assert.Throws<ArgumentException>(() => log.LoggingLevel = 8);
            Assert.Throws<ArgumentException>(() => log.LoggingLevel = -1);
            LogManager.Instance.Shutdown();

            string[] lines = Entries();
            Assert.Contains(lines, l => l.Contains("<![CDATA[Log Toggle closed]]>"));
            Assert.DoesNotContain(lines, l => l.Contains("logname=\"Off\""));
            Assert.DoesNotContain(lines, l => l.Contains("while closed"));
            Assert.Contains(lines, l => l.Contains("after reopening"));
        }

        [Fact]
        public void PropertiesAreSetWhileAnotherThreadAddsLogs()
        {
            // One task creates 200 logs while this thread keeps setting a global and a per-log
            // property, so property writes race with log creation. The test passes when nothing
            // throws and a log created during the race still resolves the global value.
            Task adding = Task.Run(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    LogManager.Instance.GetLog("Added" + i);
                }
            });
            while (!adding.IsCompleted)
            {
                Set(LogManager.PROPERTY_APPLICATION_VERSION, "2.1");
                LogManager.Instance.SetBaseProperty("Added0", LogManager.PROPERTY_APPLICATION_VERSION, "2.1");
            }
            adding.Wait();
            Assert.Equal("2.1", LogManager.Instance.GetBaseProperty(LogManager.Instance.GetLog("Added199"), LogManager.PROPERTY_APPLICATION_VERSION));
        }

        [Fact]
        public void LoggingMethodsAreChosenByClassName()
        {
            Set(LogManager.PROPERTY_INSTANCE_NAME, "run");
            LogManager.Instance.GetLog("SharedA").Warning("Stage", "a");
            LogManager.Instance.GetLog("SharedB").Warning("Stage", "b");
            // Of the two class names, the unknown one is reported on the error stream and skipped,
            // and the single-file one is attached.
            Set(LogManager.PROPERTY_LOGGING_METHOD, SINGLE_FILE_METHOD + "; No.Such.LoggingMethod");
            StringWriter errors = new StringWriter();
            TextWriter stderr = Console.Error;
            // Console.Error is swapped for a StringWriter only while First is created, so the
            // report can be checked. The finally block restores it even if GetLog throws.
            Console.SetError(errors);
            Log first;
            try
            {
                first = LogManager.Instance.GetLog("First");
            }
            finally
            {
                Console.SetError(stderr);
            }
            Log second = LogManager.Instance.GetLog("Second");
            Assert.Contains("Unable to open logging method No.Such.LoggingMethod for log First", errors.ToString());
            Assert.Single(first.LoggingMethods);
            // Adding a class the log already uses returns null.
            Assert.Null(first.AddLoggingMethod(SINGLE_FILE_METHOD));
            first.Warning("Stage", "one");
            second.Warning("Stage", "two");
            LogManager.Instance.Shutdown();

            // Before the method property changed, SharedA and SharedB wrote into one file named
            // after the instance. Afterwards each log has its own file, named by the instance name
            // followed by the log name.
            string shared = File.ReadAllText(_folder + "run.log");
            Assert.Contains("CDATA[a]", shared);
            Assert.Contains("CDATA[b]", shared);
            Assert.Contains("CDATA[one]", File.ReadAllText(_folder + "runFirst.log"));
            Assert.DoesNotContain("CDATA[one]", File.ReadAllText(_folder + "runSecond.log"));
            Assert.Contains("CDATA[two]", File.ReadAllText(_folder + "runSecond.log"));
        }

        [Fact]
        public void StartUpAndSizeRollTheFileOver()
        {
            Set(LogManager.PROPERTY_INSTANCE_NAME, "run");
            // Size limit of 1 with an existing run.log. Start-up rolls that file away, and the
            // 1100-character entry takes the new file past the limit, so it is rolled as well,
            // giving two rolled files.
            Set(FileLoggingMethod.ROLLOVERONSIZE_PROPERTY, "1");
            Directory.CreateDirectory(_folder);
            File.WriteAllText(_folder + "run.log", "left from the last run\n");
            Log log = LogManager.Instance.GetLog("Roll");
            log.Warning("Stage", "first entry");
            // Rolled names carry a stamp to the second: two rollovers in one second collide.
            System.Threading.Thread.Sleep(1100);
            log.Warning("Stage", new string('x', 1100));
            log.Warning("Stage", "after the size limit");
            LogManager.Instance.Shutdown();

            string[] rolled = RolledFiles("run");
            Assert.Equal(2, rolled.Length);
            Assert.Contains(rolled, f => File.ReadAllText(_folder + f) == "left from the last run\n");
            Assert.Contains(rolled, f => File.ReadAllText(_folder + f).Contains(new string('x', 1100)));
            string current = File.ReadAllText(_folder + "run.log");
            Assert.Contains("after the size limit", current);
            // The current file holds only what came after the second rollover.
            Assert.DoesNotContain("xxxx", current);
        }

        [Fact]
        public void CountLimitKeepsTheNewestRolledFilesOfALogWithADotInItsName()
        {
            Set(LogManager.PROPERTY_INSTANCE_NAME, "run");
            Set(LogManager.PROPERTY_LOGGING_METHOD, SINGLE_FILE_METHOD);
            Set(FileLoggingMethod.ROLLOVERFILECOUNTLIMIT_PROPERTY, "2");
            // Four rolled files an hour apart; with a count limit of 2, only the two newest must
            // survive.
            DateTime start = new DateTime(2026, 1, 1);
            for (int i = 0; i < 4; i++)
            {
                CreateRolledFile("runMy.Log", start.AddHours(i));
            }
            // The log name contains a dot, so its current file is runMy.Log.log and its rolled
            // files share the runMy.Log stem.
            LogManager.Instance.GetLog("My.Log").Warning("Stage", "written");
            LogManager.Instance.Shutdown();

            Assert.Equal(new[] { "runMy.Log20260101-020000.log", "runMy.Log20260101-030000.log" }, RolledFiles("runMy.Log"));
            Assert.Contains("written", File.ReadAllText(_folder + "runMy.Log.log"));
        }

        [Fact]
        public void AgeLimitDeletesRolledFilesThatManyDaysOld()
        {
            Set(LogManager.PROPERTY_INSTANCE_NAME, "run");
            Set(FileLoggingMethod.ROLLOVERAGELIMIT_PROPERTY, "3");
            // One file just over three days old and one two days old, stamped in local time like
            // the rolled names; an age limit of 3 deletes only the older.
            DateTime old = DateTime.Now.AddDays(-3).AddMinutes(-1);
            DateTime recent = DateTime.Now.AddDays(-2);
            CreateRolledFile("run", old);
            CreateRolledFile("run", recent);
            LogManager.Instance.GetLog("Aged").Warning("Stage", "written");
            LogManager.Instance.Shutdown();

            Assert.Equal(new[] { "run" + recent.ToString("yyyyMMdd-HHmmss") + ".log" }, RolledFiles("run"));
        }

        [Fact]
        public void ShutdownClosesTheLogsAndResetRestoresTheDefaults()
        {
            Set(LogManager.PROPERTY_LOGGING_LEVEL, Log.LOG_LEVEL_TRACE.ToString());
            Set(LogManager.PROPERTY_LOGGING_METHOD, SINGLE_FILE_METHOD);
            Log log = LogManager.Instance.GetLog("Ending");
            log.Warning("Stage", "before shutdown");
            LogManager.Instance.Shutdown();
            // Shutdown has closed the log, so this entry is dropped while the closing notice
            // remains.
            log.Warning("Stage", "after shutdown");

            string[] lines = Entries();
            Assert.Contains(lines, l => l.Contains("<![CDATA[Log Ending closed]]>"));
            Assert.Contains(lines, l => l.Contains("before shutdown"));
            Assert.DoesNotContain(lines, l => l.Contains("after shutdown"));

            // Reset yields a new log instance. The file path is set again, the level returns to
            // DEFAULT_LOGGING_LEVEL, and the method list goes back to one SharedFileLoggingMethod,
            // dropping the TRACE level and single-file method set above.
            LogManager.Reset();
            Set(FileLoggingMethod.LOG_FILE_PATH_PROPERTY, _folder);
            Log again = LogManager.Instance.GetLog("Ending");
            Assert.NotSame(log, again);
            Assert.Equal(LogManager.DEFAULT_LOGGING_LEVEL, again.LoggingLevel);
            Assert.IsType<SharedFileLoggingMethod>(Assert.Single(again.LoggingMethods));
            again.Warning("Stage", "after reset");
            // Info stays below the default level, as in the first test.
            again.Info("Stage", "filtered after reset");
            LogManager.Instance.Shutdown();

            lines = Entries();
            Assert.Contains(lines, l => l.Contains("after reset"));
            Assert.DoesNotContain(lines, l => l.Contains("filtered after reset"));
        }
    }
}

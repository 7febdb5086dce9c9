using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Resources;

namespace Diagnostics.Logging.Applet
{ 
	/// <summary>
	/// Logging method that writes log entries to rolling log files.
	/// </summary>
	public abstract class FileLoggingMethod : LoggingMethod
	{
		/// <summary>
		/// The location of the file to place the log file into if one is
		/// not found.
		/// </summary>
		public const string LOG_FILE_PATH_PROPERTY = "logFilePath";
		public const string LOG_FILE_EXTENSION_PROPERTY = "logFileExtension";
		public const string DEFAULT_LOG_FILE_EXTENSION = "log";
		public const string ROLLOVERONSTARTUP_PROPERTY = "rolloverOnStartUp";
		public const string ROLLOVERONSIZE_PROPERTY    = "rolloverOnSize";
		public const string ROLLOVERONMIDNIGHT_PROPERTY = "rolloverOnMidnight";
		public const string ROLLOVERAGELIMIT_PROPERTY = "rolloverAgeLimit";
		public const string ROLLOVERFILECOUNTLIMIT_PROPERTY = "rolloverFileCountLimit";
		/// <summary>
		/// 24 h x 3600 s x 10,000,000 ticks per second; dividing DateTime ticks by this gives a
		/// whole day number.
		/// </summary>
		protected const long TICKS_PER_DAY = 864000000000;
  

		/// <summary>
		/// The location of the file to place the log file into if one is
		/// not found.
		/// </summary>
		public const string DEFAULT_LOG_FILE_PATH = "c:\\temp\\";
		public const string DEFAULT_ROLLOVERONSTARTUP = "true";
		/// <summary>
		/// If rollover on size is 0, we won't roll logs over based on
		/// size.
		/// </summary>
		public const long NOROLLOVERONSIZE = 0;
		/// <summary>
		/// Read as kilobytes: RetrievePropertyValues multiplies by 1024, so the default is
		/// 16,384,000 bytes.
		/// </summary>
		public const long DEFAULT_ROLLOVERONSIZE = 16000;
		public const string DEFAULT_ROLLOVERONMIDNIGHT = "true";
		/// <summary>
		/// An age or count limit of 0 turns that kind of purging off.
		/// </summary>
		public const long DEFAULT_ROLLOVERAGELIMIT = 0;
		public const long DEFAULT_ROLLOVERFILECOUNTLIMIT = 0;

		protected bool _rolloverOnMidnight;
		protected long _rolloverSize;
		private long _rolloverAgeLimit;
		private long _rolloverFileLimit;
		protected FileLogDevice _logDevice;
		private System.Threading.Timer twentyFourHourTimer;


		/// <summary>
		/// Wraps the currently open log file and tracks its length and opening day for the rollover
		/// checks.
		/// </summary>
		protected class FileLogDevice 
		{
      
			protected FileStream        m_FileStream;
			protected TextWriter        m_PrintStream;
			protected long              m_LogOpenedDay;
			protected long              m_LogFileLength;
			protected String m_LogFileName = "";
			protected bool   m_IsLogFileShared;
			protected bool   m_IsLogDisposed = false;

			public FileLogDevice(bool isShared) 
			{
				m_IsLogFileShared = isShared;
			}

			~FileLogDevice() 
			{
				m_IsLogDisposed = true;
				CloseLog();
			}

			public bool DeviceClosed 
			{
				get 
				{
						// Read without locking; WriteToDevice confirms it with DeviceClosedSync
						// before acting on it.
						return(m_PrintStream == null);
				}
			}

			public bool DeviceClosedSync
			{
				get 
				{
					bool deviceClosedResult;
					lock(this) 
					{
						deviceClosedResult = (m_PrintStream == null);
					}
					return(deviceClosedResult);
				}
			}

			public bool Disposed 
			{
				get 
				{
					return m_IsLogDisposed;
				}
			}

			public long FileLength 
			{
				get 
				{
					return m_LogFileLength;
				}
			}

			public long OpenDay 
			{
				get 
				{
					return m_LogOpenedDay;
				}
			}

			public string FileName 
			{
				get 
				{
					return m_LogFileName;
				}
			}

			/// <summary>
			/// Path plus name stem. A shared file uses the global instanceName; otherwise the
			/// per-log instanceName is used alone, or else the global instanceName or
			/// applicationName followed by the log name.
			/// </summary>
			public string LogFileNamePrefix(Log log) 
			{
				StringBuilder buf = new StringBuilder();
				LogManager logManager = LogManager.Instance;
				buf.Append(logManager.GetBaseProperty(log, LOG_FILE_PATH_PROPERTY));
				string tempName = null;
				if (m_IsLogFileShared) 
				{
					tempName = logManager.GetBaseProperty(LogManager.PROPERTY_INSTANCE_NAME);
				}
				else 
				{
					tempName = logManager.GetBaseProperty(log, LogManager.PROPERTY_INSTANCE_NAME, false);
				}

				if ((tempName == null) || (tempName == ""))
				{
					if (!m_IsLogFileShared)
					{
						tempName = logManager.GetBaseProperty(LogManager.PROPERTY_INSTANCE_NAME);
                            
					}
					if ((tempName == null) || (tempName == ""))
					{
						tempName = logManager.GetBaseProperty(LogManager.PROPERTY_APPLICATION_NAME);
					}
					buf.Append(tempName);
					if (!m_IsLogFileShared)
					{
						buf.Append(log.Name);
					}
				}
				else
				{
					buf.Append(tempName);
				}
				return buf.ToString();
			}

			public string LogFileNameSuffix(Log log) 
			{
				return("." + LogManager.Instance.GetBaseProperty(log, LOG_FILE_EXTENSION_PROPERTY));
			}

			public string LogFileName(Log log) 
			{
				return(LogFileNamePrefix(log) + LogFileNameSuffix(log));
			}

			public void WriteLog(string xmlLogEntry)
			{
				lock (this) 
				{
					// Closed by another thread since the caller's check: the same race as a disposed
					// stream, reported the same way.
					if (m_PrintStream == null)
					{
						throw new ObjectDisposedException(m_LogFileName);
					}
					m_PrintStream.WriteLine(xmlLogEntry);
					m_PrintStream.Flush();
					// Approximate byte count: assumes one byte per character plus a two-character
					// line break, which is enough for the size check.
					m_LogFileLength += xmlLogEntry.Length + 2;
				}
			}

			/// <summary>
			/// Close before renaming, since the open file cannot be moved; a new file with the base
			/// name is then opened.
			/// </summary>
			public void RollLogOver(Log log) 
			{
				lock (this) 
				{
					CloseLog();
					RenameLog(log, m_LogFileName);
					OpenLog(log, LogFileName(log));
				}
			}

			/// <summary>
			/// This method may also trigger a rollover if the log file is accessed from a different
			/// day...
			/// This can cause unpredictable results if the process is being used to write to the 
			/// log file and the rollover shouldn't occur...
			/// </summary>
			protected internal void OpenLog(Log log, string filename) 
			{
				lock (this) 
				{
					try 
					{
						m_LogFileName = filename;
						// Append keeps existing content when no startup rollover occurred, and the
						// starting length counts toward the size limit.
						m_FileStream = new FileStream(filename, FileMode.Append);
						m_PrintStream = new StreamWriter(m_FileStream);
						m_LogFileLength = m_FileStream.Length;
						m_LogOpenedDay = DateTime.Now.Ticks/TICKS_PER_DAY;
					}
					catch (IOException e) 
					{
						DateTime dt = DateTime.Now;
						try 
						{
							lock(Console.Error) 
							{
								Console.Error.WriteLine(dt + ": Caught IOException: " + e.Message + " trying to open file named " + filename);
							}
						}
							// if any exceptions occur, we need to ignore them...
						catch (Exception) {}

						// Leaves writes pointed at stderr after a failed open while the exception
						// still reaches the caller.
						m_PrintStream = Console.Error;
						throw e;

					}
				}
			}

			public void CloseLog() 
			{
				lock (this) 
				{
					try 
					{
						if (m_FileStream != null) 
						{
							m_FileStream.Close();
							m_FileStream = null;                        
						}
						m_PrintStream = null;
					}
					catch (Exception e) 
					{
						DateTime dt = DateTime.Now;
						lock(Console.Error) 
						{
							try 
							{
								Console.Error.WriteLine(dt + ": Caught Exception: " + e.Message + " trying to close log file");
							}
							// if any exceptions occur, we need to ignore them...
							catch (Exception) {}
						}
					}
				}
			}

			/// <summary>
			/// This will set the log file into the correct
			/// format for rolling over to...it will not
			/// roll it over...
			/// </summary>
			protected internal void RenameLog(Log log, string filename) 
			{
				lock (this) 
				{
					string renamedLogFile = LogFileNamePrefix(log);
					// Rolled name is prefix + timestamp + suffix, so two rollovers within the same
					// second collide and the move fails.
					renamedLogFile += DateTime.Now.ToString(m_DateTimeFormat);
					renamedLogFile += LogFileNameSuffix(log);

					FileInfo currentLogFile = new FileInfo(filename);
					FileInfo rolledFileName = new FileInfo(renamedLogFile);
					try 
					{
						currentLogFile.MoveTo(rolledFileName.FullName);
					}
					catch (Exception ex) 
					{
						// hmmm could not rename the file...
						//
						DateTime now = DateTime.Now;
						try 
						{
							lock(Console.Error) 
							{
								Console.Error.WriteLine(now + ": Failed to rename file " + filename + " to " + renamedLogFile + ": " + ex.Message);
							}
						}
						catch (Exception) {}
						// file will get overwritten...
					}
				}
			}
		}

		public FileLoggingMethod() 
		{  
			LogManager logManager = LogManager.Instance;
			if (!logManager.HasBaseProperty(LOG_FILE_PATH_PROPERTY)) 
			{
				logManager.SetBaseProperty(LOG_FILE_PATH_PROPERTY, DEFAULT_LOG_FILE_PATH);
			}
			if (!logManager.HasBaseProperty(LOG_FILE_EXTENSION_PROPERTY)) 
			{
				logManager.SetBaseProperty(LOG_FILE_EXTENSION_PROPERTY, DEFAULT_LOG_FILE_EXTENSION);
			}
			if (!logManager.HasBaseProperty(ROLLOVERONSIZE_PROPERTY)) 
			{
				logManager.SetBaseProperty(ROLLOVERONSIZE_PROPERTY, DEFAULT_ROLLOVERONSIZE.ToString());
			}
			if (!logManager.HasBaseProperty(ROLLOVERONMIDNIGHT_PROPERTY)) 
			{
				logManager.SetBaseProperty(ROLLOVERONMIDNIGHT_PROPERTY, DEFAULT_ROLLOVERONMIDNIGHT);
			}
			if (!logManager.HasBaseProperty(ROLLOVERONSTARTUP_PROPERTY)) 
			{
				logManager.SetBaseProperty(ROLLOVERONSTARTUP_PROPERTY, DEFAULT_ROLLOVERONSTARTUP);
			}
			if (!logManager.HasBaseProperty(ROLLOVERAGELIMIT_PROPERTY)) 
			{
				logManager.SetBaseProperty(ROLLOVERAGELIMIT_PROPERTY, DEFAULT_ROLLOVERAGELIMIT.ToString());
			}
			if (!logManager.HasBaseProperty(ROLLOVERFILECOUNTLIMIT_PROPERTY)) 
			{
				logManager.SetBaseProperty(ROLLOVERFILECOUNTLIMIT_PROPERTY, DEFAULT_ROLLOVERFILECOUNTLIMIT.ToString());
			}

			_logDevice = new FileLogDevice(SharedLog);

			// start the timer every 24 hours...
			DateTime now = DateTime.Now;
			// Next local midnight: for 14:30 on a given day, integer division drops the time of
			// day, and adding one day gives 00:00 the following day.
			DateTime start = new DateTime(((now.Ticks + TICKS_PER_DAY) / TICKS_PER_DAY) * TICKS_PER_DAY);

			// The first purge fires at midnight, then every 24 hours on a timer thread, separate
			// from the writer thread.
			twentyFourHourTimer = new System.Threading.Timer(new TimerCallback(TwentyFourHourTimerCallback), null, 
				start - now, new TimeSpan(1, 0, 0, 0, 0));
		}

		~FileLoggingMethod() 
		{
			if ((_logDevice != null) && (!_logDevice.Disposed)) 
			{
				_logDevice.CloseLog();
			}
			twentyFourHourTimer.Dispose();
		}

		public string FileName
		{
			get
			{
				return _logDevice.FileName;
			}
		}

		protected override void WriteToDevice(Log log, string xmlLogEntry) 
		{
			/// if the log is shut down.. just exit...
			/// the deviceClosedSync is a side effect of a rename log triggering a rollover.
			if (_logDevice.Disposed)
			{
        
				return;
			}

			// Initialize if it hasn't yet been initialized; checked again under the device's lock,
			// so a second writer waits for the first to open it instead of starting it again.
			if (_logDevice.DeviceClosed) 
			{
				lock (_logDevice)
				{
					if (_logDevice.DeviceClosedSync) 
					{
						try 
						{
							StartupLogging(log);
						}
						catch(Exception e) 
						{
							try 
							{
								lock(Console.Error) 
								{
									// The entry that could not be written goes to stderr so it is not lost
									// entirely.
									Console.Error.WriteLine(xmlLogEntry);
								}
							}
								// if any exceptions occur, we need to ignore them...
							catch (Exception) {}
							throw e;
						}
					}
				}
			}
			if (this.GetPropertyChanged())
				RetrievePropertyValues(log);

			// Midnight takes priority; at most one rollover happens per write.
			if (ShouldRolloverOnMidnight()) 
			{
				RollLogOver(log);
			}
			else if (ShouldRolloverOnSize()) 
			{
				RollLogOver(log);
			}
			try 
			{
				_logDevice.WriteLog(xmlLogEntry);
			}
				// Ignoring the object disposed exceptions is a way to avoid
				// the following race condition.  This is the best way (I know of) to 
				// not lock on every write.
				// Some thread is writing a log message when the System.exit is called.
				// That call closes the file.  Very rarely, the writing thread completes
				// it's check for dispose, tries to write to the disposed object and gets
				// a disposed exception.  Since we don't want to use a locking object
				// for every write, we simply ignore this exception.
			catch (ObjectDisposedException) {}
		}

		protected virtual bool ShouldRolloverOnMidnight() 
		{
			if (_rolloverOnMidnight) 
			{
				long today = DateTime.Now.Ticks / TICKS_PER_DAY;
				return(today > _logDevice.OpenDay);
			}
			return(false);
		}

		/// <summary>
		/// Renames an existing file only when the property is true; bool.Parse throws on any other
		/// text.
		/// </summary>
		protected virtual bool ShouldRolloverOnStartup(Log log, string filename) 
		{
			// Determine whether we should rollover.  If we shouldn't, then
			// just return false as it's much easier than checking for the file
			// existence!
			if (!bool.Parse(LogManager.Instance.GetBaseProperty(log, ROLLOVERONSTARTUP_PROPERTY))) 
			{
				return false;
			}
			// Properly now we should rollover or not rollover...
			return(File.Exists(filename));
		}

		protected virtual bool ShouldRolloverOnSize() 
		{
			if (_rolloverSize == NOROLLOVERONSIZE) 
			{
				return(false);
			}
			return(_logDevice.FileLength > _rolloverSize);
		}

		protected void RollLogOver(Log log) 
		{
			_logDevice.RollLogOver(log);
			PurgeOldLogs();
		}

		protected override void CloseLoggingStream() 
		{
			_logDevice.CloseLog();
		}

		protected void RetrievePropertyValues(Log log) 
		{
			_rolloverOnMidnight = bool.Parse(LogManager.Instance.GetBaseProperty(log, ROLLOVERONMIDNIGHT_PROPERTY));
			// Property is in kilobytes; for example 100 gives a 102,400-byte limit.
			_rolloverSize = long.Parse(LogManager.Instance.GetBaseProperty(log, ROLLOVERONSIZE_PROPERTY)) * 1024;
			_rolloverAgeLimit = long.Parse(LogManager.Instance.GetBaseProperty(log, ROLLOVERAGELIMIT_PROPERTY));
			_rolloverFileLimit = long.Parse(LogManager.Instance.GetBaseProperty(log, ROLLOVERFILECOUNTLIMIT_PROPERTY));
		}

		protected void StartupLogging(Log log) 
		{
			string logFilePath = LogManager.Instance.GetBaseProperty(log, LOG_FILE_PATH_PROPERTY);

			// Create the log directory if it doesn't exist.
			try 
			{
				if (!Directory.Exists(logFilePath))
				{
					Directory.CreateDirectory(logFilePath);
				}
			}
			catch 
			{
				try 
				{
					lock(Console.Error) 
					{
						Console.Error.WriteLine(DateTime.Now + ". Unable to create log directory: " + logFilePath);
					}
				}
					// if any exceptions occur, we need to ignore them...
				catch (Exception) {}
			}

			// Properties must be loaded before the file name and rollover checks below use them.
			RetrievePropertyValues(log);
			string filename = _logDevice.LogFileName(log);
			// A file left from an earlier run is moved aside so each start begins a fresh file.
			if (ShouldRolloverOnStartup(log, filename)) 
			{
				_logDevice.RenameLog(log, filename);
			}
			_logDevice.OpenLog(log, filename);
			NotifyDeviceOpened(log);

			// Always check on the initial open
			PurgeOldLogs();
		}

		public override string ToString() 
		{
			return(base.ToString() + " is logging to file " + _logDevice.FileName);
		}

		private void TwentyFourHourTimerCallback(Object stateInfo) 
		{
			PurgeOldLogs();
		}

		/// <summary>
		/// Runs on both the writer and timer threads; every failure is swallowed so purging never
		/// stops logging.
		/// </summary>
		private void PurgeOldLogs() 
		{
			try
			{
				string filespec = _logDevice.FileName;
				int separatorIndex = filespec.LastIndexOf('\\');
				if(separatorIndex < 0)
					separatorIndex = filespec.LastIndexOf('/');
				string filepath = filespec.Substring(0, separatorIndex);
				string filename = filespec.Substring(separatorIndex+1);
				// Splits at the extension's dot, the last one, so a stem may hold dots.
				separatorIndex = filename.LastIndexOf('.');
				string fileextension = filename.Substring(separatorIndex);
				filename = filename.Substring(0, separatorIndex);
				if(!Directory.Exists(filepath))
					return; // No files to purge
				if(_rolloverAgeLimit > 0)
				{
					try
					{
						// Each ? matches one character, matching the 15-character stamp of rolled
						// files; the current file, without a stamp, is never matched.
						string[] allLogFiles = Directory.GetFiles(filepath, filename+"????????-??????" + fileextension);
						for (int i=0; i<allLogFiles.Length; i++)
						{
							try
							{
								// The stamp sits just before the extension: yyyy at 0, MM at 4, dd
								// at 6, the dash at 8, then HH, mm, ss at 9, 11 and 13.
								string datetime = allLogFiles[i].Substring(allLogFiles[i].Length - (fileextension.Length + 15), 15);
								DateTime filetime = new DateTime(Convert.ToInt32(datetime.Substring(0,4)),
									Convert.ToInt32(datetime.Substring(4,2)), Convert.ToInt32(datetime.Substring(6,2)),
									Convert.ToInt32(datetime.Substring(9,2)), Convert.ToInt32(datetime.Substring(11,2)),
									Convert.ToInt32(datetime.Substring(13,2)));
								TimeSpan age = DateTime.Now - filetime;
								// Whole days only; with a limit of 7, a file 6 days 23 hours old
								// is kept.
								if(age.Days >= _rolloverAgeLimit)
								{
									File.Delete(allLogFiles[i]);
								}
							}
							catch {}
						}
					} 
					catch {}
				}
				if(_rolloverFileLimit > 0)
				{
					try
					{
						string[] allLogFiles = Directory.GetFiles(filepath, filename+"????????-??????" + fileextension);
						if(allLogFiles.Length > _rolloverFileLimit)
						{
							// The stamp format sorts chronologically, so for files sharing one
							// stem the oldest come first and are deleted first.
							Array.Sort(allLogFiles);
							int numToDelete = allLogFiles.Length - Convert.ToInt32(_rolloverFileLimit);
							for (int i=0; i<numToDelete; i++)
							{
								try
								{
									File.Delete(allLogFiles[i]);
								}
								catch {}
							}
						}
					} 
					catch {}
				}
			}
			catch {}
		}
	}
}

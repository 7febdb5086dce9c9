/*
 * Log is a named channel that drops entries below its current numeric level and passes the rest to
 * each LoggingMethod in its list. Construction and ResetProperties read the level and a
 * semicolon-separated list of method names from a LogManager, and fall back to the default level
 * when the level text does not parse. Moving LoggingLevel into or out of the deactivate level
 * closes or opens every method for this log, while a change between two active levels is only
 * reported to the methods. Shutdown closes and removes all methods and makes every later LogString
 * call return at once. Most members lock on the instance.
 */
namespace Diagnostics.Logging.Applet
{
	using System;

	public class Log
	{
		// log levels
		public const int LOG_LEVEL_DEACTIVATE = 7;
		public const int LOG_LEVEL_CRITICAL_ERROR = 6;
		public const int LOG_LEVEL_ERROR = 5;
		public const int LOG_LEVEL_WARNING = 4;
		public const int LOG_LEVEL_INFO = 3;
		public const int LOG_LEVEL_EQUIPMENT_MESSAGE = 2;
		public const int LOG_LEVEL_DETAIL = 1;
		public const int LOG_LEVEL_TRACE = 0;

		protected string m_LogName;
		protected int m_CurrentLoggingLevel;
		/// <summary>
		/// Holds LoggingMethod objects and is returned as-is by the LoggingMethods property.
		/// </summary>
		protected System.Collections.ArrayList m_LoggingMethods;
		protected DateTime m_DateOpened;

		/// <summary>
		/// Set only by Shutdown and never cleared, so a shut-down log drops every entry even after
		/// its level changes.
		/// </summary>
		private bool m_IsLogClosed;

		internal Log(string name)
		{
			this.m_LoggingMethods = new System.Collections.ArrayList(1);
			this.m_DateOpened = DateTime.Now;
			this.m_LogName = name;
			// The level and methods come from the singleton manager here, and from the given
			// manager in the other constructor.
			this.ResetProperties(LogManager.Instance);
		}

		internal Log(string name, LogManager manager)
		{
			this.m_LoggingMethods = new System.Collections.ArrayList(1);
			this.m_DateOpened = DateTime.Now;
			this.m_LogName = name;
			this.ResetProperties(manager);
		}

		internal void NotifyPropertyChanged()
		{
			// Reads through LogManager.Instance and parses without a fallback, so a missing or
			// non-numeric level throws here. Going through the setter keeps the open and close
			// counts of the methods in step.
			string strLevel = LogManager.Instance.GetBaseProperty(this, LogManager.PROPERTY_LOGGING_LEVEL);
			this.LoggingLevel = Int32.Parse(strLevel);

			for(int i = 0; i < this.m_LoggingMethods.Count; i++)
			{
				((LoggingMethod)this.m_LoggingMethods[i]).ManagerPropertyChanged();
			}
		}

		public DateTime DateOpened
		{
			get
			{
				return this.m_DateOpened;
			}
		}

		public System.Collections.ArrayList LoggingMethods
		{
			get
			{
				return this.m_LoggingMethods;
			}
		}

		public string Name
		{
			get
			{
				return this.m_LogName;
			}
		}

		public bool Open
		{
			get
			{
				return !(this.m_CurrentLoggingLevel == LOG_LEVEL_DEACTIVATE);
			}
		}

		public int LoggingLevel
		{
			get
			{
				return this.m_CurrentLoggingLevel;
			}

			set
			{
				lock(this)
				{
					// Returning early on an unchanged level keeps a method from being opened or
					// closed twice for the same log.
					if (value == this.m_CurrentLoggingLevel)
					{
						return;
					}

					if (value > Log.LOG_LEVEL_DEACTIVATE || value < Log.LOG_LEVEL_TRACE)
					{
						throw new System.ArgumentException("Logging level must be from " + Log.LOG_LEVEL_TRACE + " to " + Log.LOG_LEVEL_DEACTIVATE);
					}

					LoggingMethod loggingMethod = null;

					// maintain proper reference counting for each LoggingMethod instance
					// assigned to this Log instance to ensure that closing and opening
					// of reference counted I/O streams only happen once
					if (value == Log.LOG_LEVEL_DEACTIVATE)
					{
						// For example, a change from 3 to 7 calls CloseForLog on each method once.
						if (this.m_CurrentLoggingLevel != Log.LOG_LEVEL_DEACTIVATE)
						{
							System.Collections.IEnumerator enumLog = this.m_LoggingMethods.GetEnumerator();
							while(enumLog.MoveNext())
							{
								loggingMethod = (LoggingMethod)enumLog.Current;
								loggingMethod.CloseForLog(this);
							}
						}
					}
					else if (this.m_CurrentLoggingLevel == Log.LOG_LEVEL_DEACTIVATE)
					{
						// Leaving deactivate, for example 7 to 4, opens each method and restarts
						// DateOpened.
						System.Collections.IEnumerator enumLog = this.m_LoggingMethods.GetEnumerator();

						while(enumLog.MoveNext())
						{
							loggingMethod = (LoggingMethod)enumLog.Current;
							loggingMethod.OpenForLog(this);
						}

						this.m_DateOpened = DateTime.Now;
					}

					// inform all of the LoggingMethod instances assigned to
					// this Log instance that the logging level has been changed
					if (value != Log.LOG_LEVEL_DEACTIVATE && this.m_CurrentLoggingLevel != Log.LOG_LEVEL_DEACTIVATE)
					{
						// Only reached when both the old and the new level are active, for example
						// 4 to 2, because changes to or from 7 were handled by opening or closing
						// above.
						System.Collections.IEnumerator enumLog = this.m_LoggingMethods.GetEnumerator();
						while(enumLog.MoveNext())
						{
							loggingMethod = (LoggingMethod)enumLog.Current;
							loggingMethod.LogLoggingLevelChange(this, value);
						}
					}

					// Stored last so that the branches above compare against the old level.
					this.m_CurrentLoggingLevel = value;
				}
			}
		}

		internal void ResetProperties(LogManager manager)
		{
			string levelString = manager.GetBaseProperty(this, LogManager.PROPERTY_LOGGING_LEVEL);

			try
			{
				// A null or non-numeric level lands in the catch below.
				this.m_CurrentLoggingLevel = Int32.Parse(levelString);
			}
			catch(Exception)
			{
				try
				{
					lock(System.Console.Error)
					{
						System.Console.Error.WriteLine("loggingLevel is missing or has an invalid value: " + levelString);
					}
				}
				catch(Exception)
				{
					// ignore any exceptions
				}

				// The default is the warning level, 4.
				this.m_CurrentLoggingLevel = LogManager.DEFAULT_LOGGING_LEVEL;
			}

			System.Console.Out.WriteLine("Initializing log named " + this.m_LogName + " at logging level " + this.m_CurrentLoggingLevel);

			// The old methods are closed and removed first, so a reset never leaves a method
			// opened twice for this log.
			this.RemoveAllLoggingMethods();

			string loggingMethodsString = manager.GetBaseProperty(this, LogManager.PROPERTY_LOGGING_METHOD);
			// "A; B" splits into "A" and " B", and each is trimmed before it is added.
			string[] loggingMethodNames = loggingMethodsString.Split(new char[]{';'});
			for (int i = 0; i < loggingMethodNames.Length; ++i)
			{
				this.AddLoggingMethod(loggingMethodNames[i].Trim());
			}
		}

		public LoggingMethod AddLoggingMethod(string loggingMechanismName)
		{
			lock(this)
			{
				LoggingMethod newLoggingMethod = null;

				System.Console.Out.WriteLine("  Adding log method " + loggingMechanismName + " to log " + this.Name);

				// Names must be unique in the list. A duplicate is reported and null is returned.
				if (this.GetLoggingMechanism(loggingMechanismName) != null)
				{
					try
					{
						lock(System.Console.Error)
						{
							System.Console.Error.WriteLine("Error: Tried to open an already open logging method: " + loggingMechanismName);
							System.Console.Error.WriteLine("Ignoring the call to re-open the logging method");
						}
					}
					catch(Exception)
					{
						// ignore any exceptions
					}

					return null;
				}

				try
				{
					// If the method cannot be built from its name, the error goes to standard
					// error and null is returned, so ResetProperties simply skips that name.
					newLoggingMethod = LoggingMethod.GetLoggingMethodFromString(loggingMechanismName);
				}
				catch(Exception exc)
				{
					try
					{
						lock(System.Console.Error)
						{
							System.Console.Error.WriteLine("Exception caught: " + exc.Message);
							System.Console.Error.WriteLine("Unable to open logging method " + loggingMechanismName + " for log " + this.Name);
						}
					}
					catch(Exception)
					{
						// ignore any exceptions
					}

					return null;
				}

				// Opened before it is stored, unless the log is deactivated: leaving deactivate
				// opens every stored method, as entering it closes them.
				if (this.Open)
				{
					newLoggingMethod.OpenForLog(this);
				}
				this.m_LoggingMethods.Add(newLoggingMethod);

				return newLoggingMethod;
			}
		}

		/// <summary>
		/// The finalizer closes the methods only while the log is not deactivated, matching the
		/// close already done on entering deactivate.
		/// </summary>
		~Log()
		{
			if( this.Open )
			{
				this.RemoveAllLoggingMethods();
			}
		}

		public LoggingMethod GetLoggingMechanism(string loggingMechanismName)
		{
			lock(this)
			{
				LoggingMethod loggingMethod = null;

				System.Collections.IEnumerator enumLog = this.m_LoggingMethods.GetEnumerator();

				while(enumLog.MoveNext())
				{
					loggingMethod = (LoggingMethod)enumLog.Current;
					// Uses an exact, case-sensitive match and returns the first match.
					if (loggingMethod.Name.Equals(loggingMechanismName))
					{
						return loggingMethod;
					}
				}
				return null;
			}
		}

		public void LogString(string thread, string source, int loggingLevel, string logString, DateTime dateTime)
		{
			lock(this)
			{

				// With the current level at 4, Info (3) is dropped, while Warning (4) and Error
				// (5) pass.
				if (this.m_IsLogClosed || loggingLevel < this.m_CurrentLoggingLevel)
				{
					return;
				}

				LoggingMethod loggingMethod = null;

				System.Collections.IEnumerator enumLog = this.m_LoggingMethods.GetEnumerator();
				while(enumLog.MoveNext())
				{
					loggingMethod = (LoggingMethod)enumLog.Current;
					// A method that throws is reported but does not stop the entry from reaching
					// the remaining methods.
					try
					{
						loggingMethod.LogString(this, dateTime, thread, source, loggingLevel, logString);
					}
					catch
					{
						try
						{
							lock(System.Console.Error)
							{
								System.Console.Error.WriteLine("Failed to write log entry to " + loggingMethod.Name);
							}
						}
						catch(Exception)
						{
							// ignore any exceptions
						}
					}
				}

			}
		}

		private void LogString(string source, string logString, int loggingLevel)
		{
			if (source != null)
			{
				// The current thread's name may be null. A null source is passed as an empty
				// string.
				this.LogString(System.Threading.Thread.CurrentThread.Name, source, loggingLevel, logString, DateTime.Now);
			}
			else
			{
				this.LogString(System.Threading.Thread.CurrentThread.Name, "", loggingLevel, logString, DateTime.Now);
			}
		}

		public void RemoveAllLoggingMethods()
		{
			lock(this)
			{
				LoggingMethod loggingMethod = null;

				System.Collections.IEnumerator enumLog = this.m_LoggingMethods.GetEnumerator();
				while(enumLog.MoveNext())
				{
					loggingMethod = (LoggingMethod)enumLog.Current;
					loggingMethod.CloseForLog(this);
				}

				// The list is cleared only after every method has been closed for this log.
				this.m_LoggingMethods.RemoveRange(0, this.m_LoggingMethods.Count);
			}
		}

		public void CriticalError(string source, string message)
		{
			this.LogString(source, message, Log.LOG_LEVEL_CRITICAL_ERROR);
		}

		public void Detail(string source, string message)
		{
			this.LogString(source, message, Log.LOG_LEVEL_DETAIL);
		}

		public void Error(string source, string message)
		{
			this.LogString(source, message, Log.LOG_LEVEL_ERROR);
		}

		public void Info(string source, string message)
		{
			this.LogString(source, message, Log.LOG_LEVEL_INFO);
		}

		public void EquipmentMessage(string source, string message, string messageID)
		{
			// The messageID argument is not passed on to the entry.
			this.LogString(source, message, Log.LOG_LEVEL_EQUIPMENT_MESSAGE);
		}

		public void Trace(string source, string message)
		{
			this.LogString(source, message, Log.LOG_LEVEL_TRACE);
		}

		public void Warning(string source, string message)
		{
			this.LogString(source, message, Log.LOG_LEVEL_WARNING);
		}

		/// <summary>
		/// Always write the message to the log at a level that will not be filtered out.
		/// </summary>
		/// <param name="source"> the source code area where the message originated </param>
		/// <param name="message"> the message </param>
		/// <remarks> This method should be used whenever important information is to be written to the log file </remarks>
		public void AlwaysLog(string source, string message)
		{
			// Level 7 can never be below the current level, so the entry is kept at every setting.
			this.LogString(source, message, Log.LOG_LEVEL_DEACTIVATE);
		}

		/// <summary>
		/// Close all logging methods for this log channel, thereby closing this log.
		/// This method should be called when a program wants to be sure that the
		/// log is not being used after the call. Once a log has been shut down, it
		/// cannot be reactivated.
		/// </summary>
		public void Shutdown()
		{
			if (!this.m_IsLogClosed)
			{
				// The flag is set before the methods are removed, and a second call does nothing.
				this.m_IsLogClosed = true;
				this.RemoveAllLoggingMethods();
			}
		}
	}
}

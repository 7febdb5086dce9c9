/*
 * Routes log text from callers to a subclass's output device through a background queue.
 * OpenForLog registers a log and, on first use, starts one LogWriter thread. LogString wraps each
 * call in a LogEntry and queues it under the method's lock. The writer thread dequeues entries and
 * calls WriteLogEntry, which builds an XML LogMessage element and passes it to the abstract
 * WriteToDevice. When CloseForLog removes the last registered log, it stops and drains the writer,
 * then calls CloseLoggingStream. A flag set by ManagerPropertyChanged tells subclasses to re-read
 * their settings.
 */
using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

namespace Diagnostics.Logging.Applet
{ 
	/// <summary>
	/// Abstract class for different logging methods.
	/// Subclasses can be implemented for logging to a file, TCP/IP, etc.
	/// </summary>
	public abstract class LoggingMethod 
	{
		/// <summary>
		/// FileLogDevice.RenameLog uses m_DateTimeFormat to stamp rolled files. Its output is 8
		/// digits, a dash and 6 digits, 15 characters in all, which is the shape PurgeOldLogs
		/// matches with "????????-??????" and parses back by position.
		/// </summary>
		protected static string m_TimeFormat          = "HH:mm:ss.fff";
		protected static string m_StandardDateFormat  = "yyyy-MM-dd";
		protected static string m_DateTimeFormat      = "yyyyMMdd-HHmmss";

		//***************************************
		protected static string[] m_LogLevel = new string[] 
		                                              {"Trace", "Detail", "Instrument Message",
		                                              "Info", "Warning", "Error", "Critical Error", "Always"};

		/// <summary>
		/// Stays null until the first OpenForLog, and is reset to null by CloseForLog and Shutdown.
		/// While it is null, LogString throws a NullReferenceException.
		/// </summary>
		protected LogWriter m_LogWriter;
		/// <summary>
		/// This flag is not locked. A later GetPropertyChanged read may miss a set made at the same
		/// moment, so a change can take effect one write late.
		/// </summary>
		protected bool      IsManagerPropertyChanged = false;
		/// <summary>
		/// Holds the logs currently open on this method. When the count falls to zero, CloseForLog
		/// tears down the writer thread and the stream.
		/// </summary>
		protected ArrayList m_Logs;

		/// <summary>
		/// Indicates whether all logs share a single logging device.
		/// </summary>
		protected abstract bool SharedLog
		{
			// FileLoggingMethod passes this value to FileLogDevice. There it chooses between one
			// file for all logs and a separate file name per log.
			get;
		}

		/// <summary>
		/// The entry captures its timestamp on the caller's thread. The written time therefore
		/// reflects when the message was logged, not when the writer thread handled it.
		/// </summary>
		protected class LogEntry 
		{
			protected string   m_Source;
			protected Log      m_Log;
			protected string   m_Thread;
			protected int      m_LogLevel;
			protected string   m_LogString;
			protected string   m_LogMessageIdentifier;
			protected DateTime m_LogDate;

			public LogEntry(Log log, string thread, string source, int logLevel,
				DateTime logDate, string logString) 
			{
				m_Source       = source;
				m_Log          = log;
				m_Thread       = thread;
				m_LogLevel     = logLevel;
				m_LogDate      = logDate;
				m_LogString    = logString;
			}

			public string Source 
			{
				get 
				{
					return(m_Source);
				}
			}

			public Log Log 
			{
				get 
				{
					return(m_Log);
				}
			}

			public string ThreadName 
			{
				get 
				{
					return(m_Thread);
				}
			}

			public int LogLevel 
			{
				get 
				{
					return(m_LogLevel);
				}
			}

			public string LogString 
			{
				get 
				{
					return(m_LogString);
				}
			}

			public DateTime LogDate 
			{
				get 
				{
					return(m_LogDate);
				}
			}
		}
    
		/// <summary>
		/// A producer/consumer queue with a single consumer thread. The thread is a background
		/// thread, so it does not keep the process alive.
		/// </summary>
		protected class LogWriter
		{
			protected Queue    m_Queue;
			protected bool     m_Cancelled;
			private Thread     m_Thread;
			private LoggingMethod m_LoggingMethodInstance;
			private bool m_IsLogDisposed = false;

			public LogWriter(LoggingMethod enclosingInstance) 
			{
				m_LoggingMethodInstance = enclosingInstance;
				m_Queue   = new Queue();
				m_Thread  = new Thread(new ThreadStart(Run));
				m_Thread.IsBackground = true;
			}

			/// <summary>
			/// Marks the writer cancelled and disposed, so later Cancel, Join and Purge calls skip
			/// the queue and the thread.
			/// </summary>
			~LogWriter() 
			{
				m_Cancelled = true;
				m_IsLogDisposed = true;
			}

			public void LogString(Log log, DateTime dateTime, string thread, string source, int loggingLevel,
				string logString)
			{
				AddEntry(new LoggingMethod.LogEntry(log, thread, source, loggingLevel, dateTime, logString));
			}

			private void AddEntry(LoggingMethod.LogEntry entry)
			{
				lock (m_Queue.SyncRoot)
				{
					m_Queue.Enqueue(entry);
					// The pulse is sent while the lock is held, so a Run thread waiting in
					// Monitor.Wait wakes up and drains the new entry.
					Monitor.Pulse(m_Queue.SyncRoot);
				}
			}
      
			public void Run()
			{          
				try 
				{
					while (!m_Cancelled) 
					{
						if (m_Queue.Count == 0) 
						{
							try 
							{
								lock ( m_Queue.SyncRoot ) 
								{
									// Cancel or a new entry may have come between the outer check
									// and taking the lock, its pulse already gone; without this
									// recheck the thread could wait with the entry queued.
									if (!m_Cancelled && m_Queue.Count == 0) 
									{
										Monitor.Wait( m_Queue.SyncRoot );
									} 
								}
							}
							catch (Exception) 
							{}
						}
	
						// A cancelled writer exits without draining the queue. CloseForLog handles
						// the leftovers later through Purge.
						if (!m_Cancelled) 
						{
							while (m_Queue.Count > 0) 
							{
								LogEntry entry = null;

								//First grab an entry from the queue.
								try 
								{
									lock (m_Queue.SyncRoot) 
									{
										// Only the dequeue holds the lock. The device write
										// happens after the lock is released, so producers calling
										// AddEntry are not blocked during file I/O.
										entry = (LoggingMethod.LogEntry)m_Queue.Dequeue();
									}

									//Now call the method to write the log entry into the
									//device that is doing logging.
									m_LoggingMethodInstance.WriteLogEntry(entry);
								}
								catch (Exception e) 
								{
									// Each failing entry is printed to the error stream and the
									// loop carries on. For example, a level outside 0..7 makes
									// m_LogLevel throw, but that entry alone is lost.
									try 
									{
										lock(Console.Error) 
										{
											if (entry != null) 
											{
												Console.Error.WriteLine("Exception while processing log queue entry: " + entry.LogString + ". Exception: " + e.ToString());
											}
											else 
											{
												Console.Error.WriteLine("Exception while processing log queue in " + this.GetType().FullName +": " + e.ToString() );
											}
										}
									}
										// if any exceptions occur, we need to ignore them...
									catch (Exception) {}
								}
							}
						}
					}
				}
				catch (ThreadAbortException) 
				{}
				catch (Exception e) 
				{
					try 
					{
						lock(Console.Error) 
						{
							//All other exceptions need to be logged
							Console.Error.WriteLine("Exception occurred in LogWriter.  Thread aborting.  Exception: " + e);
						}
					}
						//if any exceptions occur, we need to ignore them...
					catch (Exception) 
					{
					}
				}
			}

			/// <summary>
			/// The flag is set before the pulse. A thread waiting in Run then wakes, sees the
			/// cancel and leaves its loop.
			/// </summary>
			public void Cancel() 
			{
				m_Cancelled = true;
				if ( ! m_IsLogDisposed)
				{
					lock ( m_Queue.SyncRoot )
					{
						Monitor.Pulse( m_Queue.SyncRoot );
					}
				}
			}

			public ThreadPriority Priority 
			{
				get 
				{
					return(m_Thread.Priority); 
				}
				set 
				{
					m_Thread.Priority = value;
				}
			}

			/// <summary>
			/// This method is required to start the log thread
			/// </summary>
			public virtual void Start()
			{
				m_Thread.Start();
			}

			public void Join() 
			{
				//Don't join if the log is already disposed.
				if ( ! m_IsLogDisposed && m_Thread.IsAlive )
				{
					m_Thread.Join();
				}
			}

			/// <summary>
			/// Drains the queue on the calling thread while holding the queue lock. Any AddEntry
			/// running at the same time waits until the drain finishes.
			/// </summary>
			public void Purge() 
			{
				if (!m_IsLogDisposed )
				{
					lock ( m_Queue.SyncRoot ) 
					{
						while ( m_Queue.Count > 0 ) 
						{
							m_LoggingMethodInstance.WriteLogEntry((LoggingMethod.LogEntry)m_Queue.Dequeue());
						}
					}
				}
			}

			public int Count 
			{
				get 
				{
					return m_Queue.Count;
				}
			}
		}

		public LoggingMethod() 
		{
			m_Logs   = new ArrayList(10);

		}

		/// <summary>
		/// Return the instance name that will be used to locate properties defining this methods
		/// configuration
		/// </summary>
		public String Name 
		{
			get
			{
				// The full type name is used as the key under which this method's configuration is
				// looked up.
				return(this.GetType().FullName);
			}
		}
    
		///Internal methods start here
    

		internal void ManagerPropertyChanged() 
		{
			IsManagerPropertyChanged = true;
		}

		/// <summary>
		/// Reads and clears the flag in one call, so each change reports true to one caller.
		/// WriteToDevice then calls RetrievePropertyValues once.
		/// </summary>
		protected bool GetPropertyChanged() 
		{
			bool oldValue = IsManagerPropertyChanged;
			IsManagerPropertyChanged = false;
			return(oldValue);
		}

		/// <summary>
		/// This must be of the form xxx.Class, or just Class for this to work.
		/// </summary>
		/// <param name="methodName"></param>
		/// <returns>Logging method corresponding to the given name</returns>
		internal static LoggingMethod GetLoggingMethodFromString(string methodName) 
		{
			// Type.GetType returns null for a name it cannot resolve. Types outside the calling
			// assembly and the core library need an assembly-qualified name.
			Type cl = Type.GetType(methodName);

			if (cl == null) 
			{
				throw new ArgumentException("Could not locate a class named " + methodName);
			}

			Type parentClass = typeof(LoggingMethod);
	
			if (!parentClass.IsAssignableFrom(cl)) 
			{
				throw new ArgumentException("Logging method Class " + methodName + " is not a legal subclass of LoggingMethod!");
			}
			
			// Look for a public GetInstance that accepts 0 args and that returns a LoggingMethod
			MethodInfo instanceMethod = cl.GetMethod("GetInstance", new Type[0]);

			// Did the class have such a method?
			if (instanceMethod == null) 
			{
				throw new System.ArgumentException("Logging mechanism must have a public class called GetInstance that takes 0 arguments");
			}

			// Passing an empty Type array finds only a public overload that takes no arguments.
			// For a static GetInstance, the target passed to Invoke is ignored.
			return((LoggingMethod)instanceMethod.Invoke(cl, new object[0]));
		}

		internal virtual void LogString(Log log, string thread, string source, int loggingLevel,
			string logString)
		{
			// Locking on the method serializes queuing with OpenForLog and CloseForLog, which
			// replace m_LogWriter.
			lock (this) 
			{
				m_LogWriter.LogString(log, DateTime.Now, thread, source, loggingLevel,
					logString);
			}
		}

		internal virtual void LogString(Log log, DateTime dateTime, string thread, string source, 
			int loggingLevel, string logString)
		{
			lock (this) 
			{
				m_LogWriter.LogString(log, dateTime, thread, source, loggingLevel,
					logString);
			}
		}
    
		internal virtual void LogLoggingLevelChange(Log log, int loggingLevel)
		{
			// This message goes through the queue like any caller message.
			LogString(log, Thread.CurrentThread.Name, this.GetType().ToString(), 
				Log.LOG_LEVEL_INFO, "Log " + log.Name + 
				" is logging at level " + loggingLevel);
		}

		protected virtual void NotifyLogClosed(Log log)
		{
		  LoggingMethod.LogEntry entry = new LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO,
			  DateTime.Now,
			  "Log " + log.Name + " closed");
			  
			// Writes directly, bypassing the queue. In CloseForLog this runs after Purge, so the
			// message lands after all queued entries.
			WriteLogEntry(entry);
		}

		protected virtual void NotifyLogOpened(Log log)
		{
		  LogManager logManager = LogManager.Instance;
		  string appName = logManager.GetBaseProperty(log, LogManager.PROPERTY_APPLICATION_NAME);
		  string appVer = logManager.GetBaseProperty(log, LogManager.PROPERTY_APPLICATION_VERSION);
		  string instName = logManager.GetBaseProperty(log, LogManager.PROPERTY_INSTANCE_NAME);
		  string instVer = logManager.GetBaseProperty(log, LogManager.PROPERTY_INSTANCE_VERSION);

		  LoggingMethod.LogEntry entry = new LoggingMethod.LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO,
			  DateTime.Now,
			  "Log " + log.Name + " opened for " + appName + " version " + appVer + ".  Instance name = " + instName + ", Instance version = " + instVer);
		  // Runs synchronously on the caller's thread while the method lock is held. With
		  // FileLoggingMethod, this first write is what opens the file through StartupLogging.
		  WriteLogEntry(entry);

		  // log the level that we're at...
		  entry = new LoggingMethod.LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO,
			  DateTime.Now,
			  "Log " + log.Name + " is logging at level " + log.LoggingLevel);
		  WriteLogEntry(entry);
		}

		/// <summary>
		/// Called from StartupLogging inside WriteToDevice, and it re-enters WriteToDevice. By then
		/// OpenLog has set the print stream, so DeviceClosed is false and startup is not repeated.
		/// </summary>
		protected virtual void NotifyDeviceOpened(Log log)
		{
		  LogManager logManager = LogManager.Instance;
		  string appName = logManager.GetBaseProperty(log, LogManager.PROPERTY_APPLICATION_NAME);
		  string appVer = logManager.GetBaseProperty(log, LogManager.PROPERTY_APPLICATION_VERSION);
		  string instName = logManager.GetBaseProperty(log, LogManager.PROPERTY_INSTANCE_NAME);
		  string instVer = logManager.GetBaseProperty(log, LogManager.PROPERTY_INSTANCE_VERSION);

		  LoggingMethod.LogEntry entry = new LoggingMethod.LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO,
			  DateTime.Now,
			  "Logging device for " + log.Name + " opened for " + appName + " version " + appVer + ".  Instance name = " + instName + ", Instance version = " + instVer);
		  WriteLogEntry(entry);
		}

		internal virtual void OpenForLog(Log log)
		{
		  lock (this)
		  {
			  if (m_LogWriter == null)
			  {
				  m_LogWriter = new LogWriter(this);
				  m_LogWriter.Priority = ThreadPriority.Lowest;
				  m_LogWriter.Start();
			  }

			  // Opening the same log twice is ignored, so NotifyLogOpened is written once per
			  // registration.
			  if (!m_Logs.Contains(log))
			  {
				  m_Logs.Add(log);
				  NotifyLogOpened(log);
			  }
		  }
		}
    
		internal virtual void CloseForLog(Log log)
		{
		  lock (this)
		  {
			  if (m_Logs.Contains(log))
			  {
				  m_Logs.Remove(log);
				  // The order matters. Cancel and Join stop the thread, Purge writes the
				  // leftovers, and the close message follows them. CloseLoggingStream runs last so
				  // that message still reaches the open stream.
				  if (m_Logs.Count <= 0)
				  {
					  m_LogWriter.Cancel();
					  m_LogWriter.Join();
					  m_LogWriter.Purge();


					  m_LogWriter = null;
					  NotifyLogClosed(log);
					  CloseLoggingStream();
				  }
				  else
					NotifyLogClosed(log);
			  }
		  }
		}

		protected abstract void CloseLoggingStream();
		
		/// <summary>
		/// After this call m_Logs is null, so a later OpenForLog or CloseForLog throws. Queued
		/// entries are not drained here.
		/// </summary>
		internal virtual void Shutdown() 
		{
			m_Logs.Clear();
			m_Logs = null;
			m_LogWriter.Cancel();
			m_LogWriter = null;
			CloseLoggingStream();
		}
    
		public override string ToString() 
		{
			return Name;
		}
    
		protected abstract void WriteToDevice(Log log, string xmlLogEntry);

		protected virtual void WriteLogEntry(LoggingMethod.LogEntry entry)
		{
			//Create the appropriate XML for the log entry.
			Object sourceObject = entry.Source;
			string sourceName = "";
			if (sourceObject != null)
			{
				sourceName = sourceObject.GetType().FullName;
			}
			// The source attribute written out is the entry's Source string itself.
			sourceName = entry.Source;
			DateTime dt = entry.LogDate;
			// Level 3 produces, for example, severity="Info". The message text is wrapped in
			// CDATA, and the time is written as the date, a space and then HH:mm:ss.fff.
			String logEntry = "<LogMessage time=\"" + dt.ToString(m_StandardDateFormat) + " " + 
				dt.ToString(m_TimeFormat) + "\""+ " source=\"" +
				sourceName + "\"" + " logname=\"" + entry.Log.Name + "\"" +
				" thread=\"" + entry.ThreadName + "\"" + " severity=\"" +
				m_LogLevel[(entry.LogLevel)] +
				"\"><![CDATA[" + entry.LogString +
				"]]></LogMessage>";

			//Write the xml entry into the appropriate device.
			WriteToDevice(entry.Log, logEntry);
		}
	}
}

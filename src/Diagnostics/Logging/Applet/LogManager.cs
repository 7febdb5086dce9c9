namespace Diagnostics.Logging.Applet
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;

	/// <summary>
	/// Holds the logs and a flat property table. Keys are either a plain property name or
	/// "logName.property", the latter overriding the former for that log.
	/// </summary>
	public class LogManager
	{
		public const string PROPERTY_APPLICATION_NAME = "applicationName";
		public const string PROPERTY_APPLICATION_VERSION = "applicationVersion";
		public const string PROPERTY_INSTANCE_NAME = "instanceName";
		public const string PROPERTY_INSTANCE_VERSION = "instanceVersion";
		public const string PROPERTY_LOGGING_LEVEL = "loggingLevel";
		public const string PROPERTY_LOGGING_METHOD = "loggingMechanism";

		public const string DEFAULT_APPLICATION_NAME = "app";
		public const string DEFAULT_APPLICATION_VERSION = "";
		public const string DEFAULT_INSTANCE_NAME = "";
		public const string DEFAULT_INSTANCE_VERSION = "";

		public const string MONITOR_LOG_NAME = "MonitorLog";
		/// <summary>
		/// Warning (4): entries below warning are filtered out unless configured otherwise.
		/// </summary>
		public static readonly int DEFAULT_LOGGING_LEVEL = Log.LOG_LEVEL_WARNING;
		public static readonly string DEFAULT_LOGGING_MECHANISM = typeof(SharedFileLoggingMethod).FullName;

		protected System.Collections.ArrayList m_Logs;
		protected NameValueCollection _baseProperties;
		protected static LogManager _singleton = null;

		static LogManager()
		{
		}

		protected LogManager()
		{
			this._baseProperties = new NameValueCollection();
			this.InitializeManager();
		}

		private void InitializeManager()
		{
			this.m_Logs = new System.Collections.ArrayList(10);
			// A timestamp suffix keeps application names distinct per initialization, e.g.
			// "app20240101120000" style.
			this._baseProperties[PROPERTY_APPLICATION_NAME] = DEFAULT_APPLICATION_NAME + DateTime.Now.ToString("yyyyMMddHHmmss");
			this._baseProperties[PROPERTY_APPLICATION_VERSION] = DEFAULT_APPLICATION_VERSION;
			this._baseProperties[PROPERTY_INSTANCE_NAME] = DateTime.Now.ToString("yyyyMMddHHmmss") ?? DEFAULT_INSTANCE_NAME;
			this._baseProperties[PROPERTY_INSTANCE_VERSION] = DEFAULT_INSTANCE_VERSION;
			this._baseProperties[PROPERTY_LOGGING_LEVEL] = DEFAULT_LOGGING_LEVEL.ToString();
			this._baseProperties[PROPERTY_LOGGING_METHOD] = DEFAULT_LOGGING_MECHANISM;
		}

		public static LogManager Instance
		{
			get
			{
				// Lazy creation under the class's lock, so concurrent first calls get one manager.
				lock (typeof(LogManager))
				{
					if (LogManager._singleton == null)
					{
						LogManager._singleton = new LogManager();
					}
				}

				return LogManager._singleton;
			}
		}

		/// <summary>
		/// Get a reference to the singleton instance or null if a singleton has not
		/// been created.
		/// </summary>
		public static LogManager Singleton
		{
			get
			{
				return LogManager._singleton;
			}
		}

		public Log GetLog(string logName)
		{
			Log returnLog = null;

			try
			{
				// Lookup and creation happen under one lock so two callers asking for the same new
				// name get one log.
				lock(this)
				{
					IEnumerator enumLog = this.Elements();
					while(enumLog.MoveNext())
					{
						Log theLog = (Log)enumLog.Current;
						if (theLog.Name.Equals(logName))
						{
							// found the correct log
							returnLog = theLog;
							break;
						}
					}

					if (returnLog == null)
					{
						// if no log was found, create a new one and return it
						returnLog = new Log(logName, this);
						this.m_Logs.Add(returnLog);
					}
				}
			}
			catch(Exception)
			{
			}

			return returnLog;
		}

		public IEnumerator Elements()
		{
			lock(this)
			{
				// The enumerator escapes the lock; callers that iterate must hold the manager lock
				// themselves, as the methods below do.
				return this.m_Logs.GetEnumerator();
			}
		}

		public void ResetAllLogs()
		{
			lock(this)
			{
				// first close any logs that were opened; their logging levels and methods
				// are about to get reset and we need to ensure reference counted I/O
				// writers are closed properly
				IEnumerator enumLog = this.Elements();
				while(enumLog.MoveNext())
				{
					Log theLog = (Log)enumLog.Current;
					theLog.RemoveAllLoggingMethods();
				}

				// then fetch the updated properties for the log from the new
				// applet descriptor and assign them to the logs.
				enumLog = this.Elements();
				while(enumLog.MoveNext())
				{
					Log theLog = (Log)enumLog.Current;
					theLog.ResetProperties(this);
				}
			}
		}

		/// <summary>
		/// Close all logs opened via the LogManager. This method should be
		/// called when a program is about to terminate to ensure that all
		/// I/O streams are shut down. Call to <code>LogManager.GetLog</code> and <code>Reset</code>
		/// after calling this method are undefined.
		/// </summary>
		public void Shutdown()
		{
			lock(this)
			{
				IEnumerator enumLog = this.Elements();
				while(enumLog.MoveNext())
				{
					Log theLog = (Log)enumLog.Current;
					theLog.Shutdown();
				}
			}
		}

		/// <summary>
		/// Shutdown and release the singleton LogManager and all of the active logs.
		/// Once this method is called, any requests to the LogManager will result
		/// in a new LogManager being instantiated so that defaults will be set up
		/// with new date and time information for version and instance info.
		/// </summary>
		public static void Reset()
		{
			if (LogManager._singleton != null)
			{
				lock(LogManager._singleton)
				{
					LogManager._singleton.Shutdown();
					// Reinitializing replaces the log list and properties on the same instance, so
					// existing Log references are dropped from management but stay shut down.
					LogManager._singleton.InitializeManager();
				}
			}
		}

		public virtual string GetBaseProperty(string name)
		{
			return this._baseProperties[name];
		}

		public virtual string GetBaseProperty(Log log, string name)
		{
			return this.GetBaseProperty(log, name, true);
		}

		public virtual string GetBaseProperty(Log log, string name, bool allowNonSpecific)
		{
			// A log-specific key such as "MonitorLog.loggingLevel" wins over the plain
			// "loggingLevel".
			string returnValue = this._baseProperties[log.Name + "." + name];

			if (returnValue == null)
			{
				if (!allowNonSpecific)
				{
					return null;
				}

				returnValue = this._baseProperties[name];
			}

			return returnValue;
		}

		public virtual void SetBaseProperty(string name, string properyValue)
		{
			// Under the manager's lock, as GetLog adds logs under it.
			lock(this)
			{
				this._baseProperties[name] = properyValue;
			    // Each log rereads its level; a log whose level value cannot be parsed throws here and
			    // stops the loop.
			    foreach (Log log in this.m_Logs)
				{
					log.NotifyPropertyChanged();
				}
			}
		}

		public virtual void SetBaseProperty(Log log, string name, string propertyValue)
		{
			// Only the affected log is notified, since the key applies to it alone.
			this._baseProperties[log.Name + "." + name] = propertyValue;
			log.NotifyPropertyChanged();
		}

		public virtual void SetBaseProperty(string logName, string name, string propertyValue)
		{
			lock(this)
			{
				this._baseProperties[logName + "." + name] = propertyValue;
			    foreach (Log log in this.m_Logs)
				{
					if (log.Name.Equals(logName))
					{
						log.NotifyPropertyChanged();
					}
				}
			}
		}

		public virtual IEnumerator BasePropertyNames()
		{
			return this._baseProperties.Keys.GetEnumerator();
		}

		public virtual bool HasBaseProperty(string name)
		{
			return this._baseProperties[name] != null;
		}
	}
}

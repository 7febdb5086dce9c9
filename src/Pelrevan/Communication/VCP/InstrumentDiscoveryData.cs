/*
 * Holds one discovered instrument as six strings behind the IInstrumentDiscovery properties;
 * Utils.ScanIOPorts fills it through the six-argument constructor, and every property can later be
 * overwritten.
 */
namespace Pelrevan.Communication.VCP
{
	/// <summary>
	/// Summary description for InstrumentDiscoveryData.
	/// </summary>
	public class InstrumentDiscoveryData : IInstrumentDiscovery
	{
		private string m_Comport;
		private string m_PlugInName;
		private string m_InstrumentType;
		private string m_InstrumentKey;
		private string m_Serialnumber;
		private string m_CommunicationChannel;

	    /// <summary>
	    /// Private, so code outside this class can only create an instance by supplying all six
	    /// values.
	    /// </summary>
	    private InstrumentDiscoveryData()
        {
		}

		/// <summary>
		/// ScanIOPorts passes the port, "VCP", the controller type, a key such as "COM5: CONEX-CC
		/// (" plus the device ID remainder and ")", that same remainder as serial number, and
		/// "USB".
		/// </summary>
		public InstrumentDiscoveryData
            (string comPort, string pluginName, string instrumentType, string instrumentKey, string serialnumber, string cChannel)
		{
			m_Comport = comPort;
			m_PlugInName = pluginName;
			m_InstrumentType = instrumentType;
			m_InstrumentKey = instrumentKey;
			m_Serialnumber = serialnumber;
			m_CommunicationChannel = cChannel;
		}

		#region IInstrumentDiscovery Members

		public string PluginName
		{
			get
			{
 				return m_PlugInName;
			}
			set
			{
			   m_PlugInName = value;
			}
		}

		public string ComPort
		{
			get
			{
				return m_Comport;
			}
			set
			{
				m_Comport = value;
			}
		}

		public string InstumentType
		{
			get
			{
				return m_InstrumentType;
			}
			set
			{
				m_InstrumentType = value;
			}
		}

		public string InstumentKey
		{
			get
			{
				return m_InstrumentKey;
			}
			set
			{
				m_InstrumentKey = value;
			}
		}
		/// <summary>
		/// ScanIOPorts stores the device ID remainder here rather than a separate serial number.
		/// </summary>
		public string Serialnumber
		{
			get
			{
				return m_Serialnumber;
			}
			set
			{
				m_Serialnumber = value;
			}
		}

        public string CommunicationChannel
        {
            get
            {
                return m_CommunicationChannel;
            }
            set
            {
                m_CommunicationChannel = value;
            }
        }
		#endregion
	}
}

using System;
using Pelrevan.Communication.VCP;
using System.Text;

namespace Pelrevan.Communication.VCP
{
	/// <summary>
	/// Summary description for VCPWrap.
	/// </summary>
	public class VCPWrap
	{
		public const int NO_ERROR = 0;
		public const int ERR_PORT_NOT_OPENED = -100;
		public const int ERR_TIMEOUT = -101;
		public const int ERR_ARGUMENT_NULL = -102;
		#region Error definitions
		public const string STR_NO_ERROR = "No error";
		public const string STR_ERR_PORT_NOT_OPENED = "The specified port is not open";
		public const string STR_ERR_TIMEOUT = "The operation did not complete before the time-out period ended or No bytes were read";
		public const string STR_ERR_ARGUMENT_NULL = "A null reference is passed to a method that does not accept it as a valid argument";
		public const string STR_UNKNOWN_ERROR = "Unknown error";
		#endregion Error definitions

		#region Attributes
		public const string TIMEOUT = "TimeOut";
		public const string BAUDRATE = "BaudRate";
		public const string TERMINATOR_WRITE = "TerminatorWrite";
		public const string TERMINATOR_READ = "TerminatorRead";
		#endregion Attributes

		private SerialCom m_VCPCom = null;
		private string m_strPortName;

		public VCPWrap()
		{
			//create global instances
			m_VCPCom = new SerialCom();
		}

		/// <summary>
		/// Gets the names of the available serial ports
		/// </summary>
		/// <returns>serial port names</returns>
		public static string[] GetInstruments()
		{	
			return SerialCom.GetSerialPorts();
		}

        /// <summary>
        /// Discover VCP instruments
        /// Discoevry is static function that should not ust active instance COM in VCPWrap
        /// lock the method
        /// </summary>
        /// <returns></returns>
        public IInstrumentDiscovery[] Discover()
        {
            // The lock only serializes calls on this wrapper. Separate VCPWrap instances on the
            // same port still rely on the semaphore in SerialCom.
            lock (this)
            {
                // scan all pelrevan ports, using PlugIn = VCP, instType = any, port type = VCP (not USB drivers)
                return Utils.ScanIOPorts(0, true);
            }
        }

		public SerialCom VCPComInstance
		{
			get
			{
				return m_VCPCom;
			}
		}

        public string strPortName
        {
            get
            {
                return m_strPortName;
            }
        }
		/// <summary>
		/// opens controller
		/// </summary>
		/// <param name="instrumentKey"></param>
		/// <param name="baudrate"></param>
		/// <returns>Error code</returns>
        public int Open(string instrumentKey, int baudrate)
        {
            lock (this)
            {
                m_strPortName = instrumentKey;
                // instrumentKey is used directly as the port name, for example "COM7".
                int iErrorCode = m_VCPCom.Open(m_strPortName, baudrate);
                return iErrorCode;
            }
        }

		/// <summary>
		/// Chechs is port is open
		/// </summary>
		/// <returns>port state</returns>
		public bool IsOpen()
		{
			return m_VCPCom.IsOpened();
		}

        /// <summary>
        /// Query command, writes a command to port and reads response
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="sbBuffer"></param>
        /// <returns>Error code</returns>
        public int Query(string cmd, ref StringBuilder sbBuffer)
        {
            lock (this)
            {
                int iErrorCode = m_VCPCom.SendAndWaitResponse(cmd, sbBuffer);
                return iErrorCode;
            }
		}

		/// <summary>
		/// writes a command to port
		/// </summary>
		/// <param name="cmd"></param>
        /// <returns>Error code</returns>
        public int Write(string cmd)
        {
            lock (this)
            {
                int iErrorCode = m_VCPCom.SendCommand(cmd);
                return iErrorCode;
            }
        }

		/// <summary>
		/// reads message from port
		/// </summary>
		/// <param name="sbBuffer"></param>
        /// <returns>Error code</returns>
        public int Read(ref StringBuilder sbBuffer)
        {
            lock (this)
            {
                int iErrorCode = m_VCPCom.ReadResponse(sbBuffer);
                return iErrorCode;
            }
        }
		/// <summary>
		/// close port
		/// </summary>
		/// <returns></returns>
        public int Close()
        {
            lock (this)
            {
                if (m_VCPCom.IsOpened())
                {
                    m_VCPCom.Close();
                    return NO_ERROR;
                }
                // Closing a port that is not open returns the client error code -1, not one of
                // SerialCom's codes.
                return ErrCodes.ERROR_CLIENT_ERROR;
            }
        }
      
		/// <summary>
		/// get error description
		/// </summary>
		/// <param name="error"></param>
		/// <returns></returns>
		public string GetErrorDescription(int error)
		{
			string szDesc = string.Empty;
			// check which error happened
			switch (error)
			{
				case NO_ERROR:
					szDesc = STR_NO_ERROR;
					break;
				case ERR_PORT_NOT_OPENED:
					szDesc = STR_ERR_PORT_NOT_OPENED;
					break;
				case ERR_TIMEOUT:
					szDesc = STR_ERR_TIMEOUT;
					break;
				case ERR_ARGUMENT_NULL:
					szDesc = STR_ERR_ARGUMENT_NULL;
					break;
				default:
					szDesc = STR_UNKNOWN_ERROR;
					break;
			}
			return szDesc;
		}

		/// <summary>
		/// Set attributes TimeOut, Baudrate
		/// </summary>
		/// <param name="instrumentKey"></param>
		/// <param name="AttributeName"></param>
		/// <param name="AttributeValue"></param>
		/// <returns></returns>
		public int SetAttribute(string instrumentKey, string AttributeName, string AttributeValue)
		{
            try
            {
                lock (this)
                {
                    switch (AttributeName)
                    {
                        case TIMEOUT:
                            // int.Parse throws FormatException on bad text, and that exception is
                            // not caught here. A null m_COMM before Open is caught below.
                            m_VCPCom.m_COMM.ReadTimeout = int.Parse(AttributeValue);
                            break;
                        case BAUDRATE:
                            // This changes the SerialPort that every user of this port name
                            // shares.
                            m_VCPCom.m_COMM.BaudRate = int.Parse(AttributeValue);
                            break;
                        case TERMINATOR_WRITE:
                            // The new terminator takes effect on the next write, because
                            // SendCommand sets NewLine each time.
                            m_VCPCom.m_strTerminatorIN = AttributeValue;
                            break;
                        case TERMINATOR_READ:
                            m_VCPCom.m_strTerminatorOUT = AttributeValue;
                            break;
                        default:
                            return ErrCodes.ERROR_CLIENT_ERROR;
                    }
                    return NO_ERROR;
                }
            }
            catch (NullReferenceException)
            {
                return ErrCodes.ERROR_CLIENT_ERROR;
            }
		}

		/// <summary>
		/// Get attributes TimeOut, Baudrate
		/// </summary>
		/// <param name="instrumentKey"></param>
		/// <param name="AttributeName"></param>
		/// <param name="AttributeValue"></param>
		/// <returns></returns>
		public int GetAttribute(string instrumentKey, string AttributeName, ref string AttributeValue)
		{
            try
            {
                lock (this)
                {
                    switch (AttributeName)
                    {
                        case TIMEOUT:
                            AttributeValue = m_VCPCom.m_COMM.ReadTimeout.ToString();
                            break;
                        case BAUDRATE:
                            AttributeValue = m_VCPCom.m_COMM.BaudRate.ToString();
                            break;
                        case TERMINATOR_WRITE:
                            AttributeValue = m_VCPCom.m_strTerminatorIN ?? "";
                            break;
                        case TERMINATOR_READ:
                            AttributeValue = m_VCPCom.m_strTerminatorOUT ?? "";
                            break;
                        default:
                            return ErrCodes.ERROR_CLIENT_ERROR;
                    }
                    return NO_ERROR;
                }
            }
            catch (NullReferenceException)
            {
                return ErrCodes.ERROR_CLIENT_ERROR;
            }
        }
	}
}

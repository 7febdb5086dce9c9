using System;
using System.Collections;
using System.Management;
using System.Reflection;

namespace Pelrevan.Communication.VCP
{
	/// <summary>
	/// Summary description for Utils.
	/// </summary>
	public class Utils
	{
		#region Instrument status values
		public const int STATUS_CLIENT_NOT_REGISTERED = 0;
		public const int STATUS_CLIENT_READY = 1;
		public const int STATUS_CLIENT_WAITING = 2;
		public const int STATUS_CLIENT_ERROR = 3;
		#endregion

		#region Timeout values
 		public const int MAX_PORTS = 5000;
	    public const int TIME_OUT_DISCOVER = 60;
	    public const int TIME_OUT_OPENING = 60;
	    public const int TIME_OUT_WRITING = 10;
	    public const int TIME_OUT_READING = 20;
	    public const int TIME_OUT_QUERY = 50;
		#endregion

		#region Event Messages
		public const int EVENT_MESSAGE_RECEIVE = 0;
		public const int EVENT_MESSAGE_SEND = 0;
		public const int EVENT_MESSAGE_SHUTDOWN = 1;
		#endregion

        #region Pelrevan VCP VID PID
        /// <summary>
        /// Pelrevan is USB Vendor ID
        /// </summary>
        public const string VID_PELREVAN = "104D";
        /// <summary>
        /// AGILIS-UC2 is USB Product ID
        /// </summary>
        public const string PID_AGILIS_UC2 = "3000";
        /// <summary>
        /// ESP301 is USB Product ID
        /// </summary>
        public const string PID_ESP301 = "3001";
        /// <summary>
        /// CONEX-CC is USB Product ID
        /// </summary>
        public const string PID_CONEX_CC = "3002";
        /// <summary>
        /// CONEX-PP is USB Product ID
        /// </summary>
        public const string PID_CONEX_PP = "3003";
        /// <summary>
        /// CONEX-PSD is USB Product ID
        /// </summary>
        public const string PID_CONEX_PSD = "3004";
        /// <summary>
        /// CONEX-IOD is USB Product ID
        /// </summary>
        public const string PID_CONEX_IOD = "3005";
        /// <summary>
        /// CONEX-AGP is USB Product ID
        /// </summary>
        public const string PID_CONEX_AGP = "3006";
        /// <summary>
        /// Power Meter is USB Product ID
        /// </summary>
        public const string PID_POWER_METER = "CEC7";
        #endregion

        #region Instrument Type Strings
        const string str_PELREVAN = "PELREVAN";
        const string str_AGILIS_UC2 = "AGILIS";
        const string str_ESP301 = "ESP301";
        const string str_CONEX_CC = "CONEX-CC";
        const string str_CONEX_PP = "CONEX-PP";
        const string str_CONEX_PSD = "CONEX-PSD";
        const string str_CONEX_IOD = "CONEX-IOD";
        const string str_CONEX_AGP = "CONEX-AGP";
        const string str_POWER_METER = "POWER METER";
        #endregion

        /// <summary>
        /// Extracts instrument type from PID
        /// </summary>
        /// <param name="strPID"></param>
        /// <returns></returns>
        public static string GetControllerTypeFromPID(string strPID)
        {
            // A null PID throws here. An empty PID, or one with no match, gives an empty string.
            if (strPID.Length > 0)
            {
                // check for AGILIS UC2
                if (strPID.CompareTo(Utils.PID_AGILIS_UC2) == 0)
                {
                    return str_AGILIS_UC2;
                }
                // check for ESP301
                if (strPID.CompareTo(Utils.PID_ESP301) == 0)
                {
                    return str_ESP301;
                }
                // check for CONEX CC
                if (strPID.CompareTo(Utils.PID_CONEX_CC) == 0)
                {
                    return str_CONEX_CC;
                }
                // check for CONEX PP
                if (strPID.CompareTo(Utils.PID_CONEX_PP) == 0)
                {
                    return str_CONEX_PP;
                }
                // check for CONEX PSD
                if (strPID.CompareTo(Utils.PID_CONEX_PSD) == 0)
                {
                    return str_CONEX_PSD;
                }
                // check for CONEX IOD
                if (strPID.CompareTo(Utils.PID_CONEX_IOD) == 0)
                {
                    return str_CONEX_IOD;
                }
                // check for power meter
                if (strPID.CompareTo(Utils.PID_POWER_METER) == 0)
                {
                    return str_POWER_METER;
                }
                // check for CONEX AGP
                if (strPID.CompareTo(Utils.PID_CONEX_AGP) == 0)
                {
                    return str_CONEX_AGP;
                }
                return string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks if stage pid belongs to a CONEX stage
        /// </summary>
        /// <param name="strPID"></param>
        /// <returns>true if CONEX stage</returns>
        public static bool IsCONEX(string strPID)
        {
            // Only the CONEX PIDs count. The AGILIS, ESP301 and power meter PIDs return false.
            if (strPID.Length > 0)
            {
                // check for CONEX CC
                if (strPID.CompareTo(Utils.PID_CONEX_CC) == 0)
                {
                    return true;
                }
                // check for CONEX PP
                if (strPID.CompareTo(Utils.PID_CONEX_PP) == 0)
                {
                    return true;
                }
                // check for CONEX PSD
                if (strPID.CompareTo(Utils.PID_CONEX_PSD) == 0)
                {
                    return true;
                }
                // check for CONEX IOD
                if (strPID.CompareTo(Utils.PID_CONEX_IOD) == 0)
                {
                    return true;
                }
                // check for CONEX AGP
                if (strPID.CompareTo(Utils.PID_CONEX_AGP) == 0)
                {
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Scanns for specific process (comgateway 4.exe for instance)
        /// </summary>
        /// <param name="strProcessName">process to be checked, ** COMGATEWAY 4.EXE // COMGATEWAY.exe</param>
        /// <returns>false: no process with given name, true: there exist such process</returns>
        public static bool ScanProcess(string strProcessName)
        {
            bool bRetVal = false;
            try
            {
                // First create a ManagementScope object that connects to the local computer's WMI service
				ManagementScope theScope = new ManagementScope(@"\\localhost" + @"\root\cimv2");
                theScope.Connect();

                // Then specify a Select query to retrieve matching entries from the Win32_Process class
                string strEscapedName = (strProcessName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                ObjectQuery theQuery = new ObjectQuery("SELECT * FROM Win32_Process WHERE Name = '" + strEscapedName + "'");
                ManagementObjectSearcher theSearcher = new ManagementObjectSearcher(theScope, theQuery);
                ManagementObjectCollection theCollection = theSearcher.Get();

                //Finally, check whether any process was found
                if (theCollection.Count != 0)
                {
                    bRetVal = true;
                }
                theCollection.Dispose();
                theSearcher.Dispose();
            }
            catch
            {
            }
            return bRetVal;
        }

        /// <summary>
        /// Scans the I/O Ports for valid devices and adds them to the dictionary as found
        /// </summary>
        public static IInstrumentDiscovery[] ScanIOPorts(int iPortType, bool bPelrevanFilter)
        {
            ArrayList discoveryData = new ArrayList();
            try
            {
                IInstrumentDiscovery iid;   // temp instrument discovery object
                // First create a ManagementScope object that connects to the local computer's WMI service
                ManagementScope theScope = new ManagementScope(@"\\localhost" + @"\root\cimv2");
                theScope.Connect();

                // Then specify a Select query to retrieve all entries from the Win32_PnPEntity class
                ObjectQuery theQuery = new ObjectQuery("SELECT * FROM Win32_PNPEntity");
                ManagementObjectSearcher theSearcher = new ManagementObjectSearcher(theScope, theQuery);
                ManagementObjectCollection theCollection = theSearcher.Get();

                string DeviceID = string.Empty;
                string Name = string.Empty;
                string ClassGuid = string.Empty;
                string drivername = string.Empty;
                string comm = string.Empty;      // com port
                string instname = string.Empty;  // instrument name (device)
                string iserialnumber = string.Empty;
                bool pelrevanInstrument = false;
                bool USBInstrument = false;
                bool usbcom = false;
                bool vcpActive = false;

                //Finally, iterate through the management object collection and find instruments
                // find all pelrevan instruments with valid PID and USB driver
                foreach (ManagementObject theObject in theCollection)
                {
                    // get basic values of device
                    DeviceID = theObject["DeviceID"].ToString();
                    // an entity may have no name: it counts as an empty one
                    Name = Convert.ToString(theObject["Name"]);

                    // check if this is a pelrevan instrument
                    pelrevanInstrument = (DeviceID.Contains("VID_" + Utils.VID_PELREVAN));
                    // With the filter on, only devices whose DeviceID contains this library's
                    // vendor ID pass. With the filter off, every device is checked.
                    if ((bPelrevanFilter && pelrevanInstrument) || !bPelrevanFilter)
                    {
                        {
                            // check if it is USB driver
                            USBInstrument = (DeviceID.Contains("USB\\"));
                            usbcom = DeviceID.Contains("FTDIBUS\\");
                            vcpActive = Name.Contains("(COM");
                            comm = string.Empty;
                            instname = string.Empty;
                            string pid = string.Empty;
                            // For example, "FTDIBUS\VID_104D+PID_3002+XXXX\0000" is cut to start
                            // at "VID_", then the PID is the four characters after "PID_", and
                            // DeviceID becomes the text from nine characters after "PID_". This
                            // assumes the usual "PID_xxxx+" layout; a shorter tail throws and ends
                            // the whole scan.
                            int bi = DeviceID.IndexOf("VID_", 0);	// Clean up the model number to only display letters/numbers
                            if (bi != -1)
                            {
                                DeviceID = DeviceID.Substring(bi);
                                // The result of this call is discarded, so this line has no
                                // effect. It can still throw when the string is short.
                                DeviceID.Substring(bi + 4, 4);
                                bi = DeviceID.IndexOf("PID_", 0);
                                if (bi != -1)
                                {
                                    pid = DeviceID.Substring(bi + 4, 4);
                                    DeviceID = DeviceID.Substring(bi + 9);
                                }
                            }

                            // check whether pelrevan instrument has matching PID
                            if (Utils.IsCONEX(pid))
                            {
                                // both VCP (Virtual Com Port) and USB driver have to exist
                                comm = string.Empty;
                                if (vcpActive)
                                {
                                    bi = Name.IndexOf("(COM");
                                    if (bi >= 0)
                                    {
                                        // For example, "Device (COM7)" gives comm "COM7" and Name
                                        // "Device ".
                                        comm = Name.Substring(bi + 1);
                                        Name = Name.Remove(bi);

                                        bi = comm.IndexOf(")");
                                        if (bi >= 0)
                                        {
                                            comm = comm.Remove(bi);
                                        }
                                    }
                                }
                                instname = GetControllerTypeFromPID(pid);
                                if (instname.Length == 0)
                                {
                                    instname = Name;
                                }
                                // check if it has DriverName string and ComPort string
                                iserialnumber = string.Empty; // not implemented for VCP
                                string strPort = string.Empty;
                                switch (iPortType)
                                {
                                    // Port type 0 only accepts devices behind the FTDI bus driver.
                                    // Any other type leaves strPort empty, so nothing is listed.
                                    case 0: if (usbcom) 
                                        {
                                            strPort = comm; 
                                        } 
                                        break;
                                }

                                if (strPort.Length > 0)
                                {
                                    iid = new InstrumentDiscoveryData(strPort, "VCP", instname, strPort + ": " + instname + " (" + DeviceID + ")", DeviceID, "USB");
                                    discoveryData.Add(iid);
                                }
                            }
                        }
                    }
                }
                theCollection.Dispose();
                theSearcher.Dispose();
            }
            catch (Exception)
            {
            }

            // return found instruments
            IInstrumentDiscovery[] returnList = new IInstrumentDiscovery[discoveryData.Count];
            for (int i = 0; i < discoveryData.Count; i++)
            {
                returnList[i] = (IInstrumentDiscovery)discoveryData[i];
            }
            return returnList;
        }

        #region Path find methods
        /// <summary>
        /// get executable file path of client exe
        /// </summary>
        /// <returns>executable file path</returns>
        public static string GetEntryPath()
        { 
            System.Reflection.Assembly exe = Assembly.GetEntryAssembly();
            string path = exe.CodeBase;

            //get rid of file:///
            path = path.Remove(0, 8);
            path = path.Replace("/", "\\");
            
            return path;
        }

        /// <summary>
        /// get folder of of client exe
        /// </summary>
        /// <returns>folder that executable file resides</returns>
        public static string GetEntryFolder()
        {
            string path = GetEntryPath();

            int index = path.LastIndexOf('\\');
            path = path.Remove(index + 1);

            return path;
        }

        /// <summary>
        /// get executable file path of class library
        /// </summary>
        /// <returns>executable file path</returns>
        public static string GetExePath()
        {
            System.Reflection.Assembly exe = Assembly.GetExecutingAssembly();
            string path = exe.CodeBase;

            //get rid of file:///
            path = path.Remove(0, 8);
            path = path.Replace("/", "\\");
            
            return path;
        }

        /// <summary>
        /// get path of class library
        /// </summary>
        /// <returns>folder that executable file resides</returns>
        public static string GetExeFolder()
        {
            string path = GetExePath();

            int index = path.LastIndexOf('\\');
            path = path.Remove(index + 1);

            return path;
        }

        /// <summary>
        /// get path of parent folder of given folder path
        /// </summary>
        /// <param name="path">folder path</param>
        /// <returns>parent folder path</returns>
        public static string GetParentFolder(string path)
        {
            //delete the last backslash if exist
            int index = path.Length - 1;
            // An empty path throws here. After a trailing backslash is skipped, a path with only
            // one backslash gives the root, such as "C:\".
            if (path[index] == '\\')
            {
                index--;
            }

            // determine the next last backslash 
            index = path.LastIndexOf("\\", index);

            //retrieve parent folder path
            path = path.Remove(index + 1);

            return path;
        }
        #endregion
	}
}

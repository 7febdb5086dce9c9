using System;
using System.Collections;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Pelrevan.Communication.VCP
{
    /// <summary>
    /// Summary description for SerialCom.
    /// </summary>
    public class SerialCom
    {
        #region Constants

        /// <summary>
        /// No error
        /// </summary>
        public const int NO_ERROR = 0;
        /// <summary>
        /// Port is not open
        /// </summary>
        public const int ERR_PORT_NOT_OPENED = -100;
        /// <summary>
        /// The operation did not complete before the time-out period ended or No bytes were read
        /// </summary>
        public const int ERR_TIMEOUT = -101;
        /// <summary>
        /// Null reference is passed to a method that does not accept it as a valid argument
        /// </summary>
        public const int ERR_ARGUMENT_NULL = -102;

        private const string STR_TERMINATOR = "\r\n";

        /// <summary>
        /// Timeout value for communication write operations in milliseconds
        /// </summary>
        private const int TIMEOUT_W = 2000;
        /// <summary>
        /// Timeout value for communication read operations in milliseconds
        /// </summary>
        private const int TIMEOUT_R = 5000;

        // initial and maximum counts for semaphore
        private const int SEMAPHORE_INITIAL_COUNT = 0;
        private const int SEMAPHORE_MAXIMUM_COUNT = 1;

        #endregion Constants

        //default USB CDC speed is 921600
        public int BAUDRATE_VCP = 921600;
		private Semaphore m_semVCP;
		private string m_strSerialPortName;
        /// <summary>
        /// semaphore of each port name, shared by all instances that open the port
        /// </summary>
        private static Hashtable m_PortSemaphores = new Hashtable();

        #region Communication Channel
        
        /// <summary>
	    /// default terminator for read and write
	    /// </summary>
        public string m_strTerminatorIN = STR_TERMINATOR;
	    public string m_strTerminatorOUT = STR_TERMINATOR;
	    
        /// <summary>
	    /// As long as this flag is false , ISComm->OnComm will continue reading
	    /// from the serial port.When we find the Bytes we are looking for this flag is set 
	    /// to TRUE by the ISComm handler.
	    /// </summary>
        public bool m_bReadingFlag;
	    /// <summary>
	    /// Flag to indicate to ISComm that we need to respond to terminator characters
	    /// received on the serial port
	    /// </summary>
        public bool m_bTerminatorFlag;
        
        public SerialPort m_COMM;
        #endregion Communication Channel

        /// <summary>
        /// frequency of time stamp in Hz
        /// </summary>
        private long m_frequency;
        /// <summary>
        /// Retrieves the current performance counter value
        /// </summary>
        /// <param name="lpPerformanceCount"></param>
        /// <returns></returns>
        [DllImport("kernel32", SetLastError=true)]
        public static extern bool QueryPerformanceCounter(out long lpPerformanceCount);
        /// <summary>
        /// Retrieves the frequency of the performance counter
        /// The frequency of the performance counter is fixed at system boot.
        /// It is the same for all processors.
        /// </summary>
        /// <param name="lpFrequency"></param>
        /// <returns></returns>
        [DllImport("kernel32", SetLastError=true)]
        public extern static bool QueryPerformanceFrequency(out long lpFrequency);

        public SerialCom()
		{
            // initialize members
            m_strSerialPortName = string.Empty;
            m_bReadingFlag = false;
            m_bTerminatorFlag = false;

            // call Win32 API to retrieve frequency of performance counter in ticks per second
            QueryPerformanceFrequency(out m_frequency);

            //create semapohore to be used in locking communication channels VCP
            m_semVCP = new Semaphore(SEMAPHORE_INITIAL_COUNT, SEMAPHORE_MAXIMUM_COUNT);
            // release the semaphore to make it signaled state
            if (m_semVCP != null)
            {
                // The semaphore is created empty and released once here, so it starts with one
                // free slot. Only one caller at a time can use the port, and a second Release
                // without a WaitOne throws SemaphoreFullException.
                m_semVCP.Release(1);
            }

        }

        /// <summary>
        /// Takes the semaphore of port strPortName, so that all instances using one shared
        /// SerialPort exclude each other
        /// </summary>
        /// <param name="strPortName"></param>
        private void UsePortSemaphore(string strPortName)
        {
            lock (m_PortSemaphores)
            {
                if (!m_PortSemaphores.ContainsKey(strPortName))
                {
                    m_PortSemaphores.Add(strPortName, new Semaphore(SEMAPHORE_MAXIMUM_COUNT, SEMAPHORE_MAXIMUM_COUNT));
                }
                m_semVCP = (Semaphore)m_PortSemaphores[strPortName];
            }
        }

        /// <summary>
        /// Opens windows serial port with name strPort
        /// </summary>
        /// <param name="strPortName"></param>
        /// <returns></returns>
        public int Open(string strPortName)
        {
            try
            {
				m_strSerialPortName = strPortName;
                UsePortSemaphore(strPortName);
                // The instance is shared per port name. If the port is already open, configuration
                // is skipped and the existing settings stay in force, including the baud rate of
                // whoever opened it first.
                m_COMM = Global_COM.GetSerialPortInstance(strPortName);
                if ((m_COMM != null) && (! m_COMM.IsOpen))
                {
                    // set basic configuration of serial port     
                    m_COMM.PortName = strPortName;
                    m_COMM.BaudRate = BAUDRATE_VCP;
                    m_COMM.DataBits = 8;
                    m_COMM.Parity = Parity.None;
                    m_COMM.StopBits = StopBits.One;
                    m_COMM.DtrEnable = false;
                    m_COMM.RtsEnable = true;
                    m_COMM.NewLine = STR_TERMINATOR;
                    m_COMM.WriteTimeout = TIMEOUT_W;
                    m_COMM.ReadTimeout = TIMEOUT_R;

                    //try open
                    m_COMM.Open();

                    // check whether opening was successful or not
                    if (! m_COMM.IsOpen)
                    {
                        // A failed open returns before the instance is registered or counted, so
                        // nothing is left to decrement.
                        return ERR_PORT_NOT_OPENED;
                    }
                }

                // if last submission to serial com list is succeeded
                if ((m_COMM != null) && (m_COMM.IsOpen))
                {
                    // add created SerialPort instance in global list
                    Global_COM.AddSerialPortInstance(strPortName, m_COMM);
                    // increment port counter of the port
                    Global_COM.IncrementPortCounter(strPortName);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // Every failure shows a message box and is then reported only as
                // ERR_PORT_NOT_OPENED, so the caller cannot tell the cause from the code.
                MessageBox.Show(e.Message);
                return ERR_PORT_NOT_OPENED;
            }
            catch (IOException e)
            {
                MessageBox.Show(e.Message);
                return ERR_PORT_NOT_OPENED;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return ERR_PORT_NOT_OPENED;
            }

            return NO_ERROR;
        }

        /// <summary>
        /// Opens windows serial port with name strPort, Baudrate
        /// </summary>
        /// <param name="strPortName"></param>
        /// <param name="ibaudrate"></param>
        /// <returns></returns>
        public int Open(string strPortName, int ibaudrate)
        {
            try
            {
                m_strSerialPortName = strPortName;
                UsePortSemaphore(strPortName);
                m_COMM = Global_COM.GetSerialPortInstance(strPortName);
                if ((m_COMM != null) && (!m_COMM.IsOpen))
                {
                    // set basic configuration of serial port     
                    m_COMM.PortName = strPortName;
                    m_COMM.BaudRate = ibaudrate;
                    m_COMM.DataBits = 8;
                    m_COMM.Parity = Parity.None;
                    m_COMM.StopBits = StopBits.One;
                    m_COMM.DtrEnable = false;
                    m_COMM.RtsEnable = true;
                    m_COMM.NewLine = STR_TERMINATOR;
                    m_COMM.WriteTimeout = TIMEOUT_W;
                    m_COMM.ReadTimeout = TIMEOUT_R;

                    //try opening
                    m_COMM.Open();

                    // check whether opening was successful or not
                    if (!m_COMM.IsOpen)
                    {
                        return ERR_PORT_NOT_OPENED;
                    }
                }

                // if last submission to serial com list is succeeded
                if ((m_COMM != null) && (m_COMM.IsOpen))
                {
                    // add created SerialPort instance in global list
                    Global_COM.AddSerialPortInstance(strPortName, m_COMM);
                    // increment port counter of the port
                    Global_COM.IncrementPortCounter(strPortName);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                MessageBox.Show(e.Message);
                return ERR_PORT_NOT_OPENED;
            }
            catch (IOException e)
            {
                MessageBox.Show(e.Message);
                return ERR_PORT_NOT_OPENED;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return ERR_PORT_NOT_OPENED;
            }

            return NO_ERROR;
        }

        /// <summary>
        /// Close port
        /// </summary>
        public void Close()
        {
            // Nothing happens unless the port is open, so a second Close does not decrement the
            // counter again.
            if ((m_COMM != null) && (m_COMM.IsOpen))
            {
                if (m_semVCP != null)
                {
                    // wait until access to serial port is allowed
                    m_semVCP.WaitOne();
                }

                // decrement port counter
                if (Global_COM.DecrementPortCounter(m_strSerialPortName) == 0)
                {
                    // remove port from global com list
                    Global_COM.RemoveSerialPortInstance(m_strSerialPortName);

                    // close serial port, once its last user closes it
                    m_COMM.Close();
                }

                if (m_semVCP != null)
                {
                    // release the semaphore
				    m_semVCP.Release();
                }
                // this instance no longer uses the port, which others may still have open
                m_COMM = null;
            }
        }
        /// <summary>
        /// Checks If com port is opeened
        /// </summary>
        /// <returns>opend status of com port</returns>
        public bool IsOpened()
        {
            bool bIsOpen = false;
            if (m_COMM != null)
            {
                bIsOpen = m_COMM.IsOpen;
            }
            return bIsOpen;
        }

        /// <summary>
        /// Writes a command on VCP
        /// </summary>
        /// <param name="strCommand"></param>
        /// <returns>Error Code</returns>
        public int SendCommand(string strCommand)
        {
            try
            {
                if ((m_COMM != null) && (m_COMM.IsOpen))
                {
                    if (m_semVCP != null)
                    {
                        // wait until access to serial port is allowed
                        if (!m_semVCP.WaitOne(TIMEOUT_W))
                        {
                            return ERR_TIMEOUT;
                        }
                        // this time out here is just a heuristic value
                        // because only one thread can access VCP at a time
                    }

                    // CODE ADDED FOR VCP DRIVER V4.16
                    // Manage write commands that do not have a terminator and cannot wait for read
                    m_COMM.NewLine = m_strTerminatorIN;
                    m_COMM.WriteLine(strCommand);

                    if (m_semVCP != null)
                    {
                        // release the semaphore
                        m_semVCP.Release();
                    }
                    return NO_ERROR;
                }
                else
                {
                    return ERR_PORT_NOT_OPENED;
                }
                
            }
            catch (TimeoutException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_TIMEOUT;
            }
            catch (InvalidOperationException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_PORT_NOT_OPENED;
            }
            catch (ArgumentNullException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_ARGUMENT_NULL;
            }
            catch (IOException e)
            {
                // the device went away or its driver failed: release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_PORT_NOT_OPENED;
            }
        }
        /// <summary>
        /// Reads response from VCP
        /// </summary>
        /// <param name="sbResponse"></param>
        /// <returns>Error Code</returns>
        public int ReadResponse(StringBuilder sbResponse)
        {
            try
            {
                int iErrorCode = ERR_PORT_NOT_OPENED;
                if ((m_COMM != null) && (m_COMM.IsOpen))
                {
                    //acces VCP via semaphore
                    if (m_semVCP != null)
                    {
                        // wait until access to serial port is allowed
                        if (!m_semVCP.WaitOne(TIMEOUT_R))
                        {
                            return ERR_TIMEOUT;
                        }
                        // this time out here is just a heuristic value
                        // because only one thread can access VCP at a time
                    }

                    // CODE ADDED FOR V4.16
                    // Manage the query time taken from VCP
                    int saveTimeOut = m_COMM.ReadTimeout;
                    iErrorCode = NO_ERROR;
                    // get response line by line
                    string strResponseLine = string.Empty;
                    // ReadLine stops at NewLine, so the read terminator is switched to
                    // m_strTerminatorOUT before reading.
                    m_COMM.NewLine = m_strTerminatorOUT;
                    long timeStampPre;
                    long timeStampPost;
                    char cEndOfMsg = '\0';
                    int iBytesToRead = 0;
                    int iLoopCnt = 0;
                    // timestamp at start of query
                    QueryPerformanceCounter(out timeStampPre);
                    do
                    {
                        // read response line from device
                        strResponseLine = m_COMM.ReadLine();
                        // NUL characters are replaced with spaces so that embedded zeros do not
                        // cut the text appended to the response.
                        strResponseLine = strResponseLine.Replace('\0', ' ');
                        if (strResponseLine.Length > 0)
                        {
                            iLoopCnt++;
                            // append response line
                            sbResponse.AppendLine(strResponseLine);

                            // timestamp at end of line for for duration of read line
                            QueryPerformanceCounter(out timeStampPre);
                        }

                        // check whether any bytes remain in buffer
                        iBytesToRead = m_COMM.BytesToRead;
                        // After the second non-empty line, an empty buffer gets one 50 ms grace
                        // period before the reply is treated as finished. A single-line reply ends
                        // at once.
                        if ((iBytesToRead == 0) && (iLoopCnt > 1))
                        {
                            Thread.Sleep(50);
                            iBytesToRead = m_COMM.BytesToRead;
                        }

                        //if bytes remained on the buffer is 1(binary)
                        if (iBytesToRead == 1)
                        {
                            cEndOfMsg = (char)m_COMM.ReadChar();
                            if (cEndOfMsg != '\0')
                            {
                                sbResponse.AppendFormat("{0}", cEndOfMsg);
                            }
                            Thread.Sleep(50);
                            iBytesToRead = m_COMM.BytesToRead;
                        }
                        // timestamp current moment
                        QueryPerformanceCounter(out timeStampPost);

                    } while ((iBytesToRead > 0)                                 	//still more data to read
                            //and time since last line greater than time-out
                            //i.e. time out will not interrupt a line in process
                            // but will insert a pause between lines
                            && ((timeStampPost - timeStampPre) * 1000f / m_frequency <= saveTimeOut));

                    if (m_semVCP != null)
                    {
                        // release the semaphore
                        m_semVCP.Release();
                    }
                }
                return iErrorCode;
            }
            catch (TimeoutException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_TIMEOUT;
            }
            catch (InvalidOperationException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_PORT_NOT_OPENED;
            }
            catch (ArgumentNullException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_ARGUMENT_NULL;
            }
            catch (IOException e)
            {
                // the device went away or its driver failed: release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_PORT_NOT_OPENED;
            }
        }
        /// <summary>
        /// Writes a command on VCP and reads response
        /// </summary>
        /// <param name="strCommand"></param>
        /// <param name="sbResponse"></param>
        /// <returns>Error Code</returns>
        public int SendAndWaitResponse(string strCommand, StringBuilder sbResponse)
        {
            try
            {
                int iErrorCode = ERR_PORT_NOT_OPENED;
                if ((m_COMM != null) && (m_COMM.IsOpen))
                {
                    if (m_semVCP != null)
                    {
                        // wait until access to serial port is allowed
                        if (!m_semVCP.WaitOne(7000))
                        {
                            return ERR_TIMEOUT;
                        }
                        // this time out here is just a heuristic value
                        // because only one thread can access VCP at a time
                    }

                    // CODE ADDED FOR V4.16
                    // Manage write commands that do not have a terminator and cannot wait for read
                    m_COMM.NewLine = m_strTerminatorIN;
                    m_COMM.WriteLine(strCommand);

                    // CODE ADDED FOR V4.16
                    // Manage the query time taken from VCP
                    int saveTimeOut = m_COMM.ReadTimeout;
                    iErrorCode = NO_ERROR;
                    // get response line by line
                    string sResponseLine = string.Empty;
                    m_COMM.NewLine = m_strTerminatorOUT;
                    long timeStampPre;
                    long timeStampPost;
                    char cEndOfMsg = '\0';
                    int iBytesToRead = 0;
                    int iLoopCnt = 0;
                    // timestamp at start of query
                    QueryPerformanceCounter(out timeStampPre);
                    do
                    {
                        // read response line from device
                        sResponseLine = m_COMM.ReadLine();
                        sResponseLine = sResponseLine.Replace('\0', ' ');
                        if (sResponseLine.Length > 0)
                        {
                            iLoopCnt++;
                            // append response line
                            sbResponse.AppendLine(sResponseLine);
                            // timestamp at end of line for for duration of read line
                            QueryPerformanceCounter(out timeStampPre);
                        }

                        // check whether any bytes remain in buffer
                        iBytesToRead = m_COMM.BytesToRead;

                        if ((iBytesToRead == 0) && (iLoopCnt > 1))
                        {
                            Thread.Sleep(50);
                            iBytesToRead = m_COMM.BytesToRead;
                        }

                        //allow read of residue EOM for binary and fastupdate command
                        if (iBytesToRead == 1)
                        {
                            cEndOfMsg = (char)m_COMM.ReadChar();
                            if (cEndOfMsg != '\0')
                            {
                                sbResponse.AppendFormat("{0}", cEndOfMsg);
                            }
                            Thread.Sleep(50);
                            iBytesToRead = m_COMM.BytesToRead;
                        }

                        // timestamp current moment
                        QueryPerformanceCounter(out timeStampPost);

                    } while ((iBytesToRead > 0)                   //still more data to read
                            //and time since last line greater than time-out
                            //i.e. time out will not interrupt a line in process
                            // but will insert a pause between lines
                            && ((timeStampPost - timeStampPre) * 1000f / m_frequency <= saveTimeOut));

                     if (m_semVCP != null)
                    {
                        // release the semaphore
                        m_semVCP.Release();
                    }
                }
                return iErrorCode;
            }
            catch (TimeoutException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_TIMEOUT;
            }
            catch (InvalidOperationException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_PORT_NOT_OPENED;
            }
            catch (ArgumentNullException e)
            {
                // release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_ARGUMENT_NULL;
            }
            catch (IOException e)
            {
                // the device went away or its driver failed: release the semaphore
                if (m_semVCP != null)
                {
                    m_semVCP.Release();
                }

                return ERR_PORT_NOT_OPENED;
            }
        }



        /// <summary>
        /// Reads instruments from COM
        /// </summary>
        /// <returns></returns>
        public static string[] GetSerialPorts()
        {
            // This lists every serial port name Windows reports, not only the instruments this
            // library recognises.
            return SerialPort.GetPortNames();
        }
    }
}

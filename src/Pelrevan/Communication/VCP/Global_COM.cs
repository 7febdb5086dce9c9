using System.Collections;
using System.IO.Ports;

namespace Pelrevan.Communication.VCP
{
	/// <summary>
	/// Summary description for Global_COM.
	/// </summary>
	public static class Global_COM
    {
        //--GLOBAL VARIABLES OF COM LIBRARY ============================

        /// <summary>
        /// holds global VCP serialportInstances : SerialPortInstances
        /// </summary>
        private static SortedList m_SerialPortList = new SortedList();
        /// <summary>
        /// holds counter of VCP serialportInstances for each port  
        /// can be negative if failed close
        /// mostly shall be submitted to not negative values
        /// </summary>
        private static SortedList m_SerialPortCounter = new SortedList();
        //==============================================================

        #region SerialPortList operations
        /// <summary>
        /// get serial port instance with name strSerialPortName
        /// </summary>
        /// <param name="strSerialPortName">name of serial port instance to be extracted from list</param>
        /// <returns></returns>
        public static SerialPort GetSerialPortInstance(string strSerialPortName)
        {
            // initialize instance to null
            SerialPort serialinstance = null;
            // check if port with same name exists in list, if then return that port
            if ((m_SerialPortList != null) && (m_SerialPortList.ContainsKey(strSerialPortName)))
            {
                // determine index of specified port
                int index = m_SerialPortList.IndexOfKey(strSerialPortName);
                if (index >= 0)
                {
                    serialinstance = (SerialPort)m_SerialPortList.GetByIndex(index);
                }
            }

            // if port with specified name was never opened, then create new serial port instance
            if (serialinstance == null)
            {
                // The new instance is not added to the list here. It is registered only after it
                // opens successfully.
                serialinstance = new SerialPort();
            }
            return serialinstance;
        }

        /// <summary>
        /// add serial port instance with name serial port instance
        /// </summary>
        /// <param name="strSerialPortName">name of serial port instance to be added to global list</param>
        /// <param name="COM">serial port instance to be added to global list</param>
        public static void AddSerialPortInstance(string strSerialPortName, SerialPort COM)
        {
            // check if port with same name exists in list, if not then add it to global list
            if ((m_SerialPortList != null) && ! m_SerialPortList.ContainsKey(strSerialPortName))
            {
                // The counter starts at 0 and IncrementPortCounter then raises it to 1. Adding is
                // skipped for a name that already exists, so reopening keeps the count.
                m_SerialPortList.Add(strSerialPortName, COM);
                // reset port counter
                m_SerialPortCounter.Add(strSerialPortName, 0);
            }
        }

        /// <summary>
        /// remove serial port instance with name strSerialPortName from global list
        /// </summary>
        /// <param name="strSerialPortName">name of serial port instance to be removed from global list</param>
        public static void RemoveSerialPortInstance(string strSerialPortName)
        {
            // check if serial port instance with given name is in the list
            // if yes then remove it
            if ((m_SerialPortList != null) && (m_SerialPortList.ContainsKey(strSerialPortName)))
            {
                m_SerialPortList.Remove(strSerialPortName);
                // reset port counter
                m_SerialPortCounter.Remove(strSerialPortName);
            }
        }
        #endregion

        #region SerialPortList Counter operations
        /// <summary>
        /// Get port counter for serial port with geiven name
        /// 1 means that, only one VCP instance of the port exists
        /// 0 means that no VCP instance exists
        /// </summary>
        /// <param name="strSerialPortName">name of serial port instance</param>
        /// <returns>port counter</returns>
        public static int GetPortCounter(string strSerialPortName)
        {
            int iPortCounter = 0;
            if (m_SerialPortCounter != null)
            {
                // find index of port
                int pindex = m_SerialPortCounter.IndexOfKey(strSerialPortName);
                if (pindex >= 0)
                {
                    iPortCounter = (int)m_SerialPortCounter.GetByIndex(pindex);
                }
            }
            return iPortCounter;
        }

        /// <summary>
        /// Increments port counter for serial port with geiven name
        /// </summary>
        /// <param name="strSerialPortName">name of serial port instance</param>
        /// <returns>port counter</returns>
        public static int IncrementPortCounter(string strSerialPortName)
        {
            int iPortCounter = 0;
            if (m_SerialPortCounter != null)
            {
                // find index of port
                int pindex = m_SerialPortCounter.IndexOfKey(strSerialPortName);
                // An unknown port name leaves the counter unchanged and returns 0.
                if (pindex >= 0)
                {
                    // get current value and increment
                    iPortCounter = (int)m_SerialPortCounter.GetByIndex(pindex);
                    iPortCounter++;
                    // update port counter for the port
                    m_SerialPortCounter.SetByIndex(pindex, iPortCounter);
                }
            }
            return iPortCounter;
        }

        /// <summary>
        /// Decrement port counter for serial port with geiven name
        /// </summary>
        /// <param name="strSerialPortName">name of serial port instance</param>
        /// <returns>port counter</returns>
        public static int DecrementPortCounter(string strSerialPortName)
        {
            int iPortCounter = 0;
            if (m_SerialPortCounter != null)
            {
                // find index of port
                int pindex = m_SerialPortCounter.IndexOfKey(strSerialPortName);
                if (pindex >= 0)
                {
                    // get current value
                    iPortCounter = (int)m_SerialPortCounter.GetByIndex(pindex);
                    // decrement if possible
                    if (iPortCounter > 0)
                    {
                        iPortCounter--;
                        // update port counter for the port
                        m_SerialPortCounter.SetByIndex(pindex, iPortCounter);
                    }
                }
            }
            return iPortCounter;
        }
        #endregion
	}
}

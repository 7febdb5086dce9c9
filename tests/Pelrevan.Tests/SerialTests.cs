/*
 * Serial tests against a device.py process on a temporary port path; each test instance starts its
 * own DeviceStandIn and VCPWrap. The device answers a query such as 1VA? with the command letters
 * and the value last written for them, and a write gets no reply. The tests use this to tell
 * whether a command reached the device. They cover opening and sharing a port by name through
 * Global_COM's counter, attributes, turn-taking between users, timeouts and error codes.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pelrevan.Communication.VCP;
using Xunit;

namespace Pelrevan.Tests
{
    public class SerialTests : IDisposable
    {
        private readonly DeviceStandIn _device = new DeviceStandIn(DeviceStandIn.TemporaryPort());
        private readonly VCPWrap _wrap = new VCPWrap();

        /// <summary>
        /// The wrapper is closed before the device process is stopped.
        /// </summary>
        public void Dispose()
        {
            _wrap.Close();
            _device.Dispose();
        }

        /// <summary>
        /// Asserts that the query succeeded and returns the reply, line ending included.
        /// </summary>
        private string Query(VCPWrap wrap, string command)
        {
            StringBuilder reply = new StringBuilder();
            Assert.Equal(VCPWrap.NO_ERROR, wrap.Query(command, ref reply));
            return reply.ToString();
        }

        [Fact]
        public void GetInstrumentsListsTheSerialPorts()
        {
            // Picks the first free /dev/ttyUSB number from 40 to 89, so the link is named like a
            // USB serial device without clashing with an existing one.
            int n = Enumerable.Range(40, 50).First(i => !System.IO.File.Exists("/dev/ttyUSB" + i));
            using (DeviceStandIn usb = new DeviceStandIn("/dev/ttyUSB" + n))
            {
                Assert.Contains(usb.Port, VCPWrap.GetInstruments());
            }
        }

        [Fact]
        public void OpenConfiguresThePortAndSharesItPerName()
        {
            SerialCom com = new SerialCom();
            Assert.Equal(SerialCom.NO_ERROR, com.Open(_device.Port));
            // Without a baud rate, SerialCom.Open uses BAUDRATE_VCP.
            Assert.Equal(com.BAUDRATE_VCP, com.m_COMM.BaudRate);
            com.Close();

            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Open(_device.Port, 115200));
            Assert.True(_wrap.IsOpen());
            Assert.Equal(115200, _wrap.VCPComInstance.m_COMM.BaudRate);
            VCPWrap other = new VCPWrap();
            // A second wrapper opening the same port name gets the same port object and raises the
            // user count to 2. Its 921600 is ignored and the first opener's 115200 stays.
            Assert.Equal(VCPWrap.NO_ERROR, other.Open(_device.Port, 921600));
            Assert.Same(_wrap.VCPComInstance.m_COMM, other.VCPComInstance.m_COMM);
            Assert.Equal(2, Global_COM.GetPortCounter(_device.Port));
            Assert.Equal(115200, other.VCPComInstance.m_COMM.BaudRate);
        }

        [Fact]
        public void WriteThenReadGetsTheReply()
        {
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Open(_device.Port, 921600));
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Write("1VA12.5"));
            // Writes get no reply, so the single read after them returns only the answer to 1VA?,
            // ending in Environment.NewLine.
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Write("1VA?"));
            StringBuilder reply = new StringBuilder();
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Read(ref reply));
            Assert.Equal("1VA12.5" + Environment.NewLine, reply.ToString());
        }

        [Fact]
        public void QueryGetsEachCommandsOwnReply()
        {
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Open(_device.Port, 921600));
            _wrap.Write("1PA5.25");
            _wrap.Write("1VA0.4");
            // Each query gets the value written for its own command, not the other one.
            Assert.Equal("1PA5.25" + Environment.NewLine, Query(_wrap, "1PA?"));
            Assert.Equal("1VA0.4" + Environment.NewLine, Query(_wrap, "1VA?"));
        }

        [Fact]
        public void AttributesAreSetAndReadBack()
        {
            string value = null;
            // Attributes of a port that is not open are refused.
            Assert.Equal(ErrCodes.ERROR_CLIENT_ERROR, _wrap.SetAttribute(_device.Port, VCPWrap.TIMEOUT, "300"));
            Assert.Equal(ErrCodes.ERROR_CLIENT_ERROR, _wrap.GetAttribute(_device.Port, VCPWrap.BAUDRATE, ref value));

            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Open(_device.Port, 921600));
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.SetAttribute(_device.Port, VCPWrap.TIMEOUT, "300"));
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.GetAttribute(_device.Port, VCPWrap.TIMEOUT, ref value));
            Assert.Equal("300", value);
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.SetAttribute(_device.Port, VCPWrap.BAUDRATE, "115200"));
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.GetAttribute(_device.Port, VCPWrap.BAUDRATE, ref value));
            Assert.Equal("115200", value);
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.GetAttribute(_device.Port, VCPWrap.TERMINATOR_WRITE, ref value));
            // The write terminator defaults to carriage return plus line feed.
            Assert.Equal("\r\n", value);
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.SetAttribute(_device.Port, VCPWrap.TERMINATOR_READ, "\n"));
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.GetAttribute(_device.Port, VCPWrap.TERMINATOR_READ, ref value));
            Assert.Equal("\n", value);
            // The attribute name Parity is refused for both set and get.
            Assert.Equal(ErrCodes.ERROR_CLIENT_ERROR, _wrap.SetAttribute(_device.Port, "Parity", "None"));
            Assert.Equal(ErrCodes.ERROR_CLIENT_ERROR, _wrap.GetAttribute(_device.Port, "Parity", ref value));
        }

        [Fact]
        public void CloseReleasesThePortOnceItsLastUserCloses()
        {
            VCPWrap other = new VCPWrap();
            Assert.Equal(VCPWrap.NO_ERROR, other.Open(_device.Port, 921600));
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Open(_device.Port, 921600));
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Close());
            Assert.False(_wrap.IsOpen());
            // Closing a wrapper twice fails the second time. The port stays open for the other
            // user, whose count is now 1.
            Assert.Equal(ErrCodes.ERROR_CLIENT_ERROR, _wrap.Close());
            Assert.Equal(1, Global_COM.GetPortCounter(_device.Port));
            // No 1VA value was written in this test, so the reply has nothing after 1VA.
            Assert.Equal("1VA" + Environment.NewLine, Query(other, "1VA?"));

            Assert.Equal(VCPWrap.NO_ERROR, other.Close());
            Assert.False(other.IsOpen());
            Assert.Equal(0, Global_COM.GetPortCounter(_device.Port));
        }

        [Fact]
        public void UsersOfOnePortTakeTurns()
        {
            VCPWrap other = new VCPWrap();
            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Open(_device.Port, 921600));
            Assert.Equal(VCPWrap.NO_ERROR, other.Open(_device.Port, 921600));
            _wrap.SetAttribute(_device.Port, VCPWrap.TIMEOUT, "300");
            _wrap.Write("1PA5.25");
            _wrap.Write("1VA0.4");
            // Thirty queries from a task and thirty from this thread run at once on one port.
            // Every reply matching its own command shows that one user's write and read are not
            // split by the other's.
            Task<string[]> positions = Task.Run(() => Enumerable.Range(0, 30).Select(i => Query(_wrap, "1PA?")).ToArray());
            string[] velocities = Enumerable.Range(0, 30).Select(i => Query(other, "1VA?")).ToArray();

            Assert.All(positions.Result, reply => Assert.Equal("1PA5.25" + Environment.NewLine, reply));
            Assert.All(velocities, reply => Assert.Equal("1VA0.4" + Environment.NewLine, reply));
            // Dispose closes only _wrap, so the second user closes here.
            other.Close();
        }

        [Fact]
        public void ACallThatWaitsTooLongForThePortTimesOutWithoutUsingIt()
        {
            SerialCom com = new SerialCom();
            Assert.Equal(SerialCom.NO_ERROR, com.Open(_device.Port));
            // A long read timeout keeps the background ReadResponse waiting on the port.
            com.m_COMM.ReadTimeout = 3000;
            Task<int> read = Task.Run(() => com.ReadResponse(new StringBuilder()));
            Thread.Sleep(200);

            // Sent while the read still waits, SendCommand times out and the command never reaches
            // the device. The later 1VA? reply has no value, where a delivered 1VA1 would have
            // made it 1VA1.
            Assert.Equal(SerialCom.ERR_TIMEOUT, com.SendCommand("1VA1"));
            // The waiting read also times out, since nothing was sent that could produce a reply.
            Assert.Equal(SerialCom.ERR_TIMEOUT, read.Result);
            StringBuilder reply = new StringBuilder();
            Assert.Equal(SerialCom.NO_ERROR, com.SendAndWaitResponse("1VA?", reply));
            Assert.Equal("1VA" + Environment.NewLine, reply.ToString());
            com.Close();
        }

        [Fact]
        public void ReadingFromADeviceThatWentAwayFailsAndFreesThePort()
        {
            SerialCom com = new SerialCom();
            // A separate device is used so it can be stopped in the middle of the test.
            DeviceStandIn device = new DeviceStandIn(DeviceStandIn.TemporaryPort());
            Assert.Equal(SerialCom.NO_ERROR, com.Open(device.Port));
            device.Dispose();

            // After the device process has exited, a read reports ERR_PORT_NOT_OPENED, and after
            // Close the port counts as closed.
            Assert.Equal(SerialCom.ERR_PORT_NOT_OPENED, com.ReadResponse(new StringBuilder()));
            com.Close();
            Assert.False(com.IsOpened());
        }

        [Fact]
        public void ErrorsAreReportedByCode()
        {
            StringBuilder reply = new StringBuilder();
            // Before Open, every I/O call returns ERR_PORT_NOT_OPENED.
            Assert.Equal(VCPWrap.ERR_PORT_NOT_OPENED, _wrap.Write("1VA?"));
            Assert.Equal(VCPWrap.ERR_PORT_NOT_OPENED, _wrap.Read(ref reply));
            Assert.Equal(VCPWrap.ERR_PORT_NOT_OPENED, _wrap.Query("1VA?", ref reply));
            Assert.Equal("The specified port is not open", _wrap.GetErrorDescription(VCPWrap.ERR_PORT_NOT_OPENED));

            Assert.Equal(VCPWrap.NO_ERROR, _wrap.Open(_device.Port, 921600));
            _wrap.SetAttribute(_device.Port, VCPWrap.TIMEOUT, "300");
            // 1VA3 has no question mark, so it gets no reply and Query times out under the timeout
            // of 300 set above. The write itself still took effect, as the next query shows.
            Assert.Equal(VCPWrap.ERR_TIMEOUT, _wrap.Query("1VA3", ref reply));
            Assert.Equal("1VA3" + Environment.NewLine, Query(_wrap, "1VA?"));
        }
    }
}

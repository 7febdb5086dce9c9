/*
 * Command-line client that points the shared LogManager at a logs folder under the working
 * directory and prints the key of every discovered controller. It then opens the port of the first
 * controller and sends each argument in order, logging what goes out and any reply. It exits with
 * 1 when nothing is found, when the port fails to open or when any command fails, and with 0
 * otherwise. The finally block shuts the log manager down on every one of these returns.
 */
using System;
using System.IO;
using System.Text;
using Diagnostics.Logging.Applet;
using Pelrevan.CONEXCC;
using Pelrevan.Communication.VCP;

namespace Pelrevan.Example
{
	/// <summary>
	/// Discovers the controllers, opens the first one and sends it each command given as an
	/// argument: a query for one that ends in "?", a write for any other.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			LogManager logManager = LogManager.Instance;
			logManager.SetBaseProperty(FileLoggingMethod.LOG_FILE_PATH_PROPERTY, Path.Combine(Environment.CurrentDirectory, "logs") + Path.DirectorySeparatorChar);
			// Equipment-message level lets the EquipmentMessage entries written for each command
			// and reply reach the file.
			logManager.SetBaseProperty(LogManager.PROPERTY_LOGGING_LEVEL, Log.LOG_LEVEL_EQUIPMENT_MESSAGE.ToString());
			Log log = logManager.GetLog("Example");
			try
			{
				VCPWrap vcp = new VCPWrap();
				IInstrumentDiscovery[] instruments = vcp.Discover();
				foreach (IInstrumentDiscovery instrument in instruments)
				{
					Console.WriteLine(instrument.InstumentKey);
				}
				if (instruments.Length == 0)
				{
					Console.WriteLine("No instrument found.");
					return 1;
				}

				int error = vcp.Open(instruments[0].ComPort, vcp.VCPComInstance.BAUDRATE_VCP);
				if (error != VCPWrap.NO_ERROR)
				{
					Console.WriteLine(vcp.GetErrorDescription(error));
					return 1;
				}

				int exitCode = 0;
				foreach (string command in args)
				{
					string sent = ResourceConexCC.Info_start_CMD + command;
					Console.WriteLine(sent);
					log.EquipmentMessage(instruments[0].ComPort, sent, command);
					StringBuilder reply = new StringBuilder();
					// Commands ending in ResourceConexCC.QMark expect an answer and go through
					// Query. Any other command is a plain write, which leaves reply empty, so
					// nothing is printed for it.
					error = command.EndsWith(ResourceConexCC.QMark) ? vcp.Query(command, ref reply) : vcp.Write(command);
					if (error != VCPWrap.NO_ERROR)
					{
						Console.WriteLine(vcp.GetErrorDescription(error));
						exitCode = 1;
					}
					else if (reply.Length > 0)
					{
						// TrimEnd drops the line ending that replies carry; for example "1VA12.5"
						// followed by a newline prints as "1VA12.5".
						string text = ResourceConexCC.Info_end_CMD + reply.ToString().TrimEnd();
						Console.WriteLine(text);
						log.EquipmentMessage(instruments[0].ComPort, text, command);
					}
				}

				vcp.Close();
				return exitCode;
			}
			finally
			{
				logManager.Shutdown();
			}
		}
	}
}

/*
 * Declares the read-write string record that Discover returns for each found controller: port,
 * type, key, serial number, plugin and channel.
 */
namespace Pelrevan.Communication.VCP
{
	/// <summary>
	/// Summary description for IInstrumentDiscovery.
	/// </summary>
	public interface IInstrumentDiscovery
	{
		string PluginName
		{
			get;
			set;
		}

		string ComPort
		{
			get;
			set;
		}

		string InstumentType
		{
			get;
			set;
		}

		string InstumentKey
		{
			get;
			set;
		}

		string Serialnumber
		{
			get;
			set;
		}

		string CommunicationChannel
		{
			get;
			set;
		}
	}
}

/*
 * Holds integer client error codes: zero is no error, the busy code is the only positive one, and
 * the rest are negative.
 */
namespace Pelrevan.Communication.VCP
{
	/// <summary>
	/// Client ErrorCode Definition
	/// </summary>
	public class ErrCodes
	{
		public const int ERROR_NO_ERROR = 0;
		public const int ERROR_CLIENT_BUSY = 1;	
		public const int ERROR_CLIENT_ERROR = -1;
		public const int ERROR_CLIENT_UNKNOWN = -2;
		public const int ERROR_WRITING=-3;
		public const int ERROR_READING=-4;
		public const int ERROR_QUERY=-5;
	}
}

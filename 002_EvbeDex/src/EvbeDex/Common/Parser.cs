using System.Net;
using System.Net.Sockets;

namespace EvbeDex.Common
{
	public class Parser
	{
		/// <summary>
		/// True when the text is an IPv4 address
		/// </summary>
		public static bool VerifyIP(string text)
		{
			IPAddress address;
			return IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
		}
	}
}

using System.Net;
using System.Net.Sockets;

namespace EvbeDex.Common
{
	public class DnsLookup
	{
		/// <summary>
		/// The host's first IPv4 address, or "" when it can't be resolved
		/// </summary>
		public static string ResolveHostName(string hostName)
		{
			try
			{
				foreach (IPAddress address in Dns.GetHostAddresses(hostName))
					if (address.AddressFamily == AddressFamily.InterNetwork)
						return address.ToString();
			}
			catch (SocketException) { }
			return "";
		}
	}
}

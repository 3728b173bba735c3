using System.Collections;
using System.Collections.Generic;
using EvbeDex.Common.DNS;

namespace EvbeDex.DNS
{
	/// <summary>
	/// Looks up a name's TXT records
	/// </summary>
	public class TXTLookup
	{
		/// <summary>
		/// One string per TXT record, its character-strings joined; empty when there are none
		/// </summary>
		public static string[] Lookup(string name)
		{
			List<string> records = new List<string>();
			ArrayList found = new EvbeDex.Common.DNS.DNS().Lookup(name, (ushort)DNS_TYPE.DNS_TYPE_TEXT, 4096u);
			foreach (DNS_WRAPPER wrapper in found)
				if (wrapper.dnsType == (ushort)DNS_TYPE.DNS_TYPE_TEXT)
					records.Add(string.Concat(((DNS_TXT_DATA)wrapper.dnsData).Strings));
			return records.ToArray();
		}
	}
}

using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Collections;

namespace EvbeDex.Common.DNS 
{
	/// <summary>
	/// A class that will return the local environment Dns properties
	/// </summary>
	public class LocalEnvironment
	{
		private static string dnsName = "";

        /// <summary>
        /// An IP is NOT guaranteed to be correct under the following rules:
        ///   * The local host has none or multiple hostnames that are not in DNS
        ///   * The local host has none or multiple IP addresses
        ///   * There is no DNS reverse entry to a valid computer hostname for the IP address
        /// </summary>
        public static string DnsName
        {
            get
            {
                // The name is cached in a static field after the first non-empty result; an empty
                // string means nothing has been found yet, so lookups are retried on the next
                // call.
                if(dnsName.Length == 0)
                {
                    try
                    {
                        // The fully qualified name from the resolver is preferred over the bare
                        // machine name.
                        dnsName = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;
                    }
                    catch{}
                }
                // Falls back to the plain host name when resolution failed or returned nothing.
                if(dnsName.Length == 0)
                {
                    try
                    {
                        dnsName = System.Net.Dns.GetHostName();
                    }
                    catch{}
                }
                // This can still be empty if both attempts threw.
                return dnsName;
            }
        }
    }

	/// <summary>
	/// A class that will perform dns lookups based on Microsoft Windows NT/2000 DNS client
	/// Thanks to: http://support.microsoft.com/kb/830578
	/// </summary>
	public class DNS
	{
		[DllImport("dnsapi.dll", EntryPoint="DnsQuery_A")]
		private static extern uint DnsQuery([MarshalAs(UnmanagedType.LPStr)] string lpstrName, [MarshalAs(UnmanagedType.U2)] ushort wType, 
			[MarshalAs(UnmanagedType.U4)] uint fOptions, [MarshalAs(UnmanagedType.U4)] uint extra, ref IntPtr results, [MarshalAs(UnmanagedType.U4)] uint reserved);

		/// <summary>
		/// Performs dns lookup on the current domain
		/// </summary>
		/// <returns>An ArrayList of DNS_WRAPPER objects</returns>
		public ArrayList LookupAll(string strDomain)
		{
			// 4096u is passed as the query options for every convenience lookup; Lookup(string,
			// ushort, uint) lets the caller choose other options.
			return Lookup(ref strDomain, (ushort)DNS_TYPE.DNS_TYPE_ALL, 4096u);
		}
		

		public ArrayList LookupMX(string strDomain)
		{
			return Lookup(ref strDomain, (ushort)DNS_TYPE.DNS_TYPE_MX, 4096u);
		}

		public ArrayList LookupA(string strDomain)
		{
			return Lookup(ref strDomain, (ushort)DNS_TYPE.DNS_TYPE_A, 4096u);
		}

		/// <summary>
		/// The public overload forwards to the private ref version; strDomain is not reassigned
		/// there, so the caller's string is unchanged either way.
		/// </summary>
		public ArrayList Lookup(string strDomain, ushort dnstype, uint querytype)
		{
			return Lookup(ref strDomain, dnstype, querytype);
		}


		//*--------------------------------------------------------------------------
		/// <summary>
		///
		/// Performs dns lookup on the current domain
		/// </summary>
		/// <param name="strDomain">FQDN to lookup</param>
		/// <param name="dnstype">DNS protocol type to use for lookup.  Use the DNS_TYPE enumeration.</param>
		/// <param name="querytype">query type to use for lookup.  Use the DNS_QUERY_FLAGS enumeration.</param>
		/// <returns>An ArrayList of DNS_WRAPPER objects</returns>
		//*--------------------------------------------------------------------------
		private ArrayList Lookup(ref string strDomain, ushort dnstype, uint querytype)
		{
			DNS_RECORD rec;
			DNS_WRAPPER wrapper;

			IntPtr aRecords = IntPtr.Zero;
			IntPtr ptr;

			object Data = new object();

			ArrayList returnList = new ArrayList();

			try
			{
				// DnsQuery_A returns zero on success and writes the address of the first record of
				// an unmanaged linked list into aRecords; any other return leaves the result list
				// empty.
				if (DnsQuery(strDomain, dnstype, querytype, 0, ref aRecords, 0) == 0)
				{
					ptr = aRecords;
					// The loop runs at least once, which holds because a successful query yields
					// at least one record.
					do
					{
						// Only the fixed header is copied here; pNext links to the next record and
						// is followed until it is zero.
						rec = (DNS_RECORD)Marshal.PtrToStructure(ptr, typeof(DNS_RECORD));
						// Data is overwritten on every record, and becomes null for a type not
						// handled in GetData, so each wrapper gets only its own record's data.
						GetData(ptr.ToInt64(), ref rec, ref Data);

						wrapper = new DNS_WRAPPER();
						wrapper.dnsType = rec.wType;
						wrapper.dnsData = Data;

						returnList.Add(wrapper);
						ptr = rec.pNext;
					}
					while (ptr.ToInt64() != 0);
				}
			}
			catch { }
			return returnList;
		}

		//*--------------------------------------------------------------------------
		/// <summary>
		/// Gets the Dns structures for middle-ground protocols
		/// Known Types:
		///		DNS_TYPE_MINFO
		///		DNS_TYPE_MR
		///		DNS_TYPE_WKS
		///		DNS_TYPE_NB
		///		DNS_TYPE_NBSTAT
		/// </summary>
		/// <param name="ptr">IntPtr to the dns record</param>
		/// <param name="dnsrec">DNS_RECORD object for the Dns Record</param>
		/// <param name="Data">Data by reference to store the information that was requested</param>
		//*--------------------------------------------------------------------------
		private void GetData(long ptr, ref DNS_RECORD dnsrec, ref object Data)
		{
			// The type-specific data sits directly after the fixed DNS_RECORD header, so the data
			// pointer is the record address plus the marshalled header size.
			ptr += Marshal.SizeOf(dnsrec);

			// Several record types share one layout, so each group below is marshalled into the
			// same data structure.
			switch ((DNS_TYPE) dnsrec.wType)
			{	
				case DNS_TYPE.DNS_TYPE_A:
					Data = (DNS_A_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_A_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_CNAME:
				case DNS_TYPE.DNS_TYPE_NS:
				case DNS_TYPE.DNS_TYPE_MB:
				case DNS_TYPE.DNS_TYPE_MD:
				case DNS_TYPE.DNS_TYPE_MF:
				case DNS_TYPE.DNS_TYPE_MG:
				case DNS_TYPE.DNS_TYPE_MR:
				case DNS_TYPE.DNS_TYPE_PTR:
					Data = (DNS_PTR_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_PTR_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_HINFO:
				case DNS_TYPE.DNS_TYPE_ISDN:
				case DNS_TYPE.DNS_TYPE_X25:
					Data = (DNS_TXT_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_TXT_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_MINFO: 
				case DNS_TYPE.DNS_TYPE_RP:
					Data = (DNS_MINFO_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_MINFO_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_MX:
				case DNS_TYPE.DNS_TYPE_AFSDB:
				case DNS_TYPE.DNS_TYPE_RT:
					Data = (DNS_MX_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_MX_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_NULL:
					Data = (DNS_NULL_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_NULL_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_SOA:
					Data = (DNS_SOA_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_SOA_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_WKS:
					Data = (DNS_WKS_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_WKS_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_AAAA:
					Data = (DNS_AAAA_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_AAAA_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_ATMA:
					Data = (DNS_ATMA_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_ATMA_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_WINSR:
					Data = (DNS_WINSR_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_WINSR_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_SRV:
					Data = (DNS_SRV_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_SRV_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_TKEY:
					Data = (DNS_TKEY_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_TKEY_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_TSIG:
					Data = (DNS_TSIG_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_TSIG_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_WINS:
					Data = (DNS_WINS_DATA)Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_WINS_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_LOC:
					Data = (DNS_LOC_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_LOC_DATA));
					break;

				case DNS_TYPE.DNS_TYPE_TEXT:
				case DNS_TYPE.DNS_TYPE_NSAP:
				case DNS_TYPE.DNS_TYPE_NSAPPTR:
				case DNS_TYPE.DNS_TYPE_SIG:
				case DNS_TYPE.DNS_TYPE_KEY:
				case DNS_TYPE.DNS_TYPE_PX:
				case DNS_TYPE.DNS_TYPE_GPOS:
				case DNS_TYPE.DNS_TYPE_NXT:
				case DNS_TYPE.DNS_TYPE_IXFR:
				case DNS_TYPE.DNS_TYPE_AXFR:
				case DNS_TYPE.DNS_TYPE_MAILB:
				case DNS_TYPE.DNS_TYPE_MAILA:
					Data = (DNS_TXT_DATA) Marshal.PtrToStructure((IntPtr)ptr, typeof(DNS_TXT_DATA));
					break;

				// Types without a known layout yield null data, but the record is still added with
				// its type.
				default:
					Data = null;
					break;
			}
		}

		//*--------------------------------------------------------------------------
		/// <summary>
		/// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dns/overview/dns_constants.asp
		/// </summary>
		//*--------------------------------------------------------------------------
		private struct DNS_RECORD
		{
			public IntPtr pNext;
			/// <summary>
			/// Fields must stay in this order and with these sizes, because the header is read
			/// straight from unmanaged memory and its size also sets where the data begins.
			/// </summary>
			public string pName;
			//Normally, wType is IntPtr, but that forces us to use ptrToStructure.  This way would be the purest form (see DNS_TYPE_* constants)
			//but it is so much easier to do a switch statement via int.
			[MarshalAs(UnmanagedType.U2)]
			public ushort wType;
			[MarshalAs(UnmanagedType.U2)]
			public ushort wDataLength;

			public DNS_RECORD_FLAGS flags;

			[MarshalAs(UnmanagedType.U4)]
			public uint dwTtl;
            
			[MarshalAs(UnmanagedType.U4)]
			public uint dwReserved;

			/// <summary>
			/// DW and S overlay the same four bytes at offset zero, giving two views of one 32-bit
			/// flags value.
			/// </summary>
			[StructLayout(LayoutKind.Explicit)]
			public struct DNS_RECORD_FLAGS
			{
				[FieldOffset(0)]
				[MarshalAs(UnmanagedType.U4)]
				public uint DW;

				[FieldOffset(0)]
				[MarshalAs(UnmanagedType.U4)]
				public uint S;
			}

		}
	}
}

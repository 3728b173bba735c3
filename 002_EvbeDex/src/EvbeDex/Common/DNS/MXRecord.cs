using System;
using System.Net;
using System.Collections;

namespace EvbeDex.Common.DNS
{
	/// <summary>
	/// MX Records are used to determine where mail for a certain domain should be sent
	/// </summary>
    public class MXRecord : IComparable
	{
		public int preference = -1;	// Preference of record
		public string exchange = "";	// Domain of record
        /// <summary>
        /// Setting IP replaces IPs with that single address.
        /// </summary>
        private string ip = "";	// DEPRECATED IPAddress of Domain, use the IPs property instead
        private string[] ipArr;	// Array of IPs for mail exchanger
		
		/// <summary>
		/// Empty constructor
		/// </summary>
		public MXRecord()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="exchange">Domain of record</param>
		/// <param name="preference">Preference of record</param>
		public MXRecord(string exchange, int preference)
		{
			this.exchange = exchange;
			this.preference = preference;
		}

		/// <summary>
		/// IPAddress of Domain, use the IPs property instead
		/// </summary>
		public string IP
		{
			get
			{
				// A failed lookup leaves ip empty, so the lookup runs again on the next read. Only
				// the first address is kept.
				if(ip.Length == 0)
				{
					try
					{
						IPHostEntry resolve = Dns.GetHostEntry(exchange);
						if (resolve.AddressList.Length > 0)
						{
							ip = resolve.AddressList[0].ToString();
                        }
					}
					catch
					{}
				}

                return ip;
			}
			set
			{
                ip = value;
                ipArr = new string[] { ip };
			}

		}

        /// <summary>
        /// Returns an array of IPs for the mail exchanger
        /// </summary>
        public string[] IPs
        {
            get
            {
                // The result is cached even when empty, so a failed lookup is never retried. It
                // also fills ip if that is still empty.
                if (ipArr == null)
                {
                    ArrayList ipAddrStr = new ArrayList();
                    try
                    {
                        IPHostEntry resolve = Dns.GetHostEntry(exchange);
                        foreach (IPAddress ipAddr in resolve.AddressList)
                            ipAddrStr.Add(ipAddr.ToString());
                    }
                    catch
                    { }

                    ipArr = (string[])ipAddrStr.ToArray(typeof(string));

                    if (ip.Length == 0 && ipArr.Length > 0)
                        ip = ipArr[0];
                }
                return ipArr;
            }
        }
	
		/// <summary>
		/// toString method designed for debugging
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return "Preference : "+preference+" Exchange : "+exchange;
		}

        /// <summary>
        /// Lower preference sorts first. A non-MXRecord argument throws InvalidCastException.
        /// </summary>
        public int CompareTo(object obj)
        {
            MXRecord mxObj = (MXRecord)obj;
            return preference - mxObj.preference;
        }
	}
}

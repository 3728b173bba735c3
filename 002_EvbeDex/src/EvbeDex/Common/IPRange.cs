using System;

namespace EvbeDex.Common
{
    [Serializable()]
    public class IPRange
    {
        /// <summary>
        /// Octets are kept as parsed ints; no 0..255 range check is made, so any value
        /// Convert.ToInt32 accepts, including negatives, is stored.
        /// </summary>
        int[] ipLowArr = new int[4];
        public string ipLow = "";

        int[] ipHighArr = new int[4];
        public string ipHigh = "";

        /// <summary>
        /// Instantiates an IPRange from a low IP address and a high IP address
        /// </summary>
        /// <param name="ipLow">The low IP address</param>
        /// <param name="ipHigh">The high IP address</param>
        public IPRange(string ipLow, string ipHigh)
        {
            this.ipLow = ipLow;
            this.ipHigh = ipHigh;

            string[] arrLow = ipLow.Split(new char[] { '.' });
            string[] arrHigh = ipHigh.Split(new char[] { '.' });
            // A missing or extra part throws before any octet is parsed, so the arrays are only
            // filled for four-part addresses.
            if (arrLow.Length != 4 || arrHigh.Length != 4)
                throw new Exception("Invalid ip address");

            try
            {
                for (int iCurrent = 0; iCurrent < 4; iCurrent++)
                {
                    ipLowArr[iCurrent] = Convert.ToInt32(arrLow[iCurrent]);
                    ipHighArr[iCurrent] = Convert.ToInt32(arrHigh[iCurrent]);
                }
            }
            catch
            {
                throw new Exception("Invalid ip address");
            }
        }

        /// <summary>
        /// Returns a string representation of this IP range, i.e. "127.0.0.0 to 127.255.255.255"
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            return ipLow + " to " + ipHigh;
        }

        /// <summary>
        /// Checks an IP address string to see if it falls inside of this IP range
        /// </summary>
        /// <param name="ip">The IP address</param>
        /// <returns>Whether the IP address falls inside the IP range</returns>
        public bool CheckIP(string ip)
        {
            string[] arrIpString = ip.Split(new char[] { '.' });
            int[] arrIpInt = new int[4];
            // Malformed input yields false rather than throwing, unlike the constructor.
            if (arrIpString.Length != 4)
                return false;

            try
            {
                for (int iCurrent = 0; iCurrent < 4; iCurrent++)
                    arrIpInt[iCurrent] = Convert.ToInt32(arrIpString[iCurrent]);
            }
            catch
            {
                return false;
            }

            return CheckIP(arrIpInt);
        }

        /// <summary>
        /// Checks an array of integers containing an IP address to see if it falls inside of this IP range
        /// </summary>
        /// <param name="ipCheckArr">The array of ip address integers to check</param>
        /// <returns>Whether the IP address falls inside the IP range</returns>
        public bool CheckIP(int[] ipCheckArr)
        {
            if (ipCheckArr.Length != 4)
                return false;

            long lowTemp = (long)(ipLowArr[0]);
            long highTemp = (long)(ipHighArr[0]);
            long ipTemp = (long)(ipCheckArr[0]);
            for (int i = 1; i < 4; i++)
            {
                lowTemp *= 1000;
                lowTemp += (long)(ipLowArr[i]);

                highTemp *= 1000;
                highTemp += (long)(ipHighArr[i]);

                ipTemp *= 1000;
                ipTemp += (long)(ipCheckArr[i]);
            }

            if (ipTemp >= lowTemp && ipTemp <= highTemp)
                return true;
            return false;
        }
    }
}

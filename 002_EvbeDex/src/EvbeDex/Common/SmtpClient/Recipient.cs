/*
 * Holds one mail recipient as a trimmed, lower-cased address plus a result object, and compares
 * recipients by domain so that sorting a list of them groups them by domain.
 */
using System;

namespace EvbeDex.Common.SmtpClient
{
    public class Recipient : IComparable
    {
        public string address;
        public string Domain {
            get {
                // An empty string means the domain has not been computed yet, so an empty address
                // is stripped again on every read.
                if(domain.Length == 0)
                {
                    domain = StripDomain(address);
                }
                return domain;
            }
        }

        public SmtpRecipientResult result = new SmtpRecipientResult();

        private string domain = "";

        public Recipient(string address)
        {
            this.address = address.Trim().ToLower();
        }

		/// <summary>
		/// Returns the address
		/// </summary>
		public override string ToString() {
			return address;
		}

        private static string StripDomain(string email)
        {
            int pos = email.LastIndexOf('@');
            if (pos != -1)
            {
                return email.Substring(pos + 1);
            }

            return email;
        }

        public int CompareTo(object obj)
        {
            // The cast throws if obj is not a Recipient.
            return Domain.CompareTo(((Recipient)obj).Domain);
        }
    }
}

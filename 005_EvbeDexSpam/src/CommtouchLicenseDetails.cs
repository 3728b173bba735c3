/*
 * Holds a product's license key, name, version and granted capabilities, and builds the license
 * string for the Commtouch engine from them. CommtouchLicenseKey picks its id prefix by exact
 * equality with one of three capability values, while HasCapability tests bit flags, so a value
 * that passes HasCapability can still make CommtouchLicenseKey throw.
 */
#region

using System;

#endregion

namespace EvbeDex.Spam
{
    [Serializable]
    public sealed class CommtouchLicenseDetails
    {
		public string ResolverAddress { get { return "resolver%d.mailvendor.example"; } }
		public CommtouchCapability Capabilities { get; private set; }

        readonly string productLicenseKey;
        readonly string productVersion;
        readonly string productName;

        public CommtouchLicenseDetails(string productLicenseKey, string productVersion, string productName, CommtouchCapability capabilities)
        {
            this.productLicenseKey = productLicenseKey;
            this.productVersion = productVersion;
            this.productName = productName;
            Capabilities = capabilities;
        }

        /// <summary>
        /// Formats prefix:key:name-version; for example key K, name N and version 1 give
        /// "&lt;prefix&gt;:K:N-1".
        /// </summary>
        public string CommtouchLicenseKey
        {
            get
            {
				if (Capabilities == CommtouchCapability.All)
					return String.Format("{0}:{1}:{2}-{3}", "YOUR_LICENSE_ID_ALL", productLicenseKey, productName, productVersion);
				if (Capabilities == CommtouchCapability.AntiSpam)
					return String.Format("{0}:{1}:{2}-{3}", "YOUR_LICENSE_ID_ANTISPAM", productLicenseKey, productName, productVersion);
				if (Capabilities == CommtouchCapability.AntiVirus)
					return String.Format("{0}:{1}:{2}-{3}", "YOUR_LICENSE_ID_ANTIVIRUS", productLicenseKey, productName, productVersion);

				throw new ArgumentException("Invalid capabilities");
            }
        }

		public bool HasCapability(CommtouchCapability capability)
		{
			// True only when every bit of the requested value is set in Capabilities; a request
			// for zero is always true.
			return (Capabilities & capability) == capability;
		}
    }
}

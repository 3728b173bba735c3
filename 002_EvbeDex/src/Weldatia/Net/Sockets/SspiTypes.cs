using System;
using System.Runtime.InteropServices;

namespace Weldatia.Net.Sockets
{
	/// <summary>SCHANNEL_CRED, with the Windows layout</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SChannelCred
	{
		public int dwVersion;
		public int cCreds;
		public IntPtr certContextArray;
		public IntPtr hRootStore;
		public int cMappers;
		public IntPtr aphMappers;
		public int cSupportedAlgs;
		public IntPtr palgSupportedAlgs;
		public int grbitEnabledProtocols;
		public int dwMinimumCipherStrength;
		public int dwMaximumCipherStrength;
		public int dwSessionLifespan;
		public int dwFlags;
		public int dwCredFormat;

		public SChannelCred(int version) : this()
		{
			dwVersion = version;
		}
	}

	internal enum SecurityPackageCredentialsUsage
	{
		SECPKG_CRED_INBOUND = 1,
		SECPKG_CRED_OUTBOUND = 2,
		SECPKG_CRED_BOTH = 3
	}

	/// <summary>SECBUFFER_* buffer types</summary>
	internal enum SecurityBufferTypes
	{
		Empty = 0,
		Data = 1,
		Token = 2,
		Extra = 5,
		Trailer = 6,
		Header = 7
	}

	/// <summary>
	/// A certificate store opened through crypt32: CertOpenStore and CertFindCertificateInStore
	/// </summary>
	internal class CertStore
	{
		private const int CERT_STORE_PROV_SYSTEM_W = 10;
		private const int CERT_FIND_SUBJECT_STR_W = 0x00080007;
		private IntPtr m_Store;

		[DllImport("crypt32.dll", EntryPoint = "CertOpenStore", CharSet = CharSet.Unicode)]
		private static extern IntPtr CertOpenStore(IntPtr storeProvider, int encodingType, IntPtr cryptProv, int flags, string para);

		[DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Unicode)]
		private static extern IntPtr CertFindCertificateInStore(IntPtr certStore, int encodingType, int findFlags, int findType, string findPara, IntPtr prevCertContext);

		/// <summary>Opens the named system store; false when there is none</summary>
		public bool OpenStore(string storeName, SecureSocket.CertificateStoreFlags flags)
		{
			m_Store = CertOpenStore(new IntPtr(CERT_STORE_PROV_SYSTEM_W), 0, IntPtr.Zero, (int)flags, storeName);
			return m_Store != IntPtr.Zero;
		}

		/// <summary>The first certificate whose subject holds the name, or IntPtr.Zero</summary>
		public IntPtr CertFindCertificateInStore(SecureSocket.CertificateEncodingTypes encoding, string name)
		{
			return CertFindCertificateInStore(m_Store, (int)encoding, 0, CERT_FIND_SUBJECT_STR_W, name, IntPtr.Zero);
		}
	}

	/// <summary>Reads the reply lines of one command from a socket</summary>
	internal class ResponseReader
	{
		private readonly Socket m_Socket;

		internal ResponseReader(Socket socket)
		{
			m_Socket = socket;
		}

		/// <summary>
		/// The lines up to the last one of the reply: three digits not followed by '-'
		/// </summary>
		internal Array ReadResponse()
		{
			System.Collections.ArrayList lines = new System.Collections.ArrayList();
			LineBuffer buffer = new LineBuffer();
			byte[] received = new byte[512];
			int count;
			while ((count = m_Socket.Receive(received, received.Length, System.Net.Sockets.SocketFlags.None)) > 0)
			{
				buffer.Write(System.Text.Encoding.ASCII.GetString(received, 0, count));
				string line;
				while ((line = buffer.ReadLine()) != null)
				{
					lines.Add(line);
					if (line.Length >= 3 && (line.Length == 3 || line[3] != '-') && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]))
						return lines.ToArray();
				}
			}
			return lines.ToArray();
		}
	}
}

/*
 * Declares managed mirrors of the Windows DNS API record data, so a lookup can hand back each
 * answer as a DNS_WRAPPER that pairs the numeric record type with one of the DNS_*_DATA structs.
 * The structs rely on C#'s default sequential layout. Their string fields marshal as pointers to
 * ANSI text, which is the default for struct fields with no CharSet. DNS_TXT_DATA adds a Strings
 * property that turns its pointer array into managed strings.
 */
using System;
using System.Runtime.InteropServices;

namespace EvbeDex.Common.DNS
{
	/// <summary>
	/// Record types, with the numbers the DNS protocol gives them
	/// </summary>
	public enum DNS_TYPE : ushort
	{
		DNS_TYPE_A = 1, DNS_TYPE_NS = 2, DNS_TYPE_MD = 3, DNS_TYPE_MF = 4, DNS_TYPE_CNAME = 5,
		DNS_TYPE_SOA = 6, DNS_TYPE_MB = 7, DNS_TYPE_MG = 8, DNS_TYPE_MR = 9, DNS_TYPE_NULL = 10,
		DNS_TYPE_WKS = 11, DNS_TYPE_PTR = 12, DNS_TYPE_HINFO = 13, DNS_TYPE_MINFO = 14, DNS_TYPE_MX = 15,
		DNS_TYPE_TEXT = 16, DNS_TYPE_RP = 17, DNS_TYPE_AFSDB = 18, DNS_TYPE_X25 = 19, DNS_TYPE_ISDN = 20,
		DNS_TYPE_RT = 21, DNS_TYPE_NSAP = 22, DNS_TYPE_NSAPPTR = 23, DNS_TYPE_SIG = 24, DNS_TYPE_KEY = 25,
		DNS_TYPE_PX = 26, DNS_TYPE_GPOS = 27, DNS_TYPE_AAAA = 28, DNS_TYPE_LOC = 29, DNS_TYPE_NXT = 30,
		DNS_TYPE_SRV = 33, DNS_TYPE_ATMA = 34, DNS_TYPE_TKEY = 249, DNS_TYPE_TSIG = 250, DNS_TYPE_IXFR = 251,
		DNS_TYPE_AXFR = 252, DNS_TYPE_MAILB = 253, DNS_TYPE_MAILA = 254, DNS_TYPE_ALL = 255,
		/// <summary>
		/// These two are Windows-specific types whose numbers lie in the private-use range of
		/// record types.
		/// </summary>
		DNS_TYPE_WINS = 0xFF01, DNS_TYPE_WINSR = 0xFF02
	}

	/// <summary>
	/// One record of a lookup: its type and its DNS_*_DATA structure (null for other types)
	/// </summary>
	public struct DNS_WRAPPER
	{
		/// <summary>
		/// Holds the raw number, so a type missing from the enum still fits.
		/// </summary>
		public ushort dnsType;
		/// <summary>
		/// A boxed copy of the DNS_*_DATA struct that matches dnsType, so cast it by that type;
		/// expect null for types with no struct here.
		/// </summary>
		public object dnsData;
	}

	// The data structures below have the layouts of the Windows DNS API's DNS_*_DATA.
	public struct DNS_A_DATA { public uint IpAddress; }
	public struct DNS_PTR_DATA { public string pNameHost; }
	public struct DNS_MINFO_DATA { public string pNameMailbox; public string pNameErrorsMailbox; }
	/// <summary>
	/// Pad keeps the struct's size equal to the native one after the two 16-bit fields.
	/// </summary>
	public struct DNS_MX_DATA { public string pNameExchange; public ushort wPreference; public ushort Pad; }
	/// <summary>
	/// ByValArray with SizeConst = 1 marshals one element in place of the native variable-length
	/// tail, as in the WKS and WINS structs below; dwByteCount holds the record's length.
	/// </summary>
	public struct DNS_NULL_DATA { public uint dwByteCount; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public byte[] Data; }
	public struct DNS_SOA_DATA { public string pNamePrimaryServer; public string pNameAdministrator; public uint dwSerialNo; public uint dwRefresh; public uint dwRetry; public uint dwExpire; public uint dwDefaultTtl; }
	public struct DNS_WKS_DATA { public uint IpAddress; public byte chProtocol; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public byte[] BitMask; }
	public struct DNS_AAAA_DATA { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Ip6Address; }
	public struct DNS_ATMA_DATA { public byte AddressType; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] Address; }
	public struct DNS_WINSR_DATA { public uint dwMappingFlag; public uint dwLookupTimeout; public uint dwCacheTimeout; public string pNameResultDomain; }
	public struct DNS_SRV_DATA { public string pNameTarget; public ushort wPriority; public ushort wWeight; public ushort wPort; public ushort Pad; }
	/// <summary>
	/// The IntPtr fields point into native memory, with their lengths in wKeyLength and
	/// wOtherLength; bPacketPointers is a 4-byte Windows BOOL.
	/// </summary>
	public struct DNS_TKEY_DATA { public string pNameAlgorithm; public IntPtr pAlgorithmPacket; public IntPtr pKey; public IntPtr pOtherData; public uint dwCreateTime; public uint dwExpireTime; public ushort wMode; public ushort wError; public ushort wKeyLength; public ushort wOtherLength; public byte cAlgNameLength; public int bPacketPointers; }
	public struct DNS_TSIG_DATA { public string pNameAlgorithm; public IntPtr pAlgorithmPacket; public IntPtr pSignature; public IntPtr pOtherData; public long i64CreateTime; public ushort wFudge; public ushort wOriginalXid; public ushort wError; public ushort wSigLength; public ushort wOtherLength; public byte cAlgNameLength; public int bPacketPointers; }
	public struct DNS_WINS_DATA { public uint dwMappingFlag; public uint dwLookupTimeout; public uint dwCacheTimeout; public uint cWinsServerCount; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public uint[] WinsServers; }
	public struct DNS_LOC_DATA { public ushort wVersion; public ushort wSize; public ushort wHorPrec; public ushort wVerPrec; public uint dwLatitude; public uint dwLongitude; public uint dwAltitude; }

	/// <summary>
	/// TXT, HINFO and the like: dwStringCount strings. The array is declared with room for 32
	/// pointers, of which the first dwStringCount are used.
	/// </summary>
	public struct DNS_TXT_DATA
	{
		public uint dwStringCount;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public IntPtr[] pStringArray;

		/// <summary>
		/// The record's strings
		/// </summary>
		public string[] Strings
		{
			get
			{
				// Caps the count at the array's length, so a dwStringCount of 40 yields 32 strings
				// and one of 3 yields 3; each used slot is read as a null-terminated ANSI string.
				string[] strings = new string[Math.Min(dwStringCount, (uint)pStringArray.Length)];
				for (int i = 0; i < strings.Length; i++)
					strings[i] = Marshal.PtrToStringAnsi(pStringArray[i]);
				return strings;
			}
		}
	}
}

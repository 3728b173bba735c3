using System;

namespace Weldatia.Net {
	
	///<summary>Debug modes</summary>
	public enum DebugModes{ 

		/// <summary>No debugging to console</summary>	
		None = 0, 

		/// <summary>Write normal commands to the console</summary>	
		Normal = 1,
		
		/// <summary>Write verbose commands to the console</summary>	
		Verbose = 2} /* DebugModes */




	/// <summary>An interface for all proxy classes.</summary>
	/// <remarks>Proxy classes are used to make it possible to connect through a 
	/// firewall.</remarks>
	public interface IProxy {
		
				/// <summary>Get or set the proxy type.</summary>
		ProxyTypes ProxyType{ get; set; }

		/// <summary>Get or set the proxy EndPoint.</summary>
		System.Net.EndPoint ProxyEndPoint { get; set; }

		/// <summary>Get or set the proxy username. Set/Get the User Name (may also be called account name or logon name).</summary>
		/// <remarks>Needed for SOCKS5 proxies.</remarks>
		String ProxyLogonName { get; set; }

		/// <summary>Get or set the proxy password.</summary>
		/// <remarks>Needed for SOCKS5 proxies.</remarks>
		String ProxyLogonPassword { get; set; }
	} /* IProxy */



	/// <summary>An enum that holds the proxy variables.</summary>
	public enum ProxyTypes {
		
		/// <summary>No proxy</summary>		
		None, 

		/// <summary>SOCKS 4</summary>		
		Socks4, 

		/// <summary>SOCKS 5</summary>		
		Socks5, 

		/// <summary>User-provided proxy method.</summary>		
		User, 

		/// <summary>Proxy using the SITE command</summary>		
		Site, 

		/// <summary>Proxy+ style proxy</summary>		
		Proxy, 

		/// <summary>Proxy using the OPEN command</summary>		
		Open, 

		/// <summary>Pipe proxy</summary>		
		Pipe, 

		/// <summary>HTTP Tunnel</summary>		
		HttpTunnel
	} /* ProxyTypes */
} /* namespace Weldatia.Net */




namespace Weldatia.Net.Mime {
	using System;

	///<summary>Tokens used by the ParseRfc822 function</summary>
    [Weldatia.Net.DoNotObfuscate]
	internal enum TokenTypes : int 
	{
		//Character classes (7.1.2).
		Char		= 1,
		Alpha		= 2,
		Digit		= 3,
		Ctl			= 4,

		//Character (classes refinements)
		CR			= 5,
		LF			= 6,
		Space		= 7,
		HTab		= 8,
		Quote		= 9,
		
		CRLF		= 10, // (5+6)
		LwspChar	= 11,
		LinearWhiteSpace = 12, // {(CRLF+LwspChar) | LwspChar}
		Special		= 13,
		Delimiter	= 14,

		//Higher level tokens (7.1.3, alphabetical order).
		Text		= 15,
		Atom		= 16,
		Quoted_String = 17,
		QText		= 18,
		Domain_Literal = 19,
		DText		= 20,
		Comment		= 21,
		CText		= 22,
		QuotedPair	= 23,
		Phrase		= 24,
		Word		= 25,

		//Parser Errors 
		EOF					= -1, 
		/// <summary>
		/// All parser errors are negative and all tokens positive, so a value below zero means an
		/// error.
		/// </summary>
		UnmatchedQuote		= -2,
		UnmatchedBracket	= -3,
		UnmatchedParen		= -4,
		IllegalChar			= -5
	} /* enum TokenTypes : int  */
} /* namespace Weldatia.Net.Mime */




namespace Weldatia.Net.Sockets {
    using System;
	/// <summary>
	/// Each member is a distinct single bit, so members can be combined with | and tested with
	/// &amp;.
	/// </summary>
	internal enum ContextFlags
	{
		Delegate = 1,
		MutualAuth = 2,
		ReplayDetect = 4,
		SequenceDetect = 8,
		Confidentiality = 0x10,
		UseSessionKey = 0x20,
		PromptForCreds = 0x40,
		UseSuppliedCreds = 0x80,
		AllocateMemory = 0x100,
		UseDceStyle = 0x200,
		DataGram = 0x400,
		Connection = 0x800,
		CallLevel = 0x1000,
		ExtendedError = 0x4000,
		Stream = 0x8000,
		Integrity = 0x10000,
		Identify = 0x20000,
		NullSession = 0x40000
	} /* enum ContextFlags */
}




namespace Weldatia.Net.Sockets {
	using System;

	/// <summary>Dummy struct</summary>
	internal struct CryptoBlob {
		/// <summary>
		/// Field order sets the unmanaged layout: the byte count first, then the pointer to the
		/// bytes.
		/// </summary>
		private int cbData;
		private IntPtr pbData;
	} /* struct CryptoBlob */
} /* namespace Weldatia.Net.Sockets */




namespace Weldatia.Net.Sockets {
	using System;
	
	/// <summary>An endianness enum</summary>
	internal enum Endianness
	{

		/// <summary>Native return bytes</summary>
		Native = 0x10,

		/// <summary>Reverse return bytes</summary>
		Network = 0x00
	} /* enum Endianness */
} /* namespace Weldatia.Net.Sockets */

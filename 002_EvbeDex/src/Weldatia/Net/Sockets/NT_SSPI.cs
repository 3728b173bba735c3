/*
 * Declares the security.dll entry points and structures needed to run an SSPI session. They cover
 * acquiring credentials, building a security context over repeated InitializeSecurityContextW
 * calls, querying stream sizes or issuer lists, encrypting and decrypting messages, and freeing
 * buffers the package allocated. Handles are passed by reference as long, and the status codes
 * below are compared against the int that each function returns.
 */
using System;
using System.Runtime.InteropServices;

namespace Weldatia.Net.Sockets
{
    internal class NT_SSPI
	{
		internal const int SEC_E_OK = 0;
		/// <summary>
		/// Returned while the handshake still needs another round of tokens exchanged with the
		/// peer.
		/// </summary>
		internal const int SEC_I_CONTINUE_NEEDED = 0x00090312;
		/// <summary>
		/// Signals that the input buffer does not yet hold a whole message, so more bytes must be
		/// read before retrying.
		/// </summary>
		internal const int SEC_E_INCOMPLETE_MESSAGE = unchecked((int)0x80090318);
		internal const int ISC_RET_EXTENDED_ERROR = 0x00004000;

		#region NativeMethods
		
		// DLLImports

		[DllImport("security.dll", SetLastError=true,
		CharSet=CharSet.Unicode)]
		internal static extern int AcquireCredentialsHandle(
			[In,MarshalAs(UnmanagedType.LPWStr)]  string principal,
			[In,MarshalAs(UnmanagedType.LPWStr)]  string moduleName,
			[In] int    usage, 
			[In] int    logonID,
			[In] ref SChannelCred authdata,
			[In] int    keyCallback,
			[In] int    keyArgument,
			[In,Out] ref long    handle,
			[In,Out] ref long    timestamp
		);
	
		[DllImport("security.dll", SetLastError=true,
		CharSet=CharSet.Unicode)]
		internal static extern int InitializeSecurityContextW(
			[In] ref long credentialHandle,
			[In] ref long contextIn, 
			[In,MarshalAs(UnmanagedType.LPWStr)]  string targetName,
			[In] int    requirements,
			[In] int    reservedI,
			[In] int    endianness,
			[In] ref SecurityBufferDescriptor inputBuffer,    
			[In] int    reservedII,
			[In,Out] ref long    contextOut,
			[In,Out] ref SecurityBufferDescriptor outputBuffer,
			[In,Out] ref int attributes,      
			[In,Out] ref long    timestamp
			);
	
		/// <summary>
		/// Overload for the first handshake call: context and inputBuffer are plain ints, so zero
		/// can be passed when no context or input token exists yet.
		/// </summary>
		[DllImport("security.dll", SetLastError=true,
		CharSet=CharSet.Unicode)]
		internal static extern int InitializeSecurityContextW(
			[In] ref long credentialHandle,
			[In] int context, 
			[In,MarshalAs(UnmanagedType.LPWStr)]  string targetName,
			[In] int    requirements, 
			[In] int    reservedI,
			[In] int    endianness,
			[In] int  inputBuffer,
			[In] int    reservedII, 
			[In,Out] ref long    newContext,
			[In,Out] ref SecurityBufferDescriptor outputBuffer,
			[In,Out] ref int attributes, 
			[In,Out] ref long    timestamp
			);

		[DllImport("security.dll", SetLastError=true)]
		internal static extern int FreeContextBuffer( IntPtr contextBuffer );

		/// <summary>
		/// The struct that gets filled depends on ulAttribute, so the attribute code and the chosen
		/// overload must match.
		/// </summary>
		[DllImport("security.dll", SetLastError=true)]
		internal static extern int QueryContextAttributes(   
			[In] ref long ContextHandle, 
			[In] int ulAttribute, 
			[In] ref SecPkgContext_StreamSizes sizes);

		[DllImport("security.dll", SetLastError=true)]
		internal static extern int QueryContextAttributes(   
			[In] ref long ContextHandle, 
			[In] int ulAttribute,
			[In] ref SecPkgContext_IssuerListInfoEx IssuerListInfo
			);
		
		[DllImport("security.dll")]
		internal static extern int EncryptMessage([In] ref long contextHandle, 
		[In] int qualityOfProtection, 
		[In] ref SecurityBufferDescriptor input, 
		[In] int sequenceNumber);

		[DllImport("security.dll")]
		internal static extern int DecryptMessage([In] ref long contextHandle, 
		[In] ref SecurityBufferDescriptor buffer, 
		[In] int sequenceNumber, 	
		[In] int qualityOfProtection 
		);

		// Structures

		internal struct SecPkgContext_IssuerListInfoEx
		{
			internal IntPtr aIssuers;
			internal int cIssuers;
		}

		internal struct SecPkgContext_StreamSizes
		{
			/// <summary>
			/// Header and trailer sizes give the space to reserve around each plaintext block
			/// passed to EncryptMessage, and cbMaximumMessage bounds the plaintext per call.
			/// </summary>
			internal int cbHeader;
			internal int cbTrailer;
			internal int cbMaximumMessage;
			internal int cBuffers;
			internal int cbBlockSize;
		}

		#endregion NativeMethods
	}
}

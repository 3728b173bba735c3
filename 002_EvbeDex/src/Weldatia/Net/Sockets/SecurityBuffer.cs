/*
 * Mirrors an unmanaged security buffer as a count, a type and a pointer; Size is computed once
 * from the marshaled layout.
 */
using System;
using System.Runtime.InteropServices;

namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// Unmanaged security buffer layout.
	/// </summary>
	internal struct SecurityBuffer
	{
		static SecurityBuffer()
		{
			Size = Marshal.SizeOf(typeof(SecurityBuffer));
		}

		public static int Size;

		public int Count;
		public int BufferType;
		public IntPtr Buffer;
	}
}

using System;
using System.Runtime.InteropServices;

// INTERNAL NOTES: Requires special security permission.
namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// Managed Security block.
	/// </summary>
	internal class SecurityBufferClass
	{
		public int offset;
		public int size;
		public byte[] token;
		public int type;

		public SecurityBufferClass(int TokenLen, SecurityBufferTypes BufType)
		{
			size = TokenLen;
			type = (int)BufType;

			// A zero length leaves token null, and unmanagedCopy then writes a null data pointer.
			if (TokenLen != 0)
				token = new byte[TokenLen];
			else
				token = null;
		}

		/// <summary>
		/// token is the caller's own array. offset marks where its data starts and size how many
		/// bytes are used.
		/// </summary>
		public SecurityBufferClass(byte[] Buffer, int Offset, int Size, SecurityBufferTypes BufType)
		{
			offset = Offset;
			size = Size;
			type = (int)BufType;
			token = Buffer;
		}

		/// <summary>
		/// Reads the size at offset 0, the type at 4 and the data pointer at 8, the same places
		/// unmanagedCopy writes them.
		/// </summary>
		public SecurityBufferClass(IntPtr BufferPtr)
		{
			// fill by unpacking unmanaged memory
			size = Marshal.ReadInt32(BufferPtr);
			type = Marshal.ReadInt32(BufferPtr, 4);
			if (size > 0)
			{
				// The bytes are copied into a new managed array, so token no longer depends on the
				// unmanaged memory afterwards.
				IntPtr tokenPointer = Marshal.ReadIntPtr(BufferPtr, 8);
				// create a managed byte[] for the token.
				token = new byte[size];
				// was just allocated so we need to copy the memory.
				Marshal.Copy(tokenPointer, token, 0, size);
			}
			else
			{
				token = null;
			}
		}

		internal void unmanagedCopy(IntPtr SecBufArray)
		{
			IntPtr pToken;
			if (token == null)
				pToken = IntPtr.Zero;
			else
				pToken = Marshal.UnsafeAddrOfPinnedArrayElement(token, offset);

			// fill unmanaged SecurityBuffer
			Marshal.WriteInt32(SecBufArray, 0, size);
			Marshal.WriteInt32(SecBufArray, 4, type);
			Marshal.WriteIntPtr(SecBufArray, 8, pToken);
		}
	}
}

/*
 * Builds an unmanaged descriptor for one or more security buffers. It allocates an HGlobal block,
 * fills one entry per buffer through SecurityBufferClass.unmanagedCopy, and MarshallBuffers reads
 * the entries back into new managed objects.
 */
using System;
using System.Runtime.InteropServices;

// INTERNAL NOTES: Requires special security permission.
namespace Weldatia.Net.Sockets
{
	/// <summary>
	/// <para>Unmanaged descriptor for an array of security buffers.</para>
	/// </summary>
	internal struct SecurityBufferDescriptor
	{
		static SecurityBufferDescriptor()
		{
			Size = Marshal.SizeOf(typeof(SecurityBufferDescriptor));
		}

		public static int Size;

		public int version;
		public int count;
		public IntPtr securityBufferArray;

		public SecurityBufferDescriptor(SecurityBufferClass singleBuffer)
		{
			version = 0;
			count = 1;
			// Nothing in this struct frees this AllocHGlobal block.
			securityBufferArray = Marshal.AllocHGlobal(SecurityBuffer.Size);
			singleBuffer.unmanagedCopy(securityBufferArray);
		}

		public SecurityBufferDescriptor(SecurityBufferClass[] Buffers)
		{
			count = Buffers.Length;
			version = 0;
			securityBufferArray = Marshal.AllocHGlobal(SecurityBuffer.Size * count);
			for (int index = 0; index < count; index++)
				Buffers[index].unmanagedCopy(new IntPtr(securityBufferArray.ToInt64() + (Size * index)));
		}

		public SecurityBufferClass[] MarshallBuffers()
		{
			// Reads count entries back; each constructor call copies the entry's token into a new
			// managed array.
			SecurityBufferClass[] Buffers = new SecurityBufferClass[count];
			for (int index = 0; index < count; index++)
				Buffers[index] = new SecurityBufferClass(new IntPtr(securityBufferArray.ToInt64() + (Size * index)));
			return Buffers;
		}
	}
}

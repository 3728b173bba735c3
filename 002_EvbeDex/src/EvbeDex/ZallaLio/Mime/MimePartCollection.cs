using System;
using System.Collections;

namespace EvbeDex.ZallaLio.Mime
{
	/// <summary>
	/// Contains a collection of MimeParts
	/// </summary>
	public class MimePartCollection : CollectionBase
	{
		/// <summary>
		/// adds a MimePart to the collection.
		/// </summary>
		public int Add(MimePart part)
		{
			return List.Add(part);
		}
		/// <summary>
		/// inserts a mimepart into the collection.
		/// </summary>
		public void Insert(int index, MimePart part)
		{
			// Index must be from zero to Count. Outside that range an ArgumentOutOfRangeException
			// is thrown.
			List.Insert(index,part);
		}
		/// <summary>
		/// removes a specific mimepart from the collection.
		/// </summary>
		public void Remove(MimePart part)
		{
			// Removes only the first matching entry. A part that is not in the list throws
			// ArgumentException, as CollectionBase does.
			List.Remove(part);
		}
		/// <summary>
		/// checks to see if a specific mimepart is in this collection
		/// </summary>
		public bool Contains(MimePart part)
		{
			return List.Contains(part);
		}
		/// <summary>
		/// returns the index of a specific mimepart in the collection.
		/// </summary>
		public int IndexOf(MimePart part)
		{
			// Returns -1 when the part is not in the list.
			return List.IndexOf(part);
		}
		/// <summary>
		/// copies the collection into an array.
		/// </summary>
		public void CopyTo(MimePart[] array, int index)
		{
			List.CopyTo(array,index);
		}
		/// <summary>
		/// gets and sets the element at a particular index in the collection.
		/// </summary>
		public MimePart this[int index]
		{
			get
			{
				// Items only get in through the typed members here, so the cast holds unless the
				// list was filled through the untyped IList interface.
				return (MimePart)List[index];
			}
			set
			{
				List[index] = value;
			}
		}
	}
}

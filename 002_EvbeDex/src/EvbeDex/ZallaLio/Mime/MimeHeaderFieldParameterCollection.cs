using System;
using System.Collections;

// Represents a list of parameters within a parameter list.
namespace EvbeDex.ZallaLio.Mime
{
    /// <summary>
    /// Represents a list of parameters within a parameter list.
    /// <remarks>This object is typically not accessed directly. Rather, the parameters are accessed through the MimeHeaderField.ParameterList object.</remarks>
    /// </summary>
	public class MimeHeaderFieldParameterCollection : System.Collections.CollectionBase
	{
        /// <summary>Adds a header parameter to the collection."</summary>
		public int Add(MimeHeaderFieldParameter part) 
		{
			// CollectionBase rejects null with ArgumentNullException. Duplicates are not checked.
			// Returns the index of the new item.
			return List.Add(part);
		}

		/// <summary>Inserts a header parameter into the collection at the specified index."</summary>
		public void Insert(int index, MimeHeaderFieldParameter part) 
		{
			List.Insert(index, part);
		}

		/// <summary>Removes a header parameter from the collection."</summary>
		public void Remove(MimeHeaderFieldParameter part) 
		{
			// Throws ArgumentException if the parameter is not in the collection.
			List.Remove(part);
		}

		/// <summary>Gets a value indicating whether a specified header parameter is contained in the collection."</summary>
		public bool Contains(MimeHeaderFieldParameter part) 
		{
			// Contains and IndexOf match items with Equals.
			return(List.Contains(part));
		}

		/// <summary>Gets the index in the collection of a specified header parameter, if it exists in the collection."</summary>
		public int IndexOf(MimeHeaderFieldParameter part) 
		{
			// Returns -1 when the parameter is absent.
			return(List.IndexOf(part));
		}

		/// <summary>Copies the entire collection to a compatible one-dimensional array, starting at the specified index of the target array."</summary>
		public void CopyTo(MimeHeaderFieldParameter[] array, int index) 
		{
			List.CopyTo(array, index);
		}


		/// <summary>Gets or sets the MimeHeaderFieldParameter at the specified index."</summary>
		public MimeHeaderFieldParameter this[int index] 
		{
			get 
			{
				// An index outside 0..Count-1 throws ArgumentOutOfRangeException.
				return (MimeHeaderFieldParameter) List[index];				
			}
			set 
			{
				// Setting null throws ArgumentNullException.
				List[index] = value;				
			}
		}

	}
}

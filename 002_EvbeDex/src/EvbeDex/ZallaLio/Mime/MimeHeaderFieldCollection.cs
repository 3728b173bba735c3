using System;
using System.Collections;

// Represents a list of header fields within a message.
namespace EvbeDex.ZallaLio.Mime
{
    /// <summary>
    /// Represents a list of header fields within a message.
    /// <remarks>This object is typically not accessed directly. Rather, the header fields are accessed through the MimeMessage.headers object.</remarks>
    /// </summary>
    public class MimeHeaderFieldCollection : System.Collections.CollectionBase
    {
        /// <summary>Adds a header field to the collection."</summary>
        public int Add(MimeHeaderField part)
        {
            // CollectionBase rejects null with ArgumentNullException. The same field may be added
            // twice. Returns the index of the new item.
            return List.Add(part);
        }

        /// <summary>Inserts a header field into the collection at the specified index."</summary>
        public void Insert(int index, MimeHeaderField part)
        {
            List.Insert(index, part);
        }

        /// <summary>Removes a header field from the collection."</summary>
        public void Remove(MimeHeaderField part)
        {
            // Throws ArgumentException if the field is not in the collection.
            List.Remove(part);
        }

        /// <summary>Gets a value indicating whether a specified header field is contained in the collection."</summary>
        public bool Contains(MimeHeaderField part)
        {
            // Contains and IndexOf match items with Equals.
            return (List.Contains(part));
        }

        /// <summary>Gets the index in the collection of a specified header, if it exists in the collection."</summary>
        public int IndexOf(MimeHeaderField part)
        {
            // Returns -1 when the field is absent.
            return (List.IndexOf(part));
        }

        /// <summary>Copies the entire collection to a compatible one-dimensional array, starting at the specified index of the target array."</summary>
        public void CopyTo(MimeHeaderField[] array, int index)
        {
            List.CopyTo(array, index);
        }

        /// <summary>Gets or sets the MimeHeaderField at the specified index."</summary>
        public MimeHeaderField this[int index]
        {
            get
            {
                // An index outside 0..Count-1 throws ArgumentOutOfRangeException.
                return (MimeHeaderField)List[index];
            }
            set
            {
                // Setting null throws ArgumentNullException.
                List[index] = value;
            }
        }
    }
}

namespace Weldatia.Net.Mime
{
	using System.IO;
	using EvbeDex.Common.MIME;

	/// <summary>
	/// A mail message for Pop3 and Smtp: MimeMessageCreator's headers, parts and writer, with the
	/// POP3 number and size, and a parser that reads a received message with the ZallaLio reader.
	/// </summary>
	public class Message : MimeMessageCreator
	{
		/// <summary>The message's number in the POP3 session</summary>
		public int PopID;
		/// <summary>The size in bytes the server gives</summary>
		public int Size;

		public Message(string type, string subtype) : base(type, subtype)
		{
		}

		/// <summary>
		/// Reads a message: its header fields become the headers, its body the data, and the
		/// leaf parts of a multipart message the Parts, with their decoded bodies.
		/// </summary>
		public void Parse(Stream stream)
		{
			EvbeDex.ZallaLio.Mime.MimePart message = new EvbeDex.ZallaLio.Mime.MimePart(new StreamReader(stream).ReadToEnd());
			foreach (EvbeDex.ZallaLio.Mime.MimeHeaderField field in message.Header.Fields)
				SetHeader(field.Name, field.Value);
			Data = message.Body;
			Parts.Clear();
			AddLeaves(message.Parts);
		}

		private void AddLeaves(EvbeDex.ZallaLio.Mime.MimePartCollection parts)
		{
			foreach (EvbeDex.ZallaLio.Mime.MimePart part in parts)
			{
				if (part.Parts.Count > 0)
					AddLeaves(part.Parts);
				else
				{
					string[] type = part.ContentType.Split('/');
					Parts.Add(new Part(type[0], type.Length > 1 ? type[1] : "") { Body = part.DecodedBody });
				}
			}
		}
	}

	/// <summary>One part of a multipart Message</summary>
	public class Part : EvbeDex.Common.MIME.MimePart
	{
		public Part(string type, string subtype) : base(type, subtype)
		{
		}
	}

	/// <summary>
	/// An address in its written form (Text, "Name &lt;a@b&gt;") and its parts
	/// </summary>
	public class EmailAddress : EvbeDex.Common.Text.EmailAddress
	{
		private string m_Text;

		public string Text
		{
			get { return m_Text; }
			set
			{
				m_Text = value;
				Address = EvbeDex.Common.Text.EmailParser.GetEmailAddress(value);
				int angle = value.LastIndexOf('<');
				FriendlyName = angle > 0 ? EvbeDex.ZallaLio.Mime.RFC2822Helper.DeQuote(value.Substring(0, angle).Trim()) : "";
			}
		}
	}

	/// <summary>A readable stream over the message as written for sending, without its BCC header</summary>
	public class MessageStream : MemoryStream
	{
		public MessageStream(Message message) : base(System.Text.Encoding.UTF8.GetBytes(System.Text.RegularExpressions.Regex.Replace(message.ToString(),
			@"\A((?:[^\r\n]+\r?\n)*?)BCC:[^\r\n]*\r?\n(?:[ \t][^\r\n]*\r?\n)*", "$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase)), false)
		{
		}
	}
}

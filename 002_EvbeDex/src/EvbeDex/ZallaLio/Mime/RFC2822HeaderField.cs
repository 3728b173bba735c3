using System;

namespace EvbeDex.ZallaLio.Mime
{
	public class RFC2822HeaderField
	{
		/// <summary>
		/// RFC2822HeaderField constructor
		/// </summary>
		/// <param name="rawText">Mime encoded header field from a rfc2822 compliant message</param>
		/// <exception cref="Exception">rawText is not a valid rfc2822 header field</exception>
		public RFC2822HeaderField(string rawText)
		{
			// Only the first colon separates name from value, so a value like "Date: Mon, 1 Jan
			// 10:30" keeps its later colons intact.
			int separator = rawText.IndexOf(":");
			
			// A null rawText fails before this check; a line with no colon is rejected here rather
			// than producing an empty name.
			if(separator == -1)
				throw new Exception("rawText does not contain a valid rfc2822 header field");
			
			name = rawText.Substring(0, separator).Trim();
			valueStr = rawText.Substring(separator + 1).Trim();
		}

		/// <summary>
		/// RFC2822HeaderField constructor
		/// </summary>
		/// <param name="name">Name of the header field ex. "From" "To" "Subject" "Message-ID" </param>
		/// <param name="valueStr">Value string of the rfc2822 compliant header field ex. Subject: Test subject </param>
		public RFC2822HeaderField(string name, string valueStr)
		{
			// Colons anywhere in the name are dropped, so "Subject:" and "Subject" both give the
			// name "Subject".
			this.name = name.Replace(":", "").Trim();
			this.valueStr = valueStr.Trim();
		}
		
		/// <summary>
		/// Retrieves/sets the name of the rfc2822 compliant header field ex. rfc822attr = name: valueStr
		/// </summary>
		protected string name;
		public string Name
		{
			get{ return name; }
			set{ name = value; }
		}

		/// <summary>
		/// Retrieves/ sets the value string of the rfc2822 compliant header field ex. rfc822attr = name: valueStr
		/// </summary>
		protected string valueStr;
		
		/// <summary>
		/// Retrieves/ sets the value string of the rfc2822 compliant header field ex. rfc822attr = name: valueStr
		/// </summary>
		public string Value
		{
			get{ return valueStr; }
			set{ valueStr = value; }
		}

		/// <summary>
		/// Returns a rfc2822 combliant string of the header field ex. Subject: Test subject
		/// </summary>
		public override string ToString()
		{
			return String.Format("{0}: {1}", name, valueStr);
		}
		
		public string UnfoldedValue
		{
			get
			{
				string s = "";
				// CRLF is collapsed to CR first so CRLF, lone CR and mixed breaks all split the
				// same way; a lone LF is not treated as a break.
				string[] sa = valueStr.Replace("\r\n", "\r").Split('\r');
				// The first line is kept as is; it was already trimmed in the constructor unless
				// Value was set later.
				s = sa[0];
				for(int i = 1; i < sa.Length; i++)
				{
					// Each continuation line is trimmed and joined with one space, so "a\r\n   b"
					// unfolds to "a b".
					s += String.Format(" {0}", sa[i].Trim());
				}
				return s;
			}
		}

		/// <summary>
		/// Returns a rfc2822 combliant unfolded string of the header field ex. Subject: Test subject
		/// </summary>
		public string ToUnfoldedString()
		{
			return String.Format("{0}: {1}", name, UnfoldedValue);
		}
	}
}

/*
 * Converts vCard-style text between folded lines and single logical lines, and between
 * quoted-printable text and plain text. GetNextLineUnfolded pulls one logical line from a stream,
 * and UnFold does the same for a whole string: each joins continuation lines that begin with a
 * space or tab, and also lines after a trailing '=' when the name part mentions quoted-printable.
 * ParseTypeAndTextValues splits a property's parameters from its value and decodes
 * quoted-printable values. UTF8QPEncode and QPEncode go the other way, escaping characters and
 * adding soft breaks. The methods are static and share only the base16 digit table.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

namespace EvbeDex.Standards.Contacts
{
	/// <summary>
	/// Summary description for VCardProcessor.
	/// </summary>
	[Serializable()]
	public class VCardProcessor
	{
		/// <summary>
		/// Reads a line from the stream reader, unfolding lines if necessary
		/// </summary>
		/// <param name="sr">Stream Reader</param>
		/// <returns></returns>
		public static string GetNextLineUnfolded(StreamReader sr)
		{
			string l = sr.ReadLine();

			bool quotedPrintable = false;

			// At end of stream, and for a blank line, this returns an empty string, not null.
			if (l == null || l.Length == 0)
				return "";

			// Only the text before the first colon, the name and its parameters, is checked for
			// the quoted-printable marker.
			string[] lineArr = l.Split(':');
			
			if (lineArr[0].ToLowerInvariant().IndexOf("quoted-printable") > -1)
				quotedPrintable = true;

			char lastChar = l[l.Length - 1];
			// At end of stream Peek returns -1, which casts to char 0xFFFF, so the space and tab
			// tests both fail.
			char nextChar = (char)sr.Peek();

			while(nextChar == ' ' || nextChar == '\t' || (quotedPrintable && lastChar == '='))
			{
				string lt = sr.ReadLine();

				// A quoted-printable soft break drops the trailing '=' and appends the next line
				// whole, while an ordinary fold drops only its first space or tab.
				if (quotedPrintable && lastChar == '=')
				{
					l = l.TrimEnd('=') + lt;
				}
				else
					l += lt.Substring(1);

				lastChar = l[l.Length - 1];
				nextChar = (char)sr.Peek();
			}

			return l.TrimEnd(' ','\t');
		}

		/// <summary>
		/// Unfolds the lines of the given text
		/// </summary>
		/// <param name="text"></param>
		public static string[] UnFold(string text)
		{
			string[] lines = text.Replace("\r\n","\n").Split('\n');
			ArrayList alLines = new ArrayList();
			bool quotedPrintable = false;

			string thisLine = "";
			foreach (string line in lines)
			{
				if (line != "")
				{
					char firstChar = line[0];
					string[] lineArr = line.Split(':');
					// The buffered line is flushed only when a new line starts with neither space
					// nor tab and no quoted-printable soft break is pending.
					if (thisLine.Length > 0 && 
						firstChar != ' ' && firstChar != '\t' && !quotedPrintable)
					{
						alLines.Add(thisLine);
						thisLine = "";
						quotedPrintable = false;
					}

					if (lineArr[0].ToLowerInvariant().IndexOf("quoted-printable") > -1)
						quotedPrintable = true;

					char lastChar = line[line.Length - 1];
					
					// For example, "NOTE;QUOTED-PRINTABLE:ab=" followed by "cd" joins to
					// "NOTE;QUOTED-PRINTABLE:abcd", and the flag resets after the line without
					// '='.
					if (quotedPrintable && lastChar == '=')
						thisLine += line.TrimEnd('=');
					else if (quotedPrintable)
					{
						thisLine += line;
						quotedPrintable = false;
					}
					else
						thisLine += line;
				}
			}
			// The last buffered line is always added, so empty text yields one empty string.
			alLines.Add(thisLine);
			return (string[])alLines.ToArray(typeof(string));
		}

		/// <summary>
		/// Processes the given string (2nd item on a line) for type values and
		/// returns the "Text" value for that line.
		/// </summary>
		/// <param name="itemValue">String to process</param>
		/// <param name="textVal">out Value of this line</param>
		/// <param name="typeArr">out Type values for this line</param>
		public static void ParseTypeAndTextValues(string itemValue, ref string textVal, ref string[] typeArr)
		{
			try
			{
				// itemValue begins with the parameter part, e.g. ";TYPE=HOME,WORK:text", and a
				// missing colon gives an empty value and no types.
				int loc = itemValue.IndexOf(':');

				if (loc == -1)
				{
					textVal = "";
					typeArr = new string[0];
					return;
				}

				string types = itemValue.Substring(0, loc).ToUpperInvariant();

				textVal = itemValue.Substring(loc + 1);


				if (types.StartsWith(";TYPE="))
					types = types.Substring(6);
				else if (types.StartsWith(";"))
					types = types.Substring(1);

				// ";TYPE=HOME,WORK" becomes "HOME;WORK" and then the array ["HOME","WORK"]. An
				// empty parameter part returns before typeArr is set, leaving the caller's array.
				types = types.Replace(",",";");
				if (types.Length == 0)
					return;

				bool quotedPrintable = false;
				bool base64 = false;
				bool utf8 = false;
				typeArr = types.Split(';');
				for (int i = 0; i < typeArr.Length; i++)
				{
					if (typeArr[i].ToUpperInvariant().StartsWith("TYPE="))
					{
						typeArr[i] = typeArr[i].Substring(5);
					}
					if (typeArr[i].ToUpperInvariant() == "ENCODING=QUOTED-PRINTABLE" || 
							typeArr[i].ToUpperInvariant() == "QUOTED-PRINTABLE")
						quotedPrintable = true;

					if (typeArr[i].ToUpperInvariant() == "ENCODING=BASE64" || 
							typeArr[i].ToUpperInvariant() == "ENCODING=B" || 
							typeArr[i].ToUpperInvariant() == "BASE64" || 
							typeArr[i].ToUpperInvariant() == "B")
						base64 = true;

					if (typeArr[i].ToUpperInvariant() == "CHARSET=UTF-8")
						utf8 = true;
				}

				if (quotedPrintable)
				{
					if (utf8)
					{
						// Bytes are collected first so that a multi-byte sequence such as "=C3=A9"
						// decodes to one character.
						System.Collections.Generic.List<byte> bArr = new System.Collections.Generic.List<byte>();
						for (int i = 0; i < textVal.Length; i++)
						{
							if (textVal[i] != '=')
							{
								bArr.Add((Byte)textVal[i]);
							}
							else
								bArr.Add((Byte)Convert.ToInt32(textVal[++i].ToString() + textVal[++i].ToString(),16));
						}
						textVal = System.Text.Encoding.UTF8.GetString(bArr.ToArray());
					}
					else
					{
						StringBuilder sb = new StringBuilder();
						for (int i = 0; i < textVal.Length; i++)
						{
							if (textVal[i] != '=')
							{
								sb.Append(textVal[i]);
							}
							else			
								sb.Append(Convert.ToChar(Convert.ToInt32(textVal[++i].ToString() + textVal[++i].ToString(),16)));
						}
						textVal = sb.ToString();
					}
				}
			
			}
			catch
			{
				// Any failure, such as an '=' without two following hex digits, yields an empty
				// value and no types.
				textVal = "";
				typeArr = new string[0];
				return;
			}
		}

		static Char[] base16 = new Char[] {
											  '0', '1', '2', '3', '4', '5', '6', '7',
											  '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
										  };

		/// <summary>
		/// Encodes a string as a Quoted Printable UTF8 string
		/// </summary>
		/// <param name="Input"></param>
		/// <returns></returns>
		public static string UTF8QPEncode(string Input)
		{
			StringBuilder sb = new StringBuilder(Input.Length + Input.Length / 16);

			byte[] B = System.Text.Encoding.UTF8.GetBytes(Input);
			// q counts the characters on the current output line and is used to keep lines within
			// 76 columns.
			int q = 0;
			bool afterCR = false;
			for(int i = 0; i < B.Length; i++)
			{
				byte c = B[i];
				if (afterCR)
				{
					// A CR LF pair becomes "=0D=0A", and a space just before it is rewritten as
					// "=20".
					if (c == '\n')
					{
						if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
						{
							sb.Remove(sb.Length - 1, 1);
							sb.Append("=20");
						}
						sb.Append("=0D=0A");
						q += 6;
					}
					else
					{
						if (q > 75)
						{
							sb.Append("=\n");
							q = 0;
						}
						sb.Append("=0A");
						q += 3;
					}
					afterCR = false;
				}
				else if (c == '\r')
				{
					afterCR = true;
				}
				else
				{
					// Printable here means '!' through '~' except '='. Space, tab, control bytes,
					// '=' and bytes above 126 take the escaped or whitespace path.
					bool printable = c >= 33 && c <= 60 || c >= 62 && c <= 126;
					// A soft break comes before column 76, and before column 73 when a 3-character
					// escape might be needed.
					if (q > 75 || (!printable && q >= 73))
					{
						sb.Append("=\r\n");
						q = 0;
					}

					if (printable)
					{
						sb.Append((char)c);
						q++;
					}
					else
					{
						// Space and tab stay literal unless the line is already at column 75. From
						// there they are escaped.
						if (q < 75)
							if (c == ' ' || c == '\t')
							{
								sb.Append((char)c);
								q++;
								continue;
							}

						sb.Append("=");
						sb.Append(base16[(c>>4)]);
						sb.Append(base16[(c&0x0F)]);
						q += 3;
					}
				}				
			}
			return sb.ToString();
		}

		/// <summary>
		/// Encodes a string as a Quoted Printable string
		/// </summary>
		/// <param name="Input"></param>
		/// <returns></returns>
		public static string QPEncode(string Input)
		{
			StringBuilder sb = new StringBuilder(Input.Length + Input.Length / 16);

			int q = 0;
			bool afterCR = false;
			for(int i = 0; i < Input.Length; i++)
			{
				char c = Input[i];
				if (afterCR)
				{
					if (c == '\n')
					{
						if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
						{
							sb.Remove(sb.Length - 1, 1);
							sb.Append("=20");
						}
						sb.Append("=0D=0A");
						q += 6;
					}
					else
					{
						if (q > 75)
						{
							sb.Append("=\n");
							q = 0;
						}
						sb.Append("=0A");
						q += 3;
					}
					afterCR = false;
				}
				else if (c == '\r')
				{
					afterCR = true;
				}
				else
				{
					bool printable = c >= '!' && c <= '<' || c >= '>' && c <= '~';
					if (q > 75 || (!printable && q >= 73))
					{
						// As in UTF8QPEncode, the soft break has no leading space on the following
						// line, since the unfolding keeps it as data.
						sb.Append("=\r\n");
						q = 0;
					}

					if (printable)
					{
						sb.Append(c);
						q++;
					}
					else
					{
						if (q < 75)
							if (c == ' ' || c == '\t')
							{
								sb.Append(c);
								q++;
								continue;
							}
						// The cast keeps only the low 8 bits of each character, so every character
						// is written as at most one escaped byte.
						byte b = (byte)c;
						sb.Append("=");
						sb.Append(base16[(b>>4)]);
						sb.Append(base16[(b&0x0F)]);
						q += 3;
					}
				}				
			}
			return sb.ToString();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public VCardProcessor()
		{
		}
	}
}

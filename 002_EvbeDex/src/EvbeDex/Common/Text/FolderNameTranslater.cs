using System;

namespace EvbeDex.Common.Text
{
	/// <summary>
	/// Class to translate and untranslate strings to/from the IMAP 
	/// translated format using the method specified in RFC 2060.
	///<para></para>
	///<para>Somewhat ported from Perl to C#</para>
	/// </summary>
	public class FolderNameTranslater 
	{
	/// <summary>
	/// Takes an ordinary string and converts it to the IMAP special format
	/// </summary>
	/// <param name="UnTranslated">An ordinary string</param>
	/// <returns>The translated string</returns>
	public static string Translate(string UnTranslated)
	{
		//Trap any exceptions encountered during the translation process
		try
		{
			// Printable ASCII goes through as is, '&' becomes "&-", and each run of other
			// characters becomes "&" plus modified base64 plus "-".
			System.Text.StringBuilder Encoded = new System.Text.StringBuilder();

			for (int iIndex =0; iIndex < UnTranslated.Length; iIndex++)
			{
				if (UnTranslated[iIndex] =='&')
				{
					Encoded.Append("&-");  //Always escape ampersands
				}
					//If the character is NOT a printable ASCII, it must be encoded
				else if ((int)UnTranslated[iIndex] < 0x20 || (int)UnTranslated[iIndex] > 0x7e) //0x20 = ' '  0x7e = '~'
				{
					//Find the size of the chunk that needs to be encoded
					int UTF16Start = iIndex;
						
					// Takes the longest run of characters outside 0x20 to 0x7E; "é" on its own is
					// UTF-16BE 00 E9, which gives base64 "AOk=", so it is written "&AOk-".
					for (; iIndex <UnTranslated.Length; iIndex++)
					{
						if ((int)UnTranslated[iIndex] >= 0x20 && (int)UnTranslated[iIndex ] <= 0x7e)
						{
							break;
						}
					}

					//Get the unicode version of the chunk that can't be used as is
					string UnTranslatedChunk = UnTranslated.Substring(UTF16Start, iIndex - UTF16Start);
						
					//Convert it to the special Modified UTF-7 format
					byte[] Bytes = System.Text.Encoding.BigEndianUnicode.GetBytes(UnTranslatedChunk);

					// The '=' padding is dropped and '/' becomes ',' for the folder-name form of
					// base64.
					Encoded.Append("&" + Convert.ToBase64String(Bytes).TrimEnd(new char[] {'='}).Replace('/', ',') + "-");

					//Step back so that the loop increment lands on the first character after the encoded chunk
					// and we don't miss any characters
					iIndex--; 

				}
				else
				{
					//If this part gets reached, it must be an ok ASCII character, so we encode it as is
					Encoded.Append(UnTranslated[iIndex]);
				}
			}

			return Encoded.ToString();
		}
		catch
		{
			// If anything fails, including a null input, the caller gets the input string back
			// unchanged.
			return UnTranslated;
		}
	}
	
	/// <summary>
	/// Takes a string and converts it from the IMAP special format to 
	/// an ordinary string
	/// </summary>
	/// <param name="Translated">A string that contains characters escaped with the IMAP special translated format</param>
	/// <returns>The untranslated string</returns>
	public static string UnTranslate(string Translated)
	{
		//Trap any exceptions encountered during the Untranslate process
		try
		{
			//If no & occurs, we can just return as is
			if (Translated.IndexOf('&') == -1) return Translated;
			
			// Text outside "&...-" blocks is copied through one character at a time.
			System.Text.StringBuilder UnTranslated = new System.Text.StringBuilder();
			
			int iIndex, EndDashes;
			string Encoded;

			for (iIndex =0; iIndex< Translated.Length; iIndex++)
			{
				//This character shouldn't necessarily be seen as normal
				if (Translated[iIndex] == '&')
				{
					// The block ends at the next '-'; when there is none, IndexOf gives -1,
					// Substring throws, and the catch returns the input unchanged.
					EndDashes = Translated.IndexOf('-', iIndex);
						
					// ',' is turned back into '/' so the standard base64 decoder accepts the
					// block.
					Encoded = Translated.Substring(iIndex + 1, EndDashes - iIndex - 1).Replace(',', '/');
										
					// The loop increment then moves on to the character just after the closing
					// '-'.
					iIndex = EndDashes; //for next iteration to go right
					
					//If Encoded is &-, then it represents a single & so no need to do Untranslating
					if (Encoded == "")
					{
						UnTranslated.Append("&");
						continue;
					}
					
					//This chunk appears to need Untranslating
					switch (Encoded.Length % 4)
					{
						//If the remainder is 0, no padding is needed
						case 1:
							// The padding brings the length up to a multiple of four, for example
							// "AOk" becomes "AOk=".
							Encoded += "==="; //3 extra padding for 4
							break;
						case 2:
							Encoded += "==";  //2 extra padding for 4
							break;
						case 3:
							Encoded += "=";   //1 extra padding for 4
							break;
					}
					
					//Convert from Base64 to the actual bytes that were encoded
					byte[] Decoded = Convert.FromBase64String(Encoded);
					
					// The decoded bytes are read as UTF-16 big-endian, matching what Translate
					// writes.
					UnTranslated.Append(System.Text.Encoding.BigEndianUnicode.GetString(Decoded));

				}
				else 
				{
					//In this case, the character does not need Untranslating
					UnTranslated.Append(Translated[iIndex]);
				}
			}
			
			return UnTranslated.ToString();
			}
			catch
			{
				//Return what got passed in if an exception is encountered
				return Translated;
			}
		}
	}
}

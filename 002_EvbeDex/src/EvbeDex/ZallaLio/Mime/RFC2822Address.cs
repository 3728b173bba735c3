/*
 * Holds an address whose parts default to the literal "NIL" and renders it as a parenthesized
 * four-field list; a display name goes out as a {length} prefix, then CRLF, then the text.
 */
using EvbeDex.Common.Text;

namespace EvbeDex.ZallaLio.Mime
{
	public class RFC2822Address
	{
		public string displayName = "NIL";
		public string localPart = "NIL";
		public string domain = "NIL";

		public string ToParenthesizedList()
		{
			if(localPart == "NIL" || domain == "NIL")
			{
				return "NIL";
			}
			if(displayName == "NIL")
			{
				return (string.Format("(NIL NIL \"{0}\" \"{1}\")", localPart,domain));
			}
			else
			{
				return (string.Format("({{{0}}}\r\n{1} NIL \"{2}\" \"{3}\")", displayName.Length, displayName, localPart,domain));
			}
		}
	}
}

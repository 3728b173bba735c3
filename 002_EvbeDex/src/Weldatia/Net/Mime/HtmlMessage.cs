/*
 * Builds a multipart/alternative message with a text/plain part first and a text/html part second,
 * holding the two constructor strings.
 */
using System;

namespace Weldatia.Net.Mime {
	public class HtmlMessage : Weldatia.Net.Mime.Message {

		public HtmlMessage(String PlainText, 
						   String HtmlText) : 
						   base("multipart", 
								"alternative") {

			
			this.Parts.Add(new Part("text", "plain"));
			((Part)this.Parts[0]).Body = PlainText;

			this.Parts.Add(new Part("text", "html"));
			((Part)this.Parts[1]).Body = HtmlText;
		} /* HtmlMessage */
	} /* HtmlMessage */
} /* namespace Weldatia.Net.Mime */

/*
 * Remembers a header field's name and where its raw text lies in the message string, as a start
 * offset and length. GetRawText cuts that span from the string it is given, which must be the one
 * the offsets came from.
 */
namespace EvbeDex.MailSigning
{
    #region Public Classes

    public class MessageHeaderFieldInfo
    {        
        public string Name 
        { 
            get { return name; } 
        }

        private string name = "";
        private int startIndex;
        private int length;

        public MessageHeaderFieldInfo(string name, int startIndex, int length)
        {
            this.name = name;
            this.startIndex = startIndex;
            this.length = length;
        }
        public string GetRawText(ref string messageText)
        {
            return messageText.Substring(startIndex, length);
        }
    }

    #endregion
}

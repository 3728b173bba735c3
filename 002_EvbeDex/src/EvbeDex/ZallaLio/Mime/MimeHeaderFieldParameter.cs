namespace EvbeDex.ZallaLio.Mime
{
    /// <summary>
    /// One name=value parameter of a header field, such as charset="utf-8"
    /// </summary>
    public class MimeHeaderFieldParameter
    {
        public string Name;
        public string Value;

        public MimeHeaderFieldParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}

using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace EvbeDex.Standards.Calendaring
{
  [Serializable]
  public class VCalendarProcessor
  { 
    /// <summary>
    /// Dissects a line into the usable parts.
    /// </summary>
    /// <param name="line">The line to dismantle.</param>
    /// <param name="itemName">The name of the property.</param>
    /// <param name="textVal">The value of the property.</param>
    /// <param name="typeArr">The type array of the property.</param>
    public static void Dismantle(string line, ref string itemName, ref string textVal, ref string[] typeArr) 
    {
      //two possiblities
      //STRING;TYPE= :text: 
      //STRING:text:
      //DEVIDER=:text: 
      //so first locate the first ':' which should devide the itemname and textvalue paired with... or is that while building the block... hmm... 
      //unless there's no : then we just use ;, cause that means we're missing names and there's no value ex.  MAILTO:name.com;PARAM=X;PARAM2=Y

      int startVal = -1; //start of = val
      // Colons inside double quotes, e.g. in a quoted parameter value, do not end the name.
      bool inQuote = false;
      for (int i = 0; i < line.Length; i++)
      {
        if (line[i] == '"')
          inQuote = !inQuote;

        if (!inQuote && line[i] == ':')
        {
          startVal = i;
          break;
        }
      }

      int pipe = line.IndexOf(';');
      int startParam = 0;

      // A line with neither ':' nor ';' leaves all outputs as the caller passed them.
      if ((startVal == -1) && (pipe == -1))
        return;

      else if (startVal == -1)
        startParam = pipe;
      else if (pipe == -1)
        startParam = startVal;
      else
      {
        // The name ends at whichever of the first unquoted ':' or first ';' comes first.
        startParam = Math.Min(startVal, pipe);
      }


      //the easy part, the item name
      itemName = line.Substring(0, startParam).ToUpperInvariant();
      int isItADot = itemName.IndexOf(".");
      if (isItADot > -1)
      {
        itemName.Substring(0, isItADot); //what to do?
        // A group prefix before a dot is dropped, so "A.TEL" is processed as "TEL".
        itemName = itemName.Substring(isItADot + 1);
      }

      //now the rest
      string itemVal = line.Substring(startParam);

      ParseTypeAndTextValues(itemVal, ref textVal, ref typeArr);
    }

    public static string GetNextLineUnfolded(StreamReader sr)
    {
      string line = sr.ReadLine();
      bool quotedPrintable = false;

      // Null and empty both give "", which LoadFile treats as end of input.
      if (line == null || line.Length == 0)
        return "";
      else
      {
        // Quoted-printable is detected only in the part before the first ':'.
        if (line.Split(':')[0].ToLowerInvariant().IndexOf("quoted-printable") > -1)
          quotedPrintable = true;
      }

      char lastOne = line[line.Length - 1];
      // Peek returns -1 at end of stream, which becomes a non-space character and stops the loop.
      char nextOne = (char)sr.Peek();
      // Continuation lines begin with a space or tab; in quoted-printable text a trailing '='
      // marks a soft break instead.
      while (nextOne == ' ' || nextOne == '\t' || (quotedPrintable && lastOne == '='))
      {
        string toadd = sr.ReadLine();
        if (quotedPrintable && lastOne == '=')
          line = line.TrimEnd('=') + toadd;
        else
          line += toadd.Substring(1);
        lastOne = line[line.Length - 1];
        nextOne = (char)sr.Peek();
      }

      // Trailing spaces and tabs are dropped from the unfolded line.
      return line.TrimEnd(' ', '\t');
    }

    /// <summary>
    /// Unfolds an entire string.
    /// </summary>
    /// <param name="text">The text to unfold.</param>
    /// <returns>An array of unfolded strings.</returns>
    public static string[] UnFold(string text)
    {
      string[] lines = text.Replace("\r\n", "\n").Split('\n');
      ArrayList unfoldedlines = new ArrayList();
      bool quotedPrintable = false;
      string currentsb = "";
      foreach (string s in lines)
      {
        // Blank lines are skipped, so they never end a folded run.
        if (s == "")
          continue;

        char ch = s[0];

        // A new unindented line flushes the previous logical line, except while a quoted-printable
        // soft break is still open.
        if (currentsb.Length > 0 && ch != ' ' && ch != '\t' && quotedPrintable == false)
        {
          unfoldedlines.Add(currentsb);
          currentsb = "";
          quotedPrintable = false;
        }

        if (s.ToLowerInvariant().IndexOf("quoted-printable") > -1)
          quotedPrintable = true;

        char lastCh = s[s.Length - 1];
        // Each trailing '=' is a soft break; the line after it is joined directly.
        if (quotedPrintable && lastCh == '=')
          currentsb += s.TrimEnd('=');
        else if (quotedPrintable)
        {
          currentsb += s;
          // A quoted-printable line without a trailing '=' ends the joined value.
          quotedPrintable = false;
        }
        else if (ch == ' ' || ch == '\t')
          currentsb += s.Substring(1);
        else
          currentsb += s;
      }
      // The last logical line is added even when it is empty, so empty input gives one empty
      // entry.
      unfoldedlines.Add(currentsb);
      return (string[])unfoldedlines.ToArray(typeof(string));
    }

    /// <summary>
    /// Splits a delimited string, ignoring delimiters inside quotes.
    /// </summary>
    /// <param name="inputstring">The string to split.</param>
    /// <param name="splitchar">The delimiter.</param>
    /// <returns>The split parts.</returns>
    public static string[] QuoteSplit(string inputstring, char splitchar)
    {
      ArrayList returnArray = new ArrayList();
      bool inQuote = false;
      StringBuilder currSB = new StringBuilder();

      foreach (char ThisChar in inputstring)
      {
        // Delimiters inside double quotes stay part of the piece; the quotes are kept too.
        if (ThisChar == splitchar && !inQuote)
        {
          returnArray.Add(currSB.ToString());
          currSB = new StringBuilder();
        }
        else
        {
          if (ThisChar == '"')
            inQuote = !inQuote;

          currSB.Append(ThisChar);
        }
      }

      // A trailing delimiter does not produce an empty last piece, but empty pieces between
      // delimiters are kept.
      if (currSB.Length > 0)
        returnArray.Add(currSB.ToString());

      return returnArray.ToArray(typeof(string)) as string[];
    }

    /// <summary>
    /// Dissects the text values of the line.
    /// </summary>
    /// <param name="itemValue">The actual text value.</param>
    /// <param name="textVal">The return parameter that will hold the actual text.</param>
    /// <param name="typeArr">The return parameter that will hold the text's type array.</param>
    public static void ParseTypeAndTextValues(string itemValue, ref string textVal, ref string[] typeArr)
    {
      try
      {

        //2 possiblities
        //X-MY-PROPERTY;PARAM=X;PARAM=B...:VALUE
        // X-MY-PROPERTY:VALUE

        //find the first ':'
        int startVal = -1;
        bool inQuote = false;
        for (int i = 0; i < itemValue.Length; i++)
        {
          if (itemValue[i] == '"')
            inQuote = !inQuote;

          if (!inQuote && itemValue[i] == ':')
          {
            startVal = i;
            break;
          }
        }

        // A value with no unquoted ':' gives empty text and no types.
        if (startVal == -1) //no value?
        {
          textVal = "";
          typeArr = new string[0];
          return;
        }

        string typeString = itemValue.Substring(0, startVal).ToUpperInvariant();
        textVal = itemValue.Substring(startVal + 1);

        // A leading ";TYPE=" or ";" is removed so that only the parameter list remains.
        if (typeString.StartsWith(";TYPE="))
          typeString = typeString.Substring(6);
        else if (typeString.StartsWith(";"))
          typeString = typeString.Substring(1);

        typeString = typeString.Replace(",", ";");

        // With no parameters typeArr keeps whatever the caller passed in.
        if (typeString.Length == 0)
          return;            //no type data? okay

        //now split by colon while ignoring those in quotes
        bool isQP = false;
        bool isB64 = false;
        bool isUTF8= false;
        typeArr = QuoteSplit(typeString, ';');

        //okay... now we've got the parameters, let's push the params into the type arrays
        for (int i = 0; i < typeArr.Length; i++)
        {
          // "TYPE=" is removed from each parameter, so "TYPE=WORK" is stored as "WORK".
          if (typeArr[i].ToUpperInvariant().StartsWith("TYPE="))
            typeArr[i] = typeArr[i].Substring(5);
          if (typeArr[i].ToUpperInvariant() == "ENCODING=QUOTED-PRINTABLE" || typeArr[i].ToUpperInvariant() == "QUOTED-PRINTABLE")
            isQP = true;
          if (typeArr[i].ToUpperInvariant() == "ENCODING=BASE64" || typeArr[i].ToUpperInvariant() == "ENCODING=B" || typeArr[i].ToUpperInvariant() == "BASE64" || typeArr[i].ToUpperInvariant() == "B")
            isB64 = true;
          if (typeArr[i].ToUpperInvariant() == "CHARSET=UTF-8")
            isUTF8 = true;
        }

        //now do we have to convert it?
        if (isQP)
        {
          if (isUTF8)
          {
            List<byte> charList = new List<byte>();
            for (int i = 0; i < textVal.Length; i++)
            {
              if (textVal[i] != '=')
                charList.Add((byte)textVal[i]);
              else
                charList.Add((byte)Convert.ToInt32(textVal[++i].ToString() + textVal[++i].ToString(), 16));
            }
            textVal = Encoding.UTF8.GetString(charList.ToArray());
          }
          else
          {
            StringBuilder sb = new StringBuilder(1024);
            for (int i = 0; i < textVal.Length; i++)
            {
              if (textVal[i] != '=')
                sb.Append(textVal[i]);
              else
              {
                // Without UTF-8 each "=XX" becomes the character with that code, e.g. "=41" gives
                // "A".
                sb.Append(Convert.ToChar(Convert.ToInt32(textVal[++i].ToString() + textVal[++i].ToString(), 16)));
              }
            }
            textVal = sb.ToString();
          }
        }
      }
      catch
      {
        // Any parse failure, such as a truncated escape, returns empty text and no types rather
        // than throwing.
        textVal = "";
        typeArr = new string[0];
      }
    }




    private static char[] base16 = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
    /// <summary>
    /// Dissects a string into values that can be encoded in quoted-printable items.
    /// </summary>
    /// <param name="Input">The input to parse.</param>
    /// <returns>The string parsed into quoted-printable data.</returns>
    public static string QPEncode(string Input)
    {
      // Capacity allows about one extra character in sixteen for escapes.
      StringBuilder ret = new StringBuilder(Input.Length + Input.Length / 16);
      int i = 0;
      int linelength = 0;
      // Set when a '\r' is read, so the next character decides whether a CRLF pair is encoded.
      bool encodenewline = false;

      while (i < Input.Length)
      {
        char c = Input[i++];

        if (encodenewline)
        {
          if (c == '\n')
          {
            //if last char was a space, encode it!
            if (ret.Length > 0 && ret[ret.Length - 1] == ' ')
            {
              ret.Remove(ret.Length - 1, 1);
              ret.Append("=20");
            }

            ret.Append("=0D=0A");
            linelength = linelength + 6;
          }
          else
          {
            /*middle of soft break? do it!*/
            if (linelength > 75)
            {
              ret.Append("=\n");
              linelength = 0;
            }
            // The character after '\r' is not written itself; "=0A" is written in its place.
            ret.Append("=0A");
            linelength += 3;
          }
          encodenewline = false;
        }
        else if (encodenewline = (c == '\r')) { /* nothing to do here */ }
        else
        {
          // Printable characters other than '=' are copied literally; '=' (61) is always escaped.
          bool inUTF8 = ((c >= 33 && c <= 60) || (c >= 62 && c <= 126)); //! thru <, > thru ~

          //okay... if that's the case, make a soft break!  
          if (linelength > 75 || (!inUTF8 && linelength >= 73))
          {
            ret.Append("=\r\n");
            linelength = 0;
          }

          if (inUTF8)
          {
            ret.Append(c);
            linelength++;
          }
          else
          {
            if (linelength < 75)
            {
              // Spaces and tabs stay literal while the line has room; near the limit they are
              // escaped.
              if (c == ' ' || c == '\t')
              {
                ret.Append(c);
                linelength++;
                continue;
              }
            }

            // Only the low byte of the character is encoded, so characters above 255 lose their
            // high bits. E.g. 'é' (233) becomes "=E9".
            byte d = (byte)c;
            ret.Append('=');
            ret.Append(base16[d >> 4]);
            ret.Append(base16[d & 0xF]);
            linelength = linelength + 3;
          }
        }
      }

      return ret.ToString();
    }
  } //end class+

  
}

/*
 * Converts an XML string into WBXML bytes and also produces an indented, readable copy of the same
 * XML. Translate feeds an XmlTextReader into TranslateInner, which walks the nodes once, appends
 * tokens for each node to the shared byte buffer and writes the matching node to the
 * XmlTextWriter. Element names are looked up in the code page chosen by the element's namespace,
 * and a page-switch sequence is emitted whenever the namespace changes. The buffer and the current
 * code page live on the instance and are never reset, so one instance serves one document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace EvbeDex.ActiveSync
{
    public class WbXmlWriter
    {
        /// <summary>
        /// Starts as codePageMap[0], so elements in that page's namespace emit no switch until
        /// another namespace appears.
        /// </summary>
        CodePage currentCodePage;
        WbXmlTokens tokens;
        List<byte> wbXml;
        Encoding enc = Encoding.UTF8;

        public WbXmlWriter()
        {
            tokens = WbXmlTokens.Get();
            currentCodePage = tokens.codePageMap[0];

            // Output starts with a fixed four-byte WBXML header, and every token is appended after
            // it.
            wbXml = new List<byte>(new byte[] { 0x03, 0x01, 0x6A, 0x00 });
        }

        /// <summary>
        /// Translates xml into WBXML, rewrites xml as indented xml with long text values shortened
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public byte[] Translate(ref string xml)
        {
            //parse xml, break down into tokens, find corresponding 8 bit value
            using (StringReader sr = new StringReader(xml))
            using (XmlTextReader doc = new XmlTextReader(sr))
            using (StringWriter sw = new StringWriter())
            using (XmlTextWriter xw = new XmlTextWriter(sw))
            {
                // With no resolver, external DTDs or entities referenced by the input are not
                // fetched while it is read.
                doc.XmlResolver = null;
                xw.Formatting = System.Xml.Formatting.Indented;
                TranslateInner(doc, xw);
                // The caller's string is replaced only after the whole walk finishes, so if a
                // lookup throws, xml keeps its input value.
                xml = sw.ToString();
            }
            return wbXml.ToArray();
        }

        /// <summary>
        /// Translates xml into WBXML, stores binary WBXML data
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="writer"></param>
        private void TranslateInner(XmlTextReader reader, XmlTextWriter writer)
        {
            while (reader.Read())
            {
                // Other node types, such as comments, CDATA, plain whitespace and the XML
                // declaration, match no case and are dropped from both outputs.
                switch (reader.NodeType)
                {
                    // Each closing tag ends the content with the END byte 0x01. Empty elements
                    // never reach this case, so they get no END.
                    case XmlNodeType.EndElement:
                        writer.WriteEndElement();
                        wbXml.Add(0x01);
                        break;
                    case XmlNodeType.Element:
                        byte token;
                        // The code pages hold local names, so a prefixed element (e:Subject) is found too.
                        //write code page switch if needed
                        if (reader.NamespaceURI.EqualsInvariant(currentCodePage.Name) &&
                            currentCodePage.words.ContainsKey(reader.LocalName))
                        {
                            //if the word is on the same code page, we're done
                            token = currentCodePage.words[reader.LocalName];
                        }
                        else
                        {
                            // This branch runs when the namespace differs or the word is missing
                            // from the current page. Only a namespace change moves to another
                            // page, so an unknown word in the current namespace fails at the next
                            // check.
                            if (!reader.NamespaceURI.EqualsInvariant(currentCodePage.Name))
                            {
                                currentCodePage = SwitchCodePage(reader.NamespaceURI);
                            }
                            // SwitchCodePage returns null for an unknown namespace, which also
                            // throws here, and currentCodePage is left null afterwards.
                            if (currentCodePage == null || !currentCodePage.words.ContainsKey(reader.LocalName))
                            {
                                throw new Exception("Could not find code page containing word '" + reader.LocalName + "'");
                            }

                            // 0x00 is the page-switch token, followed by the page's byte from
                            // pageNumberMap.
                            wbXml.Add(0x00);//add in code page switcher
                            if (!tokens.pageNumberMap.ContainsKey(currentCodePage))
                            {
                                throw new Exception("Could not find word for '" + currentCodePage + "'");
                            }
                            wbXml.Add(tokens.pageNumberMap[currentCodePage]);

                            if (!currentCodePage.words.ContainsKey(reader.LocalName))
                            {
                                throw new Exception("Could not find token for '" + reader.LocalName + "'");
                            }
                            token = currentCodePage.words[reader.LocalName];
                        }

                        // Elements with content get bit 0x40 set, so the decoder expects children
                        // and an END; for example, token 0x05 becomes 0x45. Empty elements keep
                        // the bare token.
                        if (!reader.IsEmptyElement)
                        {
                            // The rewritten XML uses the code page name as the namespace and drops
                            // any prefix from the input.
                            writer.WriteStartElement(reader.LocalName, currentCodePage.Name);
                            wbXml.Add((byte)(token | 64));
                        }
                        else
                        {
                            writer.WriteElementString(reader.LocalName, currentCodePage.Name, "");
                            wbXml.Add(token);
                        }

                        break;
                    // Significant whitespace and text are both written as inline strings: 0x03,
                    // then the UTF-8 bytes, then a 0x00 terminator.
                    case XmlNodeType.SignificantWhitespace:
                        wbXml.Add(0x03);//write inline string token
                        foreach (byte b in enc.GetBytes(reader.Value))
                        {
                            wbXml.Add(b);
                        }
                        wbXml.Add(0x00);//null terminate string

                        // Only the readable copy is shortened: a value over 32 characters becomes
                        // its first 30 plus "...", so a 40-character value shows as 33 characters
                        // while its WBXML keeps all 40.
                        if (reader.Value.Length > 32)
                        {
                            writer.WriteString(reader.Value.Substring(0, 30) + "...");
                        }
                        else
                        {
                            writer.WriteString(reader.Value);
                        }
                        break;
                    case XmlNodeType.Text:
                        wbXml.Add(0x03);//write inline string token
                        foreach (byte b in enc.GetBytes(reader.Value))
                        {
                            wbXml.Add(b);
                        }
                        wbXml.Add(0x00);//null terminate string
                        if (reader.Value.Length > 32)
                        {
                            writer.WriteString(reader.Value.Substring(0, 30) + "...");
                        }
                        else
                        {
                            writer.WriteString(reader.Value);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Searches pageNumberMap's pages in order for one whose Name matches the namespace by
        /// EqualsInvariant, and returns the first match or null.
        /// </summary>
        private CodePage SwitchCodePage(string name)
        {
            foreach (CodePage page in tokens.pageNumberMap.Keys)
            {
                if (name.EqualsInvariant(page.Name))
                {
                    return page;
                }
            }
            return null;
        }

        private CodePage FindCodePage(string word)
        {
            foreach (CodePage page in tokens.pageNumberMap.Keys)
            {
                foreach (string p in page.words.Keys)
                {
                    if (p.EqualsInvariant(word))
                    {
                        return page;
                    }
                }
            }
            return null;
        }
    }
}

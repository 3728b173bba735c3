/*
 * Turns a FolderSync XML document into WBXML and prints it as spaced hex bytes. It then runs the
 * ActiveSync OPTIONS headers through a hosted HttpContext whose worker request prints each header
 * to the console.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using EvbeDex.ActiveSync;

namespace Examples
{
    /// <summary>A FolderSync reply as WBXML in hex, and the OPTIONS headers a client is sent.</summary>
    public static class ActiveSyncExample
    {
        /// <summary>Prints each response header as the web host sends it.</summary>
        private class ConsoleWorkerRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// The response body goes into a StringWriter that is never read, so only headers reach
            /// the console.
            /// </summary>
            public ConsoleWorkerRequest() : base("/", Path.GetTempPath(), "Microsoft-Server-ActiveSync", "", new StringWriter()) { }
            public override string GetHttpVerbName() { return "OPTIONS"; }
            public override void SendKnownResponseHeader(int index, string value) { Console.WriteLine(GetKnownResponseHeaderName(index) + ": " + value); }
            public override void SendUnknownResponseHeader(string name, string value) { Console.WriteLine(name + ": " + value); }
        }

        public static void Run(string[] args)
        {
            string xml = "<FolderSync xmlns=\"FolderHierarchy\"><Status>1</Status><SyncKey>1</SyncKey><Changes><Count>1</Count>"
                + "<Add><ServerId>1</ServerId><ParentId>0</ParentId><DisplayName>Inbox</DisplayName><Type>2</Type></Add></Changes></FolderSync>";
            // xml is passed by ref, so the next line prints it as Translate left it.
            byte[] wbxml = new WbXmlWriter().Translate(ref xml);
            Console.WriteLine(xml);
            // BitConverter gives pairs such as 0A-1B, and the dashes become spaces.
            Console.WriteLine(BitConverter.ToString(wbxml).Replace("-", " "));
            Console.WriteLine();
            HttpContext context = new HttpContext(new ConsoleWorkerRequest());
            Protocol.AddOptionsHeaders(context);
            // Flush makes the host send the headers through the overridden Send...ResponseHeader
            // methods.
            context.Response.Flush();
        }
    }
}

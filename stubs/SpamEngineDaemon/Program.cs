// Stand-in for the anti-spam engine's HTTP daemon: it listens on 127.0.0.1 at the port given
// as its argument, reads each classification request (headers, then Content-Length bytes of
// classifier headers and the message), and answers with X-CTCH-Spam and X-CTCH-RefID lines
// computed from the message by the engine stand-in's verdict, then closes the connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ASAPCOMLib;

namespace SpamEngineDaemon
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string headers = ReadHeaders(stream);
                if (headers == null)
                    return;
                int length = 0;
                foreach (string line in headers.Split('\n'))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line.Substring(15).Trim());
                byte[] body = new byte[length];
                int read = 0, n;
                while (read < length && (n = stream.Read(body, read, length - read)) > 0)
                    read += n;
                string text = Encoding.ASCII.GetString(body, 0, read);
                int score;
                ASAPClassifications verdict = MessageVerdict.Classify(text, out score);
                string reply = "HTTP/1.0 200 OK\r\n\r\nX-CTCH-PVer: 0000001\r\nX-CTCH-Spam: " + Level(verdict)
                    + "\r\nX-CTCH-RefID: " + MessageVerdict.RefID(text, score) + "\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string Level(ASAPClassifications verdict)
        {
            switch (verdict)
            {
                case ASAPClassifications.asapConfirmed: return "Confirmed";
                case ASAPClassifications.asapProbable: return "Bulk";
                case ASAPClassifications.asapSuspected: return "Suspected";
                case ASAPClassifications.asapNeutral: return "Unknown";
                default: return "Nonspam";
            }
        }

        private static string ReadHeaders(Stream stream)
        {
            StringBuilder headers = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                headers.Append((char)b);
                if (headers.Length >= 4 && headers.ToString(headers.Length - 4, 4) == "\r\n\r\n")
                    return headers.ToString();
                if (headers.Length >= 2 && headers.ToString(headers.Length - 2, 2) == "\n\n")
                    return headers.ToString();
            }
            return null;
        }
    }
}

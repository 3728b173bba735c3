using System;
using System.Collections;
using System.Net.Sockets;
using System.Text;

namespace EvbeDex.Common.FTP
{
    /// <summary>
    /// Sends commands over the FTP control connection and reads the server's replies.
    /// </summary>
    internal class CommandResponseProtocol
    {
        protected Ftp m_FtpClient;

        public CommandResponseProtocol()
        {
        }

        /// <summary>
        /// The whole command goes through a single Send; a result of 0 or -1 counts as failure.
        /// </summary>
        internal void SendCommand(string cmd)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            m_FtpClient.FireDebug(cmd, Weldatia.Net.DebugModes.Normal);

            char[] chars = cmd.ToCharArray();
            // ASCII encoding gives one byte per char, so the buffer length equals the character
            // count.
            byte[] buffer = new byte[chars.Length];
            encoding.GetBytes(chars, 0, chars.Length, buffer, 0);

            int sent = m_FtpClient.ControlSocket.Send(buffer, 0, buffer.Length, SocketFlags.None);
            if (sent == -1 || sent == 0)
                throw new Exception("Value " + sent.ToString() + " returned from Socket.Send");
        }

        internal Array ReadResponse(ref string response, ref int code)
        {
            ArrayList lines = new ArrayList();
            byte[] buffer = new byte[200];
            int received;
            LineBuffer lineBuffer = m_FtpClient.ControlBuffer;
            ASCIIEncoding encoding = new ASCIIEncoding();
            bool lastLineRead = false;

            // Data is read in 200-byte chunks until a final reply line arrives; a multi-line reply
            // can arrive over several chunks. The connection keeps one buffer, so lines that came
            // in the same read as an earlier reply are parsed first.
            received = 0;
            // One reader at a time: Abort may read while a transfer method waits for its reply.
            lock (lineBuffer)
            do
            {
                {
                    string line = new string(encoding.GetChars(buffer, 0, received));
                    lineBuffer.Write(line);

                    while ((line = lineBuffer.ReadLine()) != null)
                    {
                        // An empty line stops parsing of this chunk, and reading continues with
                        // the next Receive.
                        if (line.Length == 0)
                            break;

                        m_FtpClient.FireDebug(line, Weldatia.Net.DebugModes.Normal);
                        lines.Add(line);

                        // A reply ends with a line that starts with three digits not followed by a dash
                        if (line.Length >= 3 && (line.Length == 3 || line[3] != '-')
                            && line[0] >= '0' && line[0] <= '9'
                            && line[1] >= '0' && line[1] <= '9'
                            && line[2] >= '0' && line[2] <= '9')
                        {
                            lastLineRead = true;
                            break;
                        }
                    }
                }
            }
            while (!lastLineRead && (received = m_FtpClient.ControlSocket.Receive(buffer, buffer.Length, SocketFlags.None)) > 0);

            // The code is taken from the first line only. If no line was read, lines[0] throws.
            response = (string)lines[0];
            if (response.Length >= 3)
            {
                try
                {
                    // When the first three characters are not digits, code keeps its earlier
                    // value; it is not reset.
                    code = Convert.ToInt32(response.Substring(0, 3));
                }
                catch (FormatException)
                {
                    // leave the code unchanged
                }
            }
            else
            {
                // A first line shorter than three characters gives code -1.
                code = -1;
            }

            return lines.ToArray();
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Weldatia.Net;

namespace EvbeDex.Common.FTP
{
	/// <summary>
	/// FTP client. Each call runs its method class over the control connection, waiting at most
	/// Timeout seconds, rethrows the method's exception and returns its result. Data connections
	/// are passive.
	/// </summary>
	public class Ftp
	{
		public enum States
		{
			NotConnected,
			Connected,
			ReadingServerResponse,
			GettingDirectoryList,
			PuttingFile,
			GettingFile,
			SettingType,
			RenamingFile,
			GettingCurrentDirectory
		}

		public enum TransferTypes
		{
			ASCII,
			Binary
		}

		public delegate void StateChangedHandler(Ftp ftp, States state);
		public delegate void DirectoryItemHandler(Ftp ftp, string line);
		public delegate void ProgressHandler(Ftp ftp, int bytesTransferred);

		public event StateChangedHandler StateChanged;
		public event DebugEventHandler Debug;
		public event DirectoryItemHandler DirectoryItem;
		public event ProgressHandler Progress;

		/// <summary>Seconds a call may take before it fails with socket error 10060</summary>
		public int Timeout = 30;
		public TransferTypes TransferType = TransferTypes.Binary;

		internal Weldatia.Net.Sockets.Socket ControlSocket;
		internal Weldatia.Net.Sockets.Socket m_DataSocket;
		/// <summary>Reply text received on the control connection and not yet parsed</summary>
		internal LineBuffer ControlBuffer = new LineBuffer();
		/// <summary>Set by Abort; a transfer that ends then leaves the control replies to it</summary>
		internal volatile bool Aborting;
		private States m_State = States.NotConnected;

		public States State
		{
			get { return m_State; }
		}

		internal void FireStateChanged(States state)
		{
			m_State = state;
			if (StateChanged != null)
				StateChanged(this, state);
		}

		internal void FireDebug(string text, DebugModes mode)
		{
			if (Debug != null)
				Debug(this, text, mode);
		}

		internal void FireDirectoryItem(string line)
		{
			if (DirectoryItem != null)
				DirectoryItem(this, line);
		}

		internal void FireProgress(int bytesTransferred)
		{
			if (Progress != null)
				Progress(this, bytesTransferred);
		}

		private static void Run(TimedMethod method)
		{
			method.Start();
			if (method.Exception != null)
				throw method.Exception;
		}

		/// <summary>
		/// Connects to the server and reads its greeting, which must be 220
		/// </summary>
		public string[] Connect(string host, int port)
		{
			ControlSocket = new Weldatia.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ControlSocket.Connect(host, port);
			ControlBuffer = new LineBuffer();
			FireStateChanged(States.Connected);
			return Expect(ReadResponse(), 220);
		}

		/// <summary>
		/// Logs in with USER and PASS
		/// </summary>
		public void Login(string user, string password)
		{
			string[] reply = SendCommand("USER " + user);
			if (ReplyCode(reply) == 331)
				reply = SendCommand("PASS " + password);
			Expect(reply, 230);
		}

		/// <summary>
		/// Sends a command and returns the lines of its reply, whatever its code
		/// </summary>
		public string[] SendCommand(string command)
		{
			Run(new SendFtpCommandMethod(this, command, Timeout));
			return ReadResponse();
		}

		/// <summary>
		/// Reads the next reply from the control connection
		/// </summary>
		public string[] ReadResponse()
		{
			ReadServerResponseMethod method = new ReadServerResponseMethod(this, Timeout);
			Run(method);
			return Lines(method.m_ResponseStrings);
		}

		public void SetType(TransferTypes type)
		{
			TransferType = type;
			Run(new SetTypeMethod(this, type, Timeout));
		}

		public string GetCurrentDirectory()
		{
			GetCurrentDirectoryMethod method = new GetCurrentDirectoryMethod(this, Timeout);
			Run(method);
			return method.m_Directory;
		}

		/// <summary>
		/// The lines of LIST for the path (the current directory when empty)
		/// </summary>
		public string[] GetDirList(string path)
		{
			GetDataSocketMethod open = new GetDataSocketMethod(this, ("LIST " + path).Trim(), Timeout);
			Run(open);
			m_DataSocket = open.m_DataSocket;
			GetDirListMethod method = new GetDirListMethod(this, Timeout);
			try
			{
				Run(method);
			}
			finally
			{
				m_DataSocket.Close();
				m_DataSocket = null;
			}
			return Lines(method.m_DirList);
		}

		/// <summary>
		/// Downloads a file into the stream, from restartPosition on when it is above 0
		/// </summary>
		public void GetFile(string remoteFile, Stream destination, int restartPosition = 0)
		{
			Run(new GetFileMethod(this, "RETR " + remoteFile, destination, restartPosition, Timeout));
		}

		public IAsyncResult BeginGetFile(string remoteFile, Stream destination, AsyncCallback callback, object state)
		{
			Weldatia.Net.AsyncResult ar = new Weldatia.Net.AsyncResult(callback, state);
			GetFileMethod method = new GetFileMethod(this, "RETR " + remoteFile, destination, Timeout, ar);
			new Thread(method.Start) { IsBackground = true }.Start();
			return ar;
		}

		public void EndGetFile(IAsyncResult ar)
		{
			ar.AsyncWaitHandle.WaitOne();
			Exception e = ((Weldatia.Net.AsyncResult)ar).AsyncException;
			if (e != null)
				throw e;
		}

		/// <summary>
		/// Uploads the stream with STOR, or APPE when appending, from restartPosition on when it
		/// is above 0
		/// </summary>
		public void PutFile(string remoteFile, Stream source, bool append, int restartPosition = 0)
		{
			Run(new PutFileMethod(this, (append ? "APPE " : "STOR ") + remoteFile, source, restartPosition, Timeout));
		}

		public void DeleteFile(string remoteFile)
		{
			Run(new DeleteFileMethod(this, remoteFile, Timeout));
		}

		public void Rename(string from, string to)
		{
			Run(new RenameMethod(this, from, to, Timeout));
		}

		/// <summary>
		/// Sends ABOR; the server must answer that a transfer was aborted (4xx)
		/// </summary>
		public void Abort()
		{
			Run(new AbortMethod(this, Timeout));
		}

		public void Quit()
		{
			try
			{
				SendCommand("QUIT");
			}
			finally
			{
				ControlSocket.Close();
				FireStateChanged(States.NotConnected);
			}
		}

		private static string[] Lines(Array lines)
		{
			string[] copy = new string[lines.Length];
			Array.Copy(lines, copy, lines.Length);
			return copy;
		}

		private static int ReplyCode(string[] reply)
		{
			int code;
			return reply.Length > 0 && reply[0].Length >= 3 && int.TryParse(reply[0].Substring(0, 3), out code) ? code : -1;
		}

		private static string[] Expect(string[] reply, int code)
		{
			if (ReplyCode(reply) != code)
				throw new ProtocolException(string.Join("\r\n", reply), ReplyCode(reply));
			return reply;
		}
	}
}

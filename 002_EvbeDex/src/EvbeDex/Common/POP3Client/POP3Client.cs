namespace EvbeDex.Common.POP3Client
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Collections.Generic;
	using ClientConnectionSync = EvbeDex.Common.SmtpClient.ClientConnection;

	/// <summary>
	/// Runs one POP3 session (connect, USER/PASS, download, optional delete, QUIT) and writes each
	/// message to its own .eml file in the store folder. Results are reported through events, and
	/// the session can run on a worker thread.
	/// </summary>
	public class POP3Client
	{
		#region private definitions
		const byte qMarkByte = 0x3f;
		const byte newLineByte = 0x0A;
		private FailureDelegate POP3ConnectionFailEvent;
		private FailureDelegate POP3LoginFailEvent;
		private FailureDelegate POP3DownloadFailEvent;
		#endregion

		#region Public events
		public event LogDelegate logEvent;

		public event FailureDelegate OnConnectionFailure
		{
			add
			{
				POP3ConnectionFailEvent += value;
			}
			remove
			{
				POP3ConnectionFailEvent -= value;
			}
		}

		public event FailureDelegate OnLoginFailure
		{
			add
			{
				POP3LoginFailEvent += value;
			}
			remove
			{
				POP3LoginFailEvent -= value;
			}
		}

		public event FailureDelegate OnDownloadFailure
		{
			add
			{
				POP3DownloadFailEvent += value;
			}
			remove
			{
				POP3DownloadFailEvent -= value;
			}
		}

		public event MessageReceivedDelegate messageReceivedEvent;

		public event SessionCompletedEvent sessionCompletedEvent;
		#endregion

		#region Private fields

		private string storeFolder = ""; // folder where retrieved messages are stored.
		public PopSessionCompletionStatus completionStatus = PopSessionCompletionStatus.Unknown;
		private PopCommandType lastPopCommand = PopCommandType.None;
		public object UserData;
		public POP3ClientAccountSettings settings;
		private ClientConnectionSync clientConnection;
		private Thread runThread;
		private bool success; // indicate if there were any errors in the session

		private bool messageCountRetrieved;
		private uint messageCount;
		/// <summary>
		/// STAT runs once per session, on first read. If STAT fails the count stays 0 and the flag
		/// stays false, so the next read sends STAT again.
		/// </summary>
		private uint MessageCount
		{
			get { 
				if(!messageCountRetrieved)
				{
					messageCount = GetMessageCount();
				}
				return messageCount;
			}
		}

		public string StoreFolder
		{
			get { return storeFolder; }
		}

		public bool Success
		{
			get { return success; }
		}
		#endregion

		#region Timeouts

		/// <summary>
		/// Shared by every instance, in milliseconds. QUIT waits 5000 ms instead.
		/// </summary>
		public static int timeout = 60000; //default to 1 minute(60 seconds)(*1000 milliseconds/sec)

		// Object used to lock DoPOPRetrieval to avoid starting concurrent threads
		private object threadStartLockObj = new object();

		#endregion

		public string LastTestResult = "";

		// need to keep track of end of data in 4 byte blocks (\r\n.\r\n)
		public enum PopDataState
		{
			None = 0,
			LineStart = 1,
			FirstDot = 2
		}
		/// <summary>
		/// Set to LineStart at each RETR because the first data byte after the +OK line begins a line.
		/// </summary>
		PopDataState dataState = PopDataState.LineStart;

		#region Constructor
		public POP3Client(POP3ClientAccountSettings settings, string storeFolder)
		{
			this.settings = settings;
			this.storeFolder = storeFolder;
		}
		#endregion

		#region Public functions

		/// <summary>
		/// Connects and logs in, then quits without touching any mail. On failure LastTestResult
		/// holds a short reason code. The connection is always closed and cleared afterwards.
		/// </summary>
		public bool TestConnection()
		{
			LastTestResult = "";
			try
			{
				if (!Connect())
				{
					LastTestResult = "CouldNotConnect";
					return false;
				}

				if(!Login())
				{
					LastTestResult = "LoginFailed";
					return false;
				}

				Quit();
				return true;
			}
			finally
			{
				if (clientConnection != null)
				{
					clientConnection.Close();
				}
				clientConnection = null;
			}
		}

		/// <summary>
		/// Calling this while a retrieval thread is still alive does nothing. The lock stops two
		/// callers from both seeing no live thread and starting two sessions.
		/// </summary>
		public void StartPOPRetrieval()
		{
			lock(threadStartLockObj)
			{
				if ((runThread != null) && (runThread.IsAlive))
				{
					return;
				}

				runThread = new Thread(new ThreadStart(DoPOPRetrieval));
				runThread.Start();
			}
		}
		#endregion

		#region POP Retrieval process
		/// <summary>
		/// clientStatus counts the stages that completed: 0 means failure at connect, 1 at login, 2
		/// at retrieval. The catch block uses it to pick which failure event to raise.
		/// </summary>
		public void DoPOPRetrieval()
		{
			int clientStatus = 0; // a status value used for error reporting

			try
			{
				success = false;
				messageCountRetrieved = false;
				bool cmdOk = Connect();
				if (!cmdOk)
				{
					// Connect logs its own events
					return;
				}
				clientStatus++;

				cmdOk = Login();
				if (!cmdOk)
				{
					// Login logs its own events
					return;
				}
				clientStatus++;
				cmdOk = RetrieveMessages();
				if (!cmdOk)
				{
					// RetrieveMessages logs its own events
					return;
				}
				// A result from DeleteAllMessages does not affect success. Failed deletes are
				// reported only through the download failure event.
				if(settings.deleteOption == POP3ClientAccountSettings.DeleteOptions.DeleteMailAtEndOfSession)
				{
					cmdOk = DeleteAllMessages();
				}
				clientStatus++;

				Quit();
				success = true;
			}
			catch (ThreadInterruptedException)
			{
				completionStatus = PopSessionCompletionStatus.Exception;
			}
			catch(Exception exLoop)
			{
				completionStatus = PopSessionCompletionStatus.Exception;
				switch(clientStatus)
				{
					case 0:
					{
						// failed at connect
						if (POP3ConnectionFailEvent != null)
						{
							POP3ConnectionFailEvent(string.Format("Exception: {0}", exLoop.Message), settings);
						}
						break;
					}
					case 1:
					{
						// failed at login
						if (POP3LoginFailEvent != null)
						{
							POP3LoginFailEvent(string.Format("Exception: {0}", exLoop.Message), settings);
						}
						break;
					}

					case 2:
					{
						// failed at main section (retreive messages)
						if (POP3DownloadFailEvent != null) 
						{
							POP3DownloadFailEvent(string.Format("Exception: {0}", exLoop.Message), settings);
						}
						break;
					}
				}
				LogException(exLoop);

				if (clientConnection != null && clientConnection.IsConnected)
				{
					Quit();
					return;
				}
			}
			finally
			{
				if (clientConnection != null)
				{
					clientConnection.Close();
				}
				clientConnection = null;
				// Raised on every path, including the early returns, after the connection has
				// already been closed and nulled.
				if (sessionCompletedEvent != null)
				{
					sessionCompletedEvent(this);
				}
			}
		}

		// This is a method to connect a SocketConnection object to a host
		private bool Connect()
		{
			string IPAddress = settings.server;
			if (!Parser.VerifyIP(IPAddress))
			{
				IPAddress = DnsLookup.ResolveHostName(settings.server); // resolve the server value in the POP3Account to an IP address
			}
			if (IPAddress.Length == 0)
			{
				//no IP address returned from lookup...
				return false;
			}
			bool replyOK = false;
			string replyText = "";
			try
			{
				clientConnection = new ClientConnectionSync(IPAddress, settings.port);//create new client connection object
				clientConnection.hostName = settings.server;
				clientConnection.UseSSL = settings.UseSSL;
				clientConnection.Connect(1); //make the connection, 1 retry
				if(clientConnection.IsConnected == true)//is connected?
				{
					if (logEvent != null)
					{
						logEvent(string.Format("[{0}:{1}] Connection to {2}:{3} succeeded", settings.server, settings.userName, IPAddress, settings.port));
					}

					// Get the greeting and test if it is an OK connection:
					// use singleLineResponseReader because process method needs access to connection between all these responses is received
					if(GetSingleLineResponse(timeout,ref replyOK, ref replyText) == false)
					{
						// session timeout
						if (logEvent != null)
						{
							logEvent(string.Format("[{0}:{1}] Could not understand servers response to connection", settings.server, settings.userName));
						}
						if (POP3ConnectionFailEvent != null)
						{
							POP3ConnectionFailEvent("Could not understand servers response to connection", settings);
						}
						return false; 
					}

					//if the server responds with a -ERR, it is telling us they don't accept connections, session end
					if(replyOK == false)
					{
						if (logEvent != null)
						{
							logEvent(string.Format("[{0}:{1}] Server rejected connection, replied \"{2}\".", settings.server, settings.userName, replyText));
						}
						if (POP3ConnectionFailEvent != null)
						{
							POP3ConnectionFailEvent(string.Format("Server rejected connection, replied \"{0}\"", replyText), settings);
						}
						return false;
					}
				}
				else
				{
					//cannot connect
					if (logEvent != null)
					{
						logEvent(string.Format("[{0}:{1}] Connection to {2} failed", settings.server, settings.userName, IPAddress));
					}
					if (POP3ConnectionFailEvent != null)
					{
						POP3ConnectionFailEvent(string.Format("Connection to {0} failed", IPAddress), settings);
					}
				}
			}
			catch
			{
				if (clientConnection != null)
				{
					clientConnection.Close();
					clientConnection = null;
				}
				if (logEvent != null)
				{
					logEvent(string.Format("[{0}:{1}] Connection to {2} failed", settings.server, settings.userName, IPAddress));
				}
				if (POP3ConnectionFailEvent != null)
				{
					POP3ConnectionFailEvent(string.Format("Connection to {0} failed", IPAddress), settings);
				}
				return false;
			}

			if (clientConnection == null)
			{
				return false;
			}
			return clientConnection.IsConnected;
		}

		/// <summary>
		/// Sends USER and then PASS, each of which must get +OK. PASS is masked in the log by
		/// SendCommand.
		/// </summary>
		private bool Login()
		{
			try
			{
				string userCommand = string.Format("USER {0}\r\n", settings.userName);
				string passCommand = string.Format("PASS {0}\r\n", settings.password);

				if (!SendSingleLineCommand(userCommand, PopCommandType.User))	// implies failing logging
				{
					if (logEvent != null)
					{
						logEvent(string.Format("[{0}:{1}] Login with username \"{2}\" failed.", settings.server, settings.userName, settings.userName));
					}
					if (POP3LoginFailEvent != null)
					{
						POP3LoginFailEvent(string.Format("[{0}:{1}] Login with username \"{2}\" failed.", settings.server, settings.userName, settings.userName), settings);
					}
					return false;
				}
				if (!SendSingleLineCommand(passCommand, PopCommandType.Pass))	// implies failing logging
				{
					if (logEvent != null)
					{
						logEvent(string.Format("[{0}:{1}] Login failed.", settings.server, settings.userName));
					}
					if (POP3LoginFailEvent != null)
					{
						POP3LoginFailEvent(string.Format("[{0}:{1}] Login failed.", settings.server, settings.userName), settings);
					}
					return false;
				}
			}
			catch(Exception ex)
			{
				LogException(ex);
				return false;
			}
			return true;
		}

		private bool RetrieveMessages()
		{
			if (settings.deleteOption == POP3ClientAccountSettings.DeleteOptions.LeaveMailOnServer)
			{
				// will use UIDL command to retrieve new messages only.
				return RetrieveNewMessages();
			}
			else
			{
				// Download and delete all messages.
				if (!RetrieveAllMessages())
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Message numbers run from 1 to the STAT count. With DeleteMailAsItDownloads, each message
		/// is deleted right after it downloads. If a delete fails, the session is torn down and
		/// rebuilt, and the same message is deleted once more. The outcome of that retry is ignored.
		/// The QUIT of that session removed the messages before it, so from then on message i is
		/// number i - renumbered.
		/// </summary>
		private bool RetrieveAllMessages()
		{
			uint renumbered = 0;
			//get number of messages in mailbox from STAT command
			if (MessageCount > 0)
			{
				//each message that is retrieved will trigger a new RETR to be sent until we have retrieved all the messages
				for(uint i = 1; i <= MessageCount; i++)
				{
					if (!RetrieveMessage(i - renumbered))
					{
						if (POP3DownloadFailEvent != null)
						{
							POP3DownloadFailEvent(string.Format("Failed to download message index {0}", i), settings);
						}
						return false;
					}

					if (settings.deleteOption == POP3ClientAccountSettings.DeleteOptions.DeleteMailAsItDownloads)
					{
						// if the delete fails, quit and log back in...
						if (!DeleteMessage(i - renumbered))
						{
							bool loggedInAgain = false;
							try
							{
								Quit();
							}
							catch
							{
							}
							Thread.Sleep(1);
							if (Connect())
							{
								if (Login())
								{
									loggedInAgain = true;
								}
							}
							if (loggedInAgain)
							{
								renumbered = i - 1;
								DeleteMessage(i - renumbered);
							}
						}
					}
				}
			}
		
			return true;
		}

		/// <summary>
		/// Downloads only the uids not listed in the history file. The history is rewritten when
		/// new mail arrived or when the server count differs from the stored count, for example
		/// after mail was removed elsewhere. A failed RETR is reported and ends the downloads, since
		/// the connection may be out of step; that uid and the new ones after it stay unknown, so
		/// they are fetched next time.
		/// </summary>
		private bool RetrieveNewMessages()
		{
			string uidlPath = Path.Combine(storeFolder, "uidl.dat");
			if (settings.uidlPath.Length > 0)
			{
				uidlPath = settings.uidlPath;
			}


			// set up a hash table so we can check quickly after the uidl before
			Dictionary<string, uint> uidlHT = new Dictionary<string, uint>();
			uint priorUidlCount = LoadUidlFile(uidlPath, uidlHT);


			bool NewMessages = false;

			List<UidlEntry> uidlList = new List<UidlEntry>();
			if (!GetUidlList(uidlList))
			{
				if (POP3DownloadFailEvent != null)
				{
					POP3DownloadFailEvent("Failed to run the UIDL command", settings);
				}
				return false;
			}

			//for each message on the server not in our UIDL history, download
			foreach (UidlEntry uidle in uidlList)
			{
				if (!uidlHT.ContainsKey(uidle.uid))
				{
					//not found in the hashtable, must be a new message so download...
					if (!RetrieveMessage(uidle.index))
					{
						if (POP3DownloadFailEvent != null)
						{
							POP3DownloadFailEvent(string.Format("Failed to download message index {0}", uidle.index), settings);
						}
						uidlList.RemoveAll(u => u.index >= uidle.index && !uidlHT.ContainsKey(u.uid));
						NewMessages = true;
						break;
					}

					NewMessages = true;
				}
			}
			if (NewMessages || (priorUidlCount != uidlList.Count))
			{
				//if any new messages were found, write out a new UIDL file
				using (BinaryWriter uidlWriter = new BinaryWriter(File.OpenWrite(uidlPath)))
				{
					//Write out the UIDL file with server indexes and UIDLs
					uidlWriter.Write(uidlList.Count);
					foreach (UidlEntry uidle in uidlList)
					{
						uidlWriter.Write(uidle.index);
						uidlWriter.Write(uidle.uid);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Parses lines of the form "&lt;index&gt; &lt;uid&gt;" until a lone ".". The first line
		/// must start with '+'. Lines that do not split into exactly two parts, or whose index is
		/// not a uint, are skipped. A timeout before the "." returns false.
		/// </summary>
		private bool GetUidlList(List<UidlEntry> uidlList)
		{
			string[] response = new string[0];
			bool readingData = false;

			SendCommand("UIDL\r\n", PopCommandType.Uidl);

			//continue reading the response in a loop
			while (GetMultiLineResponse(timeout, out response))
			{
				foreach (string strLine in response)
				{
					if (!readingData)
					{
						char status = ' ';
						if (strLine.Length > 0)
						{
							status = strLine[0];
						}
						if (status == '-')
						{
							if (logEvent != null)
							{
								logEvent(string.Format("[{0}:{1}] UIDL command rejected.  Server responded with {2}", settings.server, settings.userName, strLine));
							}
							return false;
						}
						else if (status != '+')
						{
							if (logEvent != null)
							{
								logEvent(string.Format("[{0}:{1}] Invalid response to UIDL command.  Server responded with {2}", settings.server, settings.userName, strLine));
							}
							return false;
						}
						else
						{
							readingData = true;
						}
					}
					else
					{
						//while data left to read, not a '.' (which signals the end)
						string line = strLine.Trim();
						if(line == ".")
						{
							//already got all the lines, kill the loop
							return true;
						}
						else
						{
							//parse the data received into messageindex and uid array
							uint ServerIndex = 0;
							string uid = "";

							string[] lineParts = line.Split(' ');
							if (lineParts.Length == 2)
							{
								uid = lineParts[1];
								if (uint.TryParse(lineParts[0], out ServerIndex))
								{
									uidlList.Add(new UidlEntry(ServerIndex, uid));
								}
							}
						}
					}
				} //end foreach
			}
			SessionTimeout();
			return false;
		}

		/// <summary>
		/// The file layout is a uint32 count, then for each entry a uint32 index and a
		/// length-prefixed string uid. A duplicate uid keeps the last index. On a read error the
		/// count from the header is still returned, even if only part of the entries loaded.
		/// </summary>
		private uint LoadUidlFile(string uidlFile, Dictionary<string, uint> uidlHT)
		{
			uint found = 0;
			if (File.Exists(uidlFile))
			{
				try
				{
					using (BinaryReader br = new BinaryReader(File.OpenRead(uidlFile)))
					{
						found = br.ReadUInt32();
						string key = "";
						uint val = 0;

						//for each entry in the history, store the server index keyed by uid for quick search later
						for (uint i = 1; i <= found; i++)
						{
							val = br.ReadUInt32();
							key = br.ReadString();
							uidlHT[key] = val;
						}
					} //using
				}
				catch
				{
					// uidl file might be corrupt or something... ignore any error...
				}
			}
			return found;
		}

		/// <summary>
		/// Writes one message to a new GUID-named .eml file. The status line is assembled byte-wise
		/// across receives, and any bytes after its LF are shifted to the front of the buffer as
		/// message data. Returns true only once the end marker is seen. On a timeout or error the
		/// partial file is left on disk.
		/// </summary>
		private bool RetrieveMessage(uint messageIndex)
		{
			string retrieveCommand = string.Format("RETR {0}\r\n", messageIndex);
			string filename = Path.Combine(storeFolder, string.Format("{0}.eml", Guid.NewGuid().ToString().Replace("-", "")));

			// send the retrieve command
			SendCommand(retrieveCommand, PopCommandType.Retr);
			dataState = PopDataState.LineStart;

			byte[] buffer = new byte[1000];
			bool messageDataStarted = false;
			int bytesReceived = 0;
			string replyText = "";

			Stream ms = null;
			BinaryWriter bw = null;
			try
			{
				//
				// Open the output file for the message, no other access allowed while writing
				ms = new BufferedStream(File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None));
				bw = new BinaryWriter(ms);

				//
				// read the reply and the message data, this may
				//	block on slow connections.
				//
				while (true)
				{
					// read the response...
					if (!messageDataStarted)
					{
						// read status from message response...
						bytesReceived = clientConnection.Receive(buffer, timeout);
						if (bytesReceived == -1)
						{
							// session timeout
							if (logEvent != null)
							{
								logEvent(string.Format("[{0}:{1}] Timed out waiting for message data", settings.server, settings.userName));
							}
							return false;
						}

						// parsing based on least common byte so we can bail out
						//	early in most cases and there should be less wastage
						//	on calls to encoding routines
						int i;
						for (i = 0; i < bytesReceived; i++)
						{
							//parsing
							if (buffer[i] == 0) // sometimes the isp will send a null byte (0x00), very bad in string parsing so replace with '?'
								buffer[i] = qMarkByte;
							if (buffer[i] == newLineByte)
							{
								replyText += System.Text.Encoding.ASCII.GetString(buffer, 0, i + 1).Trim();

								// shouldn't be so short, fail it...
								if (replyText.Length < 3)
								{
									return false;
								}

								//look for ok
								if (replyText[0] == '+')
								{
									//start section to read message data into the file...
									// move the remaining bytes to the start of the buffer
									int j = 0;
									for (int k = i + 1; k < bytesReceived; k++)
									{
										buffer[j++] = buffer[k];
									}
									bytesReceived = j;
									messageDataStarted = true;
									break;
								}
								//otherwise look for error
								else if (replyText[0] == '-' && replyText.Length >= 4)
								{
									if (logEvent != null)
									{
										logEvent(string.Format("[{0}:{1}] Retrieve message failed.  Command: \"{2}\".  Server response: \"{3}\"", settings.server, settings.userName, retrieveCommand, replyText));
									}
								}
								else
								{
									if (logEvent != null)
									{
										logEvent(string.Format("[{0}:{1}] Retrieve message failed.  Command: \"{2}\".  Server response: \"{3}\"", settings.server, settings.userName, retrieveCommand, replyText));
									}
								}
								return false;
							}
						}
						//
						// no terminator, keep it around for the previous portion of the reply
						//
						if (!messageDataStarted)
						{
							replyText += System.Text.Encoding.ASCII.GetString(buffer, 0, bytesReceived).Trim();
						}
					}

					//
					// read the message data into the file...
					//
					if (messageDataStarted)
					{
						//make sure we still have data to parse, or if all we got was OK, read some more to see if message data is there...
						if (bytesReceived <= 0)
						{
							bytesReceived = clientConnection.Receive(buffer, timeout);
							if (bytesReceived == -1)
							{
								// session timeout
								if (logEvent != null)
								{
									logEvent(string.Format("[{0}:{1}] Timed out waiting for message data", settings.server, settings.userName));
								}
								return false;
							}
						}

						//parse the message data, trying to find end off message marker...
						bool endOfData = false;
						endOfData = ProcessMessageData(bw, buffer, bytesReceived);
						if (endOfData)
						{
							//we found the end of message, close the file before handing it over
							if (bw != null)
							{
								bw.Flush();
								bw.Close();
								bw = null;	// do not want to call close twice

								if (ms != null)
								{
									ms.Close();
								}
								ms = null;
							}
							else if (ms != null)
							{
								ms.Flush();
								ms.Close();
								ms = null;
							}

							//fire user event to say we received a full message...
							if (messageReceivedEvent != null)
							{
								MessageReceivedEventArgs infoMessageRetrieved = new MessageReceivedEventArgs();
								infoMessageRetrieved.Filename = filename;
								infoMessageRetrieved.Index = messageIndex;
								infoMessageRetrieved.userdata = UserData;
								messageReceivedEvent(this, infoMessageRetrieved);
							}

							//we have completed the message and can break out of this function
							return true;
						}
						else
						{
							//if we are not at the end of message, loop back to read more data
							bytesReceived = 0;
						}
					}
				} // while end
			}
			catch(Exception ex)
			{
				LogException(ex);
			}
			finally
			{
				if (bw != null)
				{
					bw.Flush();
					bw.Close();
				}
				else if (ms != null)
				{
					ms.Flush();
					ms.Close();
				}
			}

			return false;
		}

		/// <summary>
		/// Writes every complete line and any unfinished tail. A line that begins with '.' is in
		/// FirstDot state, so its tail is held back and written with the next chunk. Example:
		/// ".\r\n" ends the message and writes nothing. "..x\r\n" is written from lineStart+1
		/// onward, which drops the stuffed dot and gives ".x\r\n".
		/// </summary>
		private bool ProcessMessageData(BinaryWriter bw, byte[] buffer, int bytesReceived)
		{
			int lineStart = 0;
			bool foundEntireMessage = false;
			for (int i = 0; i < bytesReceived; i++)
			{
				switch (buffer[i])
				{
					case 0x2E: // '.'
					{
						if (dataState == PopDataState.FirstDot)
						{
							//stuff a dot
							if (i > lineStart)
							{
								// The first dot is inside this buffer, so it is skipped. When the
								// line began in an earlier chunk, that chunk already held it back.
								lineStart++;
							}
							dataState = PopDataState.None;
						}
						else if (dataState == PopDataState.LineStart)
						{
							dataState = PopDataState.FirstDot;
						}
						else
						{
							dataState = PopDataState.None;
						}
						break;
					}

					case 0x0D: // '\r'
					{
						if (dataState != PopDataState.FirstDot)
						{
							dataState = PopDataState.None;
						}
						break;
					}

					case 0x0A: // '\n'
					{
						if (dataState == PopDataState.FirstDot)
						{
							// we are done, just pass return success (ALL data is already written out).
							foundEntireMessage = true;
						}
						else
						{
							// write out the message content...
							bw.Write(buffer, lineStart, i - lineStart + 1);

							dataState = PopDataState.LineStart;
							lineStart = i + 1;
						}
						break;
					}

					// sometimes the isp will send a null byte (0x00), very bad in parsing so replace with '?'
					case 0x00:
					{
						buffer[i] = qMarkByte;
						break;
					}

					default:
					{
						dataState = PopDataState.None;
						break;
					}
				} // end swich above

				//stop parsing once the end of message marker was found
				if (foundEntireMessage)
				{
					break;
				}
			} // for loop above

			// write out if there is any unwritten data at the end of the buffer...
			if (lineStart < bytesReceived && dataState != PopDataState.FirstDot)
			{
				bw.Write(buffer, lineStart, bytesReceived - lineStart);
			}

			return foundEntireMessage;
		}

		/// <summary>
		/// Deletes from the highest number down to 1, using the STAT count. Any failure returns
		/// false, but the remaining deletes are still attempted.
		/// </summary>
		private bool DeleteAllMessages()
		{
			bool ok = true;
			for (uint i = MessageCount; i > 0; i--)
			{
				if (!DeleteMessage(i))
				{
					ok = false;
				}
			}
			return ok;
		}

		private bool DeleteMessage(uint messageIndex)
		{
			//DELE <MsgNum> (CRLF)
			string deleteCommand = string.Format("DELE {0}\r\n", messageIndex);

			if (!SendSingleLineCommand(deleteCommand, PopCommandType.Dele))
			{
				if (POP3DownloadFailEvent != null)
				{
					POP3DownloadFailEvent(string.Format("Failed to delete message index {0}", messageIndex), settings);
				}
				return false;
			}
			return true;
		}

		private uint GetMessageCount()
		{
			uint messageCount = 0;
			string replyText = "";

			//STAT (CRLF)
			if(!SendSingleLineCommand("STAT\r\n", PopCommandType.Stat, out replyText))
			{
				return 0;
			}

			// The STAT reply after "+OK" is "<count> <size>". A reply that will not parse leaves
			// the count at 0.
			string[] parsingText = replyText.Trim().Split(' ');
			if(parsingText.Length >= 2)
			{
				uint.TryParse(parsingText[0], out messageCount);
			}
			messageCountRetrieved = true;
			return messageCount;
		}

		private bool Quit()
		{
			string replyText = "";
			bool replyOk = false;

			//QUIT (CRLF)
			SendCommand("QUIT\r\n", PopCommandType.Quit);
			if (GetSingleLineResponse(5000, ref replyOk, ref replyText) == false)
			{
				SessionTimeout();
				return false;
			}
			return true;
		}

		private void SessionTimeout()
		{
		}


		private void HandleErrorResponse(string errorText)
		{
		}

		#endregion

		#region Socket Management and message context sending functions
		//
		// wrapper function, sends well defined commands to server but no data content
		private bool SendSingleLineCommand(string commandLine, PopCommandType commandType)
		{
			string replyText;
			return SendSingleLineCommand(commandLine, commandType, out replyText);
		}

		//
		// wrapper function, sends well defined commands to server but no data content
		private bool SendSingleLineCommand(string commandLine, PopCommandType commandType, out string replyText)
		{
			bool replyOK = false;
			replyText = "";

			SendCommand(commandLine, commandType);
			if(GetSingleLineResponse(timeout,ref replyOK, ref replyText) == false)
			{
				SessionTimeout();
				return false;
			}
			if(replyOK == false)
			{
				HandleErrorResponse(replyText);
				return false;
			}

			return true;
		}

		private void SendQuit()
		{
			SendCommand("QUIT\r\n", PopCommandType.Quit);
		}

		// wrapper function, sends well defined commands to server but no data content
		private void SendCommand(string commandLine, PopCommandType commandType)
		{
			if (logEvent != null)
			{
				string loggedCommand = (commandType == PopCommandType.Pass) ? "PASS ****" : commandLine.Replace("\r\n", "");
				logEvent(string.Format("[{0}:{1}] CMD: {2}", settings.server, settings.userName, loggedCommand));
			}

			lastPopCommand = commandType; 
			SendLine(commandLine);
		}
		private void SendLine(string line)
		{
			clientConnection.Send(line);
		}

		private bool GetSingleLineResponse(int timeout, ref bool replyOK, ref string replyText)
		{
			//get the servers response
			string responseText = "";
			if (!clientConnection.ReadLineFromSocket(timeout, out responseText))
			{
				return false;
			}
			return ParseSingleLineResponse(responseText, ref replyOK, ref replyText);
		}

		/// <summary>
		/// Needs at least 3 characters. The text after "+OK" or "-ERR" is taken from Substring(3),
		/// so an -ERR reply keeps its trailing 'R'.
		/// </summary>
		private bool ParseSingleLineResponse(string responseLine, ref bool replyOK, ref string replyText)
		{
			replyOK = false;
			replyText = "";
			if(responseLine.Length < 3)
			{
				return false;
			}

			// determine if the line is +OK or -ERR
			if(responseLine[0] == '+')
			{
				replyOK = true;
				replyText = (responseLine.Length > 4) ? responseLine.Substring(3).Trim() : "";
			}
			else if(responseLine[0] == '-')
			{
				replyOK = false;
				replyText = (responseLine.Length > 5) ? responseLine.Substring(3).Trim() : "";
			}
			else
			{
				// did not have either, failed...
				return false;
			}
			return true;
		}

		private bool GetMultiLineResponse(int timeout, out string[] responseLines)
		{
			responseLines = new string[0];

			string responseText;
			if (!clientConnection.ReadLineFromSocket(timeout, out responseText))
			{
				return false;
			}
			// Only one socket line is read per call, so the caller loops to collect further lines.
			responseLines = responseText.Replace("\r\n", "\n").Split('\n');
			return true;
		}
		#endregion

		private void LogException(Exception ex)
		{
			if (logEvent != null)
			{
				logEvent(string.Format("[{0}:{1}] Exception: {2}\r\n{3}", settings.server, settings.userName, ex.Message, ex.StackTrace));
			}
		}

		public class UidlEntry
		{
			public uint index;
			public string uid = "";

			public UidlEntry(uint index, string uid)
			{
				this.index = index;
				this.uid = uid;
			}
		}

	}
}

/*
 * Buffers log lines in memory and appends them to a daily file in batches. Add filters by level
 * and stores a cached HH:mm:ss time and the text in two consecutive array slots under bufferLock.
 * Flush swaps in an empty array and hands the filled one to FlushBuffer, which appends each pair
 * to the dated file.
 */
using System;
using System.IO;
using LogLevels = EvbeDex.Events.EventManager.LogLevels;

namespace EvbeDex.Common.Logging
{
	/// <summary>
	/// The ZallaLio Log class is a simple class that logs strings to a file in an efficient manner.
	/// </summary>
    public class Log
    {
        /// <summary>
        /// 60000 slots hold at most 30000 entries; once full, Add drops new entries until Flush
        /// empties the buffer.
        /// </summary>
        private const int MAX_BUFFER_SIZE = 60000;  // there are two positions needed per string entry
        private int bufferPosition;
        private string[] buffer;
        private object bufferLock = new object();
		public int logLevel = 1000;
        private string path = @"c:\ZallaLio\Logs";
        private string filePath = @"c:\Logs\testLog.log";
        private string baseFileName = "";
        private DateTime logDate = DateTime.Now;
        private int timeLastSecond = -1;
        private string timeString = "";
        private object writeLockObj = new object();

        public Log(string fileName, int logLevel)
        {
			this.logLevel = logLevel;

            path = Path.GetDirectoryName(fileName);
			baseFileName = Path.GetFileName(fileName);
			// The dated name is the directory of fileName, then the current date as yyyy.MM.dd, a
			// hyphen and the file name.
			filePath = Path.Combine(path, DateTime.Now.ToString("yyyy.MM.dd") + "-" + baseFileName);
			
            buffer = new string[MAX_BUFFER_SIZE];

            // try to create log file
            try
            {
                // Any failure creating the directory or the empty file is swallowed, so the
                // constructor does not throw from here.
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                if (!File.Exists(filePath))
                    File.Create(filePath).Close();
            }
            catch { }
        }

        public void Add(string logStr, LogLevels importance)
        {
			// Entries whose level casts to a number below logLevel are dropped.
			if ((int)importance < logLevel)
				return;

            if (bufferPosition >= MAX_BUFFER_SIZE)
                return;

            try
            {
                DateTime currentTime = DateTime.Now;
                lock (bufferLock)
                {
                    // Checked again under the lock, since another thread may have filled the buffer.
                    if (bufferPosition + 2 > MAX_BUFFER_SIZE)
                        return;
                    // The time string is rebuilt only when the second of the day changes, so
                    // entries within one second share a single formatted string.
                    if (timeLastSecond != (int)currentTime.TimeOfDay.TotalSeconds)
                    {
                        timeLastSecond = (int)currentTime.TimeOfDay.TotalSeconds;
                        timeString = currentTime.ToString("HH:mm:ss");
                    }

                    // Time goes in the even slot and text in the next odd slot; FlushBuffer reads
                    // them back in that pairing.
                    buffer[bufferPosition++] = timeString;
                    buffer[bufferPosition++] = logStr;
                }
            }
            catch { }
        }

        public void Flush()
        {
            string[] localBuffer = null;
            int localBufferPosition = 0;

            if (bufferPosition == 0)
                return;

            lock (bufferLock)
            {
                lock (writeLockObj)
                {
                    // The filled array is handed off and a new one installed, so Add can go on
                    // while the old array is written outside bufferLock.
                    localBuffer = buffer;
                    localBufferPosition = bufferPosition;
                    bufferPosition = 0;
                    buffer = new string[MAX_BUFFER_SIZE];
                }
            }

            FlushBuffer(localBuffer, localBufferPosition);
        }

        private void FlushBuffer(string[] flushBuffer, int flushBufferLen)
        {
            if (flushBuffer == null || flushBufferLen == 0)
                return;

			// Only the day of the month is compared; on a change the file name takes the current
			// date and later writes go to a new file.
			if (logDate.Day != DateTime.Now.Day)
			{
				logDate = DateTime.Now;
				filePath = Path.Combine(path, DateTime.Now.ToString("yyyy.MM.dd") + "-" + baseFileName);
			}

            lock(writeLockObj)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(filePath, true))
                    {
                        // Each pair becomes one line, such as 14:03:07, a space and the text,
                        // ended by CRLF.
                        for (int x = 0; x < flushBufferLen; x += 2)
                        {
                            sw.Write(flushBuffer[x]);
                            sw.Write(' ');
                            sw.Write(flushBuffer[x + 1]);
                            sw.Write("\r\n");
                        }
                    }
                }
                catch { }

                flushBufferLen = 0;
            }
        }
    }
}

/*
 * Runs an FTP client against a local server started for the test class and checks listing,
 * download with resume, upload with append, overwrite at an offset, rename and delete, raw
 * commands, abort and the asynchronous download pattern. FtpServer builds a folder tree, writes
 * the server's configuration and starts it once, and xUnit shares that fixture across every test
 * in FtpTests. Each test gets a new FtpTests instance whose constructor connects and logs in
 * anonymously and whose Dispose quits, so every test starts at the root directory with an empty
 * items list. Tests read and write the served files on disk through Pub and Binary to check what
 * crossed the wire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EvbeDex.Common.FTP;
using Weldatia.Net;
using Xunit;

namespace EvbeDex.Tests.Common
{
    /// <summary>
    /// vsftpd on 127.0.0.1: anonymous, with a writable pub/ folder and passive ports on loopback.
    /// </summary>
    public class FtpServer : IDisposable
    {
        private readonly ServerProcess server = new ServerProcess();
        public readonly int Port = ServerProcess.FreePort();
        public readonly string Pub;
        /// <summary>
        /// 70000 bytes of a repeating pattern, so a transfer that drops, duplicates or shifts bytes
        /// fails the comparison; e.g. byte 40 is 280 % 256 = 24.
        /// </summary>
        public readonly byte[] Binary = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7 % 256)).ToArray();

        public FtpServer()
        {
            string d = server.Folder;
            // The anonymous root is root under the server folder, and pub inside it is the only
            // folder clients write to.
            Pub = Path.Combine(d, "root", "pub");
            Directory.CreateDirectory(Pub);
            // Empty folder handed to secure_chroot_dir in the configuration.
            Directory.CreateDirectory(Path.Combine(d, "empty"));
            File.WriteAllBytes(Path.Combine(Pub, "data.bin"), Binary);
            // 6 << 20 is 6 MiB of zeros, big enough that an abort lands while its download is
            // still running.
            File.WriteAllBytes(Path.Combine(Pub, "big.bin"), new byte[6 << 20]);
            ServerProcess.Run("chmod", "755 " + d);
            // The root is made read-only (555) while pub is handed to the ftp user below, so
            // writes succeed only inside pub.
            ServerProcess.Run("chmod", "555 " + Path.Combine(d, "root"));
            ServerProcess.Run("chown", "-R ftp " + Pub);
            // Passive data ports get a 21-port window whose start lies between 30100 and 30899,
            // e.g. 30412 to 30432, to lower the chance of clashing with another run on the same
            // machine.
            int passive = 30100 + new Random().Next(0, 800);
            // Control and passive data are bound to loopback, anonymous users log in without a
            // password and may upload, create folders, rename and delete; the trailing empty
            // string makes the file end with a newline.
            server.Write("vsftpd.conf", string.Join("\n", "listen=YES", "listen_ipv6=NO", "listen_address=127.0.0.1", "listen_port=" + Port,
                "background=NO", "anonymous_enable=YES", "local_enable=NO", "no_anon_password=YES", "anon_root=" + d + "/root",
                "write_enable=YES", "anon_upload_enable=YES", "anon_mkdir_write_enable=YES", "anon_other_write_enable=YES", "anon_umask=022",
                "secure_chroot_dir=" + d + "/empty", "pasv_enable=YES", "pasv_address=127.0.0.1", "pasv_min_port=" + passive,
                "pasv_max_port=" + (passive + 20), "seccomp_sandbox=NO", "xferlog_enable=YES", "vsftpd_log_file=" + d + "/vsftpd.log",
                "log_ftp_protocol=YES", "pam_service_name=vsftpd", "async_abor_enable=YES", ""));
            server.Start("/usr/sbin/vsftpd", d + "/vsftpd.conf", Port);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class FtpTests : IClassFixture<FtpServer>, IDisposable
    {
        private readonly FtpServer server;
        private readonly Ftp ftp = new Ftp { Timeout = 10 };
        private readonly List<string> items = new List<string>();

        public FtpTests(FtpServer server)
        {
            this.server = server;
            // Collects every line the client raises while listing, so a test can compare them with
            // the returned array.
            ftp.DirectoryItem += (f, line) => items.Add(line);
            // Connect returns the server's reply lines, and the first must carry the 220 greeting
            // code.
            Assert.StartsWith("220", ftp.Connect("127.0.0.1", server.Port)[0]);
            // The empty password is accepted because the configuration sets no_anon_password.
            ftp.Login("anonymous", "");
            Assert.Equal(Ftp.States.Connected, ftp.State);
        }

        public void Dispose()
        {
            // The state check confirms Quit closes the session even after tests that aborted
            // transfers.
            ftp.Quit();
            Assert.Equal(Ftp.States.NotConnected, ftp.State);
        }

        [Fact]
        public void ListsTheFolderAndRaisesEachItem()
        {
            Assert.Equal("/", ftp.GetCurrentDirectory());
            string[] lines = ftp.GetDirList("pub");
            // The listing line for data.bin must show its 70000-byte size as a separate field and
            // end with the name.
            Assert.Contains(lines, l => l.EndsWith(" data.bin") && l.Contains(" 70000 "));
            // Each line returned by GetDirList is also raised through DirectoryItem, in the same
            // order.
            Assert.Equal(lines, items);
            // The directory is read only when CWD answers 250; any other reply yields null and
            // fails the comparison.
            Assert.Equal("/pub", ftp.SendCommand("CWD pub")[0].Substring(0, 3) == "250" ? ftp.GetCurrentDirectory() : null);
        }

        [Fact]
        public void DownloadsWholeAndFromAnOffset()
        {
            int progress = 0;
            // Keeps the last byte count reported, which must equal the file size once the whole
            // download ends.
            ftp.Progress += (f, bytes) => progress = bytes;
            MemoryStream whole = new MemoryStream();
            ftp.GetFile("pub/data.bin", whole);
            Assert.Equal(server.Binary, whole.ToArray());
            Assert.Equal(server.Binary.Length, progress);

            MemoryStream resumed = new MemoryStream();
            // The first 1000 bytes are already in place, so GetFile with offset 1000 must add only
            // the remaining 69000 for the result to equal Binary.
            resumed.Write(server.Binary, 0, 1000);
            ftp.GetFile("pub/data.bin", resumed, 1000);
            Assert.Equal(server.Binary, resumed.ToArray());
        }

        [Fact]
        public void UploadsAppendsRenamesAndDeletes()
        {
            // A unique name keeps this test from colliding with files left by earlier runs in the
            // shared pub folder.
            string name = "up-" + Guid.NewGuid().ToString("n") + ".txt";
            // ABC is written in ASCII mode and DE appended in binary mode; the file on disk must
            // read ABCDE.
            ftp.SetType(Ftp.TransferTypes.ASCII);
            ftp.PutFile("pub/" + name, new MemoryStream(new byte[] { 65, 66, 67 }), false);
            ftp.SetType(Ftp.TransferTypes.Binary);
            ftp.PutFile("pub/" + name, new MemoryStream(new byte[] { 68, 69 }), true);
            Assert.Equal("ABCDE", File.ReadAllText(Path.Combine(server.Pub, name)));
            // Offset 3 skips the stream's first three bytes and writes XY over the file's bytes 3
            // and 4, turning ABCDE into ABCXY.
            ftp.PutFile("pub/" + name, new MemoryStream(new byte[] { 65, 66, 67, 88, 89 }), false, 3);
            Assert.Equal("ABCXY", File.ReadAllText(Path.Combine(server.Pub, name)));

            ftp.Rename("pub/" + name, "pub/renamed-" + name);
            Assert.True(File.Exists(Path.Combine(server.Pub, "renamed-" + name)));
            ftp.DeleteFile("pub/renamed-" + name);
            Assert.False(File.Exists(Path.Combine(server.Pub, "renamed-" + name)));

            // The second delete of the same file is refused with reply code 550, carried in the
            // ProtocolException's Code.
            ProtocolException refused = Assert.Throws<ProtocolException>(() => ftp.DeleteFile("pub/renamed-" + name));
            Assert.Equal(550, refused.Code);

            // An upload whose data connection the server drops fails with the socket error.
            ManualResetEvent started = new ManualResetEvent(false), release = new ManualResetEvent(false);
            // The handler blocks the transfer thread at its first progress report until release is
            // set, so Abort is sure to arrive mid-transfer.
            ftp.Progress += (f, bytes) => { started.Set(); release.WaitOne(); };
            // 8 << 20 is 8 MiB, far more than one progress step, and the upload runs on a task so
            // this thread can abort it.
            System.Threading.Tasks.Task upload = System.Threading.Tasks.Task.Run(() => ftp.PutFile("pub/" + name, new MemoryStream(new byte[8 << 20]), false));
            Assert.True(started.WaitOne(5000));
            ftp.Abort();
            release.Set();
            // Task.Wait wraps the failure in an AggregateException, and the inner one must be the
            // socket error.
            Assert.IsType<System.Net.Sockets.SocketException>(Assert.Throws<AggregateException>(() => upload.Wait()).InnerException);
            // The control connection is still usable after the failed upload.
            Assert.Equal("/", ftp.GetCurrentDirectory());
        }

        [Fact]
        public void RawCommandsReturnMultiLineRepliesAndAbortEndsATransfer()
        {
            // FEAT answers with a multi-line reply, the first line with a dash after 211 and the
            // last with a space, and SendCommand returns all of its lines.
            string[] feat = ftp.SendCommand("FEAT");
            Assert.StartsWith("211-", feat[0]);
            Assert.StartsWith("211 ", feat[feat.Length - 1]);
            Assert.Contains(feat, l => l.Trim() == "PASV");
            // With no transfer running the server answers ABOR with 225, which Abort reports as a
            // ProtocolException.
            ProtocolException idle = Assert.Throws<ProtocolException>(() => ftp.Abort());
            Assert.Equal(225, idle.Code);
            Assert.StartsWith("200", ftp.SendCommand("NOOP")[0]);

            // Abort during a download: the transfer ends as aborted and the connection goes on.
            ManualResetEvent started = new ManualResetEvent(false), release = new ManualResetEvent(false);
            ftp.Progress += (f, bytes) => { started.Set(); release.WaitOne(); };
            // The 6 MiB file and the blocking Progress handler keep the download open until Abort
            // is sent.
            IAsyncResult ar = ftp.BeginGetFile("pub/big.bin", new MemoryStream(), null, null);
            Assert.True(started.WaitOne(5000));
            ftp.Abort();
            release.Set();
            // The aborted transfer's 426 reply surfaces from EndGetFile, not from Abort.
            Assert.Equal(426, Assert.Throws<ProtocolException>(() => ftp.EndGetFile(ar)).Code);
            Assert.Equal("/", ftp.GetCurrentDirectory());
            // A server that closes the control connection before it replies: Connect fails, even with no timer.
            System.Net.Sockets.TcpListener closing = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closing.Start();
            // Accepts one connection and closes it at once without sending a greeting.
            System.Threading.Tasks.Task.Run(() => closing.AcceptTcpClient().Close());
            System.Threading.Tasks.Task connect = System.Threading.Tasks.Task.Run(() => new Ftp { Timeout = 0 }.Connect("127.0.0.1", ((System.Net.IPEndPoint)closing.LocalEndpoint).Port));
            // Task exposes AsyncWaitHandle only through IAsyncResult, hence the cast; the wait
            // caps the test at five seconds if Connect hangs.
            Assert.True(((IAsyncResult)connect).AsyncWaitHandle.WaitOne(5000));
            Assert.True(connect.IsFaulted);
            closing.Stop();
        }

        [Fact]
        public void BeginAndEndGetFileRunThroughAsyncResult()
        {
            MemoryStream target = new MemoryStream();
            ManualResetEvent called = new ManualResetEvent(false);
            // The callback sets called, and "state" must come back as AsyncState.
            IAsyncResult ar = ftp.BeginGetFile("pub/data.bin", target, r => called.Set(), "state");
            // EndGetFile blocks until the download ends, so the checks after it see finished data.
            ftp.EndGetFile(ar);
            Assert.True(called.WaitOne(5000));
            Assert.True(ar.IsCompleted);
            Assert.Equal("state", ar.AsyncState);
            Assert.Equal(server.Binary, target.ToArray());

            IAsyncResult missing = ftp.BeginGetFile("pub/missing.bin", new MemoryStream(), null, null);
            // The error for a missing file is raised by EndGetFile, not by BeginGetFile.
            Assert.Throws<Exception>(() => ftp.EndGetFile(missing));
        }
    }
}

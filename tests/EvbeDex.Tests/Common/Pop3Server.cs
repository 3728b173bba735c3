/*
 * Sets up a throwaway POP3 mail server for tests and gives them direct access to its mailbox on
 * disk. The constructor makes a certificate, writes a password file and a config into the server's
 * folder, creates the maildir folders and hands them to the nobody account before it starts the
 * daemon. Deliver, Empty and Count then work on the same maildir files the daemon serves.
 * TestCertificate creates key pairs and registers them in one per-run trust folder that every
 * caller shares. The pop3 collection makes all tests in that collection share one server instance.
 */
using System;
using System.IO;
using Xunit;

namespace EvbeDex.Tests.Common
{
    /// <summary>
    /// dovecot serving POP3 (plain and implicit TLS) on 127.0.0.1 for the user alice, password
    /// "secret", with a certificate for localhost that Mono's user store trusts.
    /// </summary>
    public class Pop3Server : IDisposable
    {
        private readonly ServerProcess server = new ServerProcess();
        /// <summary>
        /// Both ports are picked when the object is built, before the config that embeds them is
        /// written.
        /// </summary>
        public readonly int Port = ServerProcess.FreePort();
        public readonly int TlsPort = ServerProcess.FreePort();
        public readonly string CertificatePath;

        public Pop3Server()
        {
            string d = server.Folder;
            // Make writes localhost.key and localhost.crt into this folder, and the ssl_cert and
            // ssl_key lines below read those exact file names, so the name passed here has to stay
            // localhost.
            CertificatePath = TestCertificate.Make(d, "localhost");
            // One passwd-file entry in user:{scheme}password form, which the passdb block reads
            // with scheme=PLAIN.
            server.Write("users", "alice:{PLAIN}secret\n");
            // Plaintext auth is allowed so tests can log on over the unencrypted port. Each user's
            // home sits under this folder's mail directory, and the plain and TLS listeners get
            // the two free ports. The final empty string ends the file with a newline.
            server.Write("dovecot.conf", string.Join("\n",
                "base_dir = " + d + "/run", "state_dir = " + d + "/state", "log_path = " + d + "/dovecot.log",
                "protocols = pop3", "listen = 127.0.0.1", "disable_plaintext_auth = no", "auth_mechanisms = plain",
                "ssl = yes", "ssl_cert = <" + d + "/localhost.crt", "ssl_key = <" + d + "/localhost.key",
                "first_valid_uid = 1", "default_internal_user = dovecot", "default_login_user = dovenull",
                "passdb {", "  driver = passwd-file", "  args = scheme=PLAIN username_format=%u " + d + "/users", "}",
                "userdb {", "  driver = static", "  args = uid=nobody gid=nogroup home=" + d + "/mail/%u", "}",
                "mail_location = maildir:~/Maildir",
                "service pop3-login {",
                "  inet_listener pop3 {", "    address = 127.0.0.1", "    port = " + Port, "  }",
                "  inet_listener pop3s {", "    address = 127.0.0.1", "    port = " + TlsPort, "    ssl = yes", "  }",
                "}", ""));
            // Maildir needs new, cur and tmp to exist before the daemon or Deliver writes into it.
            foreach (string folder in new[] { "new", "cur", "tmp" })
                Directory.CreateDirectory(Path.Combine(d, "mail", "alice", "Maildir", folder));
            // The userdb runs mail access as nobody:nogroup, so the tree created by the test
            // process is handed to that account, and this has to happen before Start.
            ServerProcess.Run("chown", "-R nobody:nogroup " + Path.Combine(d, "mail"));
            server.Start("/usr/sbin/dovecot", "-c " + d + "/dovecot.conf -F", Port);
        }

        public string MaildirFolder(string sub)
        {
            return Path.Combine(server.Folder, "mail", "alice", "Maildir", sub);
        }

        /// <summary>
        /// Puts a message in alice's new mail; returns its bytes as the server stores them.
        /// </summary>
        public byte[] Deliver(string text)
        {
            // Ticks plus a GUID keep each file name unique, so two deliveries within one tick
            // cannot overwrite each other.
            string name = DateTime.UtcNow.Ticks + "." + Guid.NewGuid().ToString("n") + ".evbedex";
            string path = Path.Combine(MaildirFolder("new"), name);
            File.WriteAllText(path, text);
            // A file created now belongs to the test process, and the earlier recursive chown does
            // not cover it, so each delivery changes its ownership itself.
            ServerProcess.Run("chown", "nobody:nogroup " + path);
            // Reads the file back so callers compare against the bytes on disk rather than the
            // string they passed, which WriteAllText encodes as UTF-8.
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Removes every message, read or not.
        /// </summary>
        public void Empty()
        {
            // tmp is skipped: a message only counts once it is in new or cur.
            foreach (string sub in new[] { "new", "cur" })
                foreach (string file in Directory.GetFiles(MaildirFolder(sub)))
                    File.Delete(file);
        }

        public int Count
        {
            // Sums new and cur, so a message counts whether or not it has moved to cur.
            get { return Directory.GetFiles(MaildirFolder("new")).Length + Directory.GetFiles(MaildirFolder("cur")).Length; }
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// Self-signed certificates made with openssl and trusted in a Mono certificate store of the
    /// test run's own (XDG_CONFIG_HOME points at it), as cert-sync puts them there for a user.
    /// </summary>
    public static class TestCertificate
    {
        /// <summary>
        /// configHome is created once per process and shared by every certificate. trustLock guards
        /// that creation and runs the cert-sync calls one at a time.
        /// </summary>
        private static readonly object trustLock = new object();
        private static string configHome;

        public static string Make(string folder, string name)
        {
            string key = Path.Combine(folder, name + ".key"), cert = Path.Combine(folder, name + ".crt");
            // Self-signed, with the name as both CN and DNS subject alternative name plus the
            // loopback IP, so a client that connects by address can still match it. -nodes leaves
            // the key unencrypted, so the server can load it without a passphrase.
            ServerProcess.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=" + name + " -addext subjectAltName=DNS:" + name
                + ",IP:127.0.0.1 -keyout " + key + " -out " + cert + " -days 30");
            lock (trustLock)
            {
                if (configHome == null)
                {
                    configHome = Path.Combine(Path.GetTempPath(), "evbedex-mono-certs-" + Guid.NewGuid().ToString("n"));
                    Directory.CreateDirectory(configHome);
                    // Set before the first cert-sync so the user store lands under this temporary
                    // folder, not the real user's config. Later calls reuse it.
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
                }
                ServerProcess.Run("cert-sync", "--quiet --user " + cert);
            }
            return cert;
        }
    }

    /// <summary>
    /// Tests marked with Collection("pop3") share one Pop3Server, built before the first of them
    /// and disposed after the last.
    /// </summary>
    [CollectionDefinition("pop3")]
    public class Pop3Collection : ICollectionFixture<Pop3Server> { }
}
